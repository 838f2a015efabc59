using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    public class StringUtilCmpModeTests
    {
        static StringUtil List(params string[] lines)
        {
            var su = new StringUtil();
            foreach (string l in lines) su.add(l);
            return su;
        }

        [Fact]
        public void CallerModeNamesSelectTheirComparison()
        {
            StringUtil tabs = List("Search:cats", "Timeline", "mySearch", "search:dogs");
            tabs.deleteALL_if("Search", StringUtil.cmpMode.Prefix);
            Assert.Equal(new[] { "Timeline", "mySearch", "search:dogs" }, tabs.asStringArray);
            tabs.deleteALL_if("search", StringUtil.cmpMode.Contains_igC);
            Assert.Equal(new[] { "Timeline" }, tabs.asStringArray);

            StringUtil files = List(@"C:\c\followNgUsers Bob.BIN", @"C:\c\followNgUsers Al.bin");
            files.deleteALL_if(@"\followNgUsers bob.bin", StringUtil.cmpMode.FILENAME | StringUtil.cmpMode.NOT_BJ);
            Assert.Equal(1, files.Length);

            StringUtil config = List("read_interval: 60", "read_interval.DM: 150");
            config.deleteALL_if("read_interval:", StringUtil.cmpMode.Equals);
            Assert.Equal(new[] { "read_interval.DM: 150" }, config.asStringArray);

            StringUtil header = List("From: a", "x-quasi-content-type: text/plain");
            string line = null;
            Assert.Equal(1, header.getIndex_cmp("X-Quasi-Content-Type:", StringUtil.cmpMode.UpperLower_insensitiveCase, ref line));
            Assert.Equal("x-quasi-content-type: text/plain", line);
            Assert.Equal(header.NullIndex, header.getIndex_cmp("text", StringUtil.cmpMode.IC_STARTS_WITH, ref line));
        }

        [Fact]
        public void ReadFlagsTrimSkipCommentsAndKeepOneOfEachLine()
        {
            using (var t = new TorveNixTestDir())
            {
                string f = t.Write("hosts.txt", "UTF-8", "# blocked hosts", "  Ads.Example  ", "", "// old", "ads.example", "track.example");
                StringUtil su = new KjLog(f, false).readFile_flags(
                    KjLog.rMode.removeTop | KjLog.rMode.trim | KjLog.rMode.NO_COMMENTS | KjLog.rMode.RMEMPTY
                    | KjLog.rMode.unique | KjLog.rMode.ignCase);
                Assert.Equal(new[] { "Ads.Example", "track.example" }, su.asStringArray);
            }
        }
    }
}
