using System.IO;
using RalleNex;
using Suite.Tests.TorveNix;
using TorveNix;
using Xunit;

namespace Suite.Tests.Misc
{
    [Collection("RenvoTix")]   // WhoIs keeps its server list in statics, which the RenvoTix window also sets at start
    public class RalleNexTests
    {
        [Fact]
        public void IpRangeDbFindsTheNarrowestRangeAndKeepsOneEntryPerRange()
        {
            var db = new IpRangeDB(false);
            int wide = db.addNetRangeDirect_nM(new NetInfo("10.0.0.0-10.255.255.255", "WIDE", -1));
            int narrow = db.addNetRangeDirect_nM(new NetInfo("10.1.2.0-10.1.2.255", "NARROW", -1));
            Assert.Equal(db.NullIndex, db.addNetRangeDirect_nM(new NetInfo("not an ip", null, 0)));

            NetInfo f;
            Assert.Equal(narrow, db.getNarrowerRange("10.1.2.3", out f));
            Assert.Equal("NARROW", f.NetName);
            Assert.Equal(wide, db.getNarrowerRange(new NetInfo("10.1.0.0-10.1.3.255", null, 0), out f));
            Assert.Equal(db.NullIndex, db.getNarrowerRange("11.0.0.1", out f));
            Assert.Null(f);

            // the same range again replaces the entry in place
            Assert.Equal(narrow, db.addNetRange_wM(new NetInfo("10.1.2.0-10.1.2.255", "N2", 1), false));
            Assert.Equal(2, db.Length);
            Assert.Equal("N2", db.getInfo_nM(narrow).NetName);
            Assert.True(db.setAttribute_black_wM(narrow));
            Assert.Equal(2, db.collectByAttribute_wM(-1).Length);

            // the upper ranges of a single address, and deleting those that hold it
            int tIdx;
            Assert.Equal(2, db.collectUpperRange_wM(new NetInfo("10.1.2.9", null, 0), out tIdx).Length);
            Assert.Equal(narrow, tIdx);
            Assert.True(db.deleteAllRanges_between_wM(new NetInfo("10.1.2.9", null, 0)));
            Assert.Equal(0, db.Length);
        }

        /// <summary>Registry allocation lines: neighbouring blocks of one country are joined.</summary>
        [Fact]
        public void CcTldDelegatedListJoinsNeighbours()
        {
            using (var t = new TorveNixTestDir())
            {
                string f = t.Write("delegated.txt", "2|apnic|20240101|3|19830613|20240101|+1000",
                    "apnic|JP|ipv4|192.0.2.0|128|20000101|allocated",
                    "apnic|JP|ipv4|192.0.2.128|128|20000101|allocated",
                    "arin|US|ipv4|198.51.100.0|256|20000101|allocated",
                    "apnic|KR|ipv4|203.0.113.0|256|20000101|reserved");
                IpRangeDB d = new CcTld(null, t.Dir + "\\cc.txt", null).read_delegatedSource(f);
                Assert.Equal(2, d.Length);
                NetInfo n;
                d.getNarrowerRange("192.0.2.7", out n);
                Assert.Equal("192.0.2.0-192.0.2.255", n.netRangeString("-"));
                Assert.Equal("JP", n.NetName);
            }
        }

        [Fact]
        public void SpamCheckerCachesAreSavedAndLoaded()
        {
            using (var t = new TorveNixTestDir())
            {
                string bl = t.Dir + "\\bl.txt", al = t.Dir + "\\al.txt";
                var sc = new SpamChecker(null, bl, al, null, false, "nslookup", null);
                sc.IpRangeList.addNetRangeDirect_nM(new NetInfo("192.0.2.0-192.0.2.255", "BAD-NET", -1));
                sc.IpRangeList.addNetRangeDirect_nM(new NetInfo("203.0.113.0-203.0.113.255", "OK-NET", 1));
                Assert.False(sc.add_whiteIp("203.0.113.5", "APNIC"));   // a registry name is refused
                sc.saveCacheFile();

                var sc2 = new SpamChecker(null, bl, al, null, false, "nslookup", null);
                Assert.Equal("BAD-NET", sc2.isBlackIp("192.0.2.7").NetName);
                Assert.Null(sc2.isBlackIp("203.0.113.7"));
                Assert.Equal("OK-NET", sc2.isAllowedIp("203.0.113.7").NetName);

                SSSutil rslt;
                Assert.True(sc2.isBlack("192.0.2.7,10.0.0.1", out rslt, null, true));
                Assert.Equal("1", rslt.get_nM(0)[0]);
                Assert.Equal("2", rslt.get_nM(1)[0]);   // a local address
                sc2.saveCacheFile();
            }
        }

        /// <summary>
        /// The dnsmasq of .ci/run answers 99.2.0.192.bl.test with 127.0.0.2 (a DNSBL answer); the
        /// reversed name of 192.0.2.98 resolves to nothing.
        /// </summary>
        [Fact]
        public void DnsblListsHitsAndPassesMisses()
        {
            var sc = new SpamChecker(null, null, null, null, false, "nslookup", null);
            string[] r;
            Assert.True(sc.isBlackListed("bl.test", "192.0.2.99", false, out r));
            Assert.Equal(new[] { "1", "192.0.2.99", "bl.test", "127.0.0.2" }, r);
            Assert.False(sc.isBlackListed("bl.test", "192.0.2.98", false, out r));
            Assert.Equal("0", r[0]);

            // a whitelisted address inside a cached candidate range is answered from the cache
            sc.IpRangeList.addNetRangeDirect_nM(new NetInfo("192.0.2.0-192.0.2.255", "SOME-NET", 2));
            Assert.True(sc.add_whiteIp("192.0.2.99", "SOME-NET"));
            Assert.False(sc.isBlackListed("bl.test", "192.0.2.99", true, out r));
            Assert.Equal(new[] { "0", "192.0.2.99", "", "temporary" }, r);
        }

        [Fact]
        public void WhoisAnswersFromTheStandInAreParsed()
        {
            int port = MiscRepo.FreePort();
            using (var t = new TorveNixTestDir())
            using (var stub = MiscRepo.StartWhois(port))
            {
                try
                {
                    string db = t.Write("tcpClient.inf", File.ReadAllText(Path.Combine(MiscRepo.Root(), "stubs", "whois", "tcpClient.inf")).Replace(":4343", ":" + port));
                    t.Write("ccTld.txt", "192.0.2.0 192.0.2.255 jp");
                    WhoIs.init_whoIsDb(null, db, t.Dir + "\\admin.txt", t.Dir + "\\admin2.txt", t.Dir + "\\ccTld.txt", t.Dir + "\\ccTldName.txt");
                    Assert.Equal("jp", WhoIs.ccTLD.get_ccTLD("192.0.2.7"));
                    Assert.Null(WhoIs.ccTLD.get_ccTLD("198.51.100.7"));
                    var w = new WhoIs(null, t.Dir);
                    WhoisResultEventArgs e = w.Search_exec("192.0.2.7", 3);
                    Assert.True(e.Result);
                    string[] n = e.getNetName();
                    Assert.Equal("TEST-NET-1", n[0]);
                    Assert.Equal("192.0.2.0 - 192.0.2.255", n[1]);

                    e = w.Search_exec("203.0.113.1", 3);
                    Assert.Equal(0, e.Info.Length);   // "% No entries found" holds no record

                    // the gTLD lookup asks the same server and caches the range it answers
                    Assert.True(SpamChecker_gTLD.SpamChecker_gTLD_init(t.Dir + "\\gtld.dat", t.Dir + "\\gtld2.dat", t.Dir + "\\gtld", t.Dir, null, null, null, null, null));
                    var g = new SpamChecker_gTLD("192.0.2.7", "jp", null);
                    Assert.True(g.gTLD_access());
                    Assert.Equal("192.0.2.0 - 192.0.2.255", g.ipRange.waitWhileNull(100, 20000));
                    Assert.Equal("TEST-NET-1", g.netName.Value);
                    var g2 = new SpamChecker_gTLD("192.0.2.200", "jp", null);
                    Assert.True(g2.gTLD_access());
                    Assert.True(g2.onCache);
                    Assert.Equal("TEST-NET-1", g2.netName.Value);
                }
                finally { stub.Kill(); }
            }
        }
    }
}
