using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    public class KjLogStringUtilTests
    {
        [Fact]
        public void ReadFlagsDropTheEncodingLineKeepNumberedLinesAndChangeCase()
        {
            using (var t = new TorveNixTestDir())
            {
                string f = t.Write("list.txt", "UTF-8", "3,Gamma", "plain line", "1,alpha");
                StringUtil su = new KjLog(f, false).readFile_flags(KjLog.rMode.NS | KjLog.rMode.ToUpper, 0);
                Assert.Equal(2, su.Length);
                Assert.Equal("GAMMA", su.getString(3));
                Assert.Equal("ALPHA", su.getString(1));

                su = new KjLog(f, false).readFile_flags(KjLog.rMode.removeTop, 0);
                Assert.Equal(new[] { "3,Gamma", "plain line", "1,alpha" }, new[] { su.getString(0), su.getString(1), su.getString(2) });

                string missing = t.Dir + "\\missing.txt";
                Assert.Null(new KjLog(missing, false).readFile_flags(KjLog.rMode.removeTop, 0));
                Assert.Equal(0, new KjLog(missing, false).readFile_flags(KjLog.rMode.DummyIfEmpty, 0).Length);
            }
        }

        [Fact]
        public void DbgLogRollsOverWithoutWaitingOnItself()
        {
            using (var t = new TorveNixTestDir())
            {
                var log = new DbgLog(t.Dir + "\\dbg.log", false) { MaxSize = 1 };
                log.wLog("first");
                for (int i = 0; i < 12; i++) { log.wLog(null); System.Threading.Thread.Sleep(100); }
                string next = t.Dir.Replace('\\', '/') + "/dbg.001.log";
                for (int i = 0; i < 30 && !System.IO.File.Exists(next); i++) System.Threading.Thread.Sleep(100);
                Assert.True(System.IO.File.Exists(next));
                log.Dispose();
            }
        }

        [Fact]
        public void WrittenListsReadBackLineForLine()
        {
            using (var t = new TorveNixTestDir())
            {
                var su = new StringUtil(null, 0);
                su.put("pop3.port: 110");
                su.put("名前: 値");
                string f = t.Dir + "\\out\\cfg.txt";
                var kl = new KjLog(f, true);
                Assert.True(kl.writeText_openAfresh("UTF-8", true));
                Assert.True(kl.writeStringUtil(su, null) > 0);
                kl.Close();

                StringUtil back = new KjLog(f, false).readFile_flags(KjLog.rMode.removeTop, 0);
                Assert.Equal(2, back.Length);
                Assert.Equal("名前: 値", back.getString(1));
                Assert.Equal("110", KjLog.getValue_oneWord(f, "pop3.port"));
                Assert.Null(KjLog.getValue_wholeLine(f, "imap4.port"));
            }
        }

        [Fact]
        public void ConfigValuesAreFoundByKeyWithOrWithoutCase()
        {
            var su = new StringUtil(null, 0);
            su.put("pop3.port: 110 # comment");
            su.put("ELVATO_HOME: \"C:\\elva to\"");
            su.put("Mode:  Fast");
            Assert.Equal("110", su.getValue_ssC("pop3.port", null));
            Assert.Equal("C:\\elva to", su.getValue_igC("elvato_home", null));
            Assert.Null(su.getValue_ssC("mode", null));
            Assert.Equal("Fast", su.getValue_igC("mode", null));
            Assert.Equal("def", su.getValue_igC("none", "def"));
        }

        [Fact]
        public void DivideSplitsAtTheFirstOrLastKey()
        {
            var ks = new KjString("a=b=c");
            Assert.True(ks.Divide("=", null));
            Assert.Equal("a", ks.DivFormer);
            Assert.Equal("b=c", ks.DivLatter);
            Assert.True(ks.LastDivide("=", null));
            Assert.Equal("a=b", ks.DivFormer);
            Assert.Equal("c", ks.DivLatter);
            Assert.False(ks.Divide("?", null));
            ks = new KjString("Content-Type: x");
            Assert.True(ks.Divide_igC("content-TYPE:", "E"));
            Assert.Equal("E", ks.DivFormer);
            Assert.Equal(" x", ks.DivLatter);
        }

        [Fact]
        public void XmlElementsAreCutAndEntitiesDecodedOnce()
        {
            var ks = new KjString("<r><id>12</id><t a=\"1\">x &amp;lt; y &amp;quot; &amp;amp;</t></r>");
            Assert.Equal("12", ks.Xml_getElement("id", null));
            Assert.Equal("none", ks.Xml_getElement("zz", "none"));
            Assert.Equal("x &lt; y &quot; &amp;", ks.Xml_getElement_wConv("t", null));
            Assert.Equal("1", ks.Xml_getAttrValue("t", "a", 0));
        }

        [Fact]
        public void XmlLookupsTakeTheFirstElementWithOrWithoutAttributes()
        {
            var ks = new KjString("<r><t a=\"1\">x</t><t>y</t></r>");
            int p = 0;
            Assert.Equal("<t a=\"1\">", ks.Xml_getTag("t", ref p, null));
            Assert.Equal("x", ks.Xml_getElement("t", null));
            Assert.True(ks.Xml_delElement("t", 0));
            Assert.Equal("<r><t>y</t></r>", ks.String);
        }

        [Fact]
        public void EncodedWordKeepsAllTextAroundIt()
        {
            var ks = new KjString("Re: why? =?utf-8?B?QQ==?= ok? yes");
            Assert.True(ks.decodeBase64());
            Assert.Equal("Re: why? A ok? yes", ks.String);
        }

        [Fact]
        public void EmptyTextGivesNoCsvItems()
        {
            Assert.Equal(0, new KjString("").convToCSV(',', '"').Length);
        }

        [Fact]
        public void SplitsFindTheKeyRightAfterAPartOfIt()
        {
            byte[] src = { (byte)'a', 13, 13, 10, (byte)'b' }, crlf = { 13, 10 }, o1 = null, o2 = null;
            int rest = 0;
            Assert.True(KjByte.divideBy(src, src.Length, crlf, ref o1, ref o2));
            Assert.Equal(new byte[] { (byte)'a', 13 }, o1);
            Assert.Equal(new byte[] { (byte)'b' }, o2);
            Assert.True(KjByte.divideBy(src, 0, src.Length, crlf, ref o1, ref rest));
            Assert.Equal(4, rest);
            Assert.True(KjByte.divideByW(src, 0, src.Length, "\r\n", ref o1, ref rest));
            Assert.Equal(4, rest);
        }

        [Fact]
        public void StreamedCopyDropsLineEndsAndKeepsATrailingCr()
        {
            using (var t = new TorveNixTestDir())
            {
                var w = new KjLog(t.Dir + "\\b64.tmp", false);
                Assert.True(w.writeBin_open(true));
                byte[] src = { (byte)'Q', (byte)'U', 13, 10, (byte)'J', (byte)'D', 13 };
                Assert.True(KjByte.copy_skipping(src, src.Length, new byte[] { 13, 10 }, w));
                w.Close();
                Assert.Equal(new byte[] { (byte)'Q', (byte)'U', (byte)'J', (byte)'D', 13 },
                    System.IO.File.ReadAllBytes(System.IO.Path.Combine(t.Dir.Replace('\\', '/'), "b64.tmp")));
            }
        }
    }
}
