using PellaLin;
using Suite.Tests.TorveNix;
using Xunit;

namespace Suite.Tests.SmallLibs
{
    public class ProccessLaunchManagerTests
    {
        static ProccessLaunchManager Open(TorveNixTestDir t)
        {
            return new ProccessLaunchManager(null, t.Dir + "\\extRelations.txt", t.Dir + "\\preRunExes.txt",
                t.Dir + "\\" + AppKeyPathRelations.KEY_PATH_RelationFile, t.Dir + "\\uaidAppkeyRel.txt",
                t.Dir + "\\uaidPattern.txt", t.Dir + "\\host-appKey_Relations.txt");
        }

        [Fact]
        public void RelationsAreSavedAndLookedUpAgain()
        {
            using (var t = new TorveNixTestDir())
            {
                // the first start finds no files (nor a Windows registry) and saves what it has
                var pl = Open(t);
                pl.ExtRel.changeApplicationInfo("txt", "/usr/bin/editor", "-n");
                Assert.True(pl.ExtRel.save_appList());
                Assert.StartsWith("OK:", pl.AppInf.set_uaidPatternInfo(1, "*Firefox/"));
                Assert.StartsWith("OK:", pl.AppInf.set_uaidPatternInfo(2, "^Opera"));
                Assert.StartsWith("OK:", pl.AppInf.set_uaidInfo(1, "firefox"));
                pl.AppInf.save_uaidPattern();
                pl.AppInf.save_uaidAppkeyRel();
                pl.HstRel.registRelation(".example.com", "firefox", "-new-tab");
                Assert.StartsWith("OK:", pl.HstRel.save_hostInfo());
                // the shell's own association is not there on Linux
                Assert.Null(ExtRelations.findExecutable(t.Dir + "\\extRelations.txt"));

                pl = Open(t);
                string args;
                Assert.Equal("/usr/bin/editor", pl.ExtRel.getApplicationPath("\\tmp\\A.TXT", null, out args));
                Assert.Null(pl.ExtRel.getApplication("doc", out args));

                Assert.Equal(1, pl.AppInf.get_userAgentId("Mozilla/5.0 (X11) Gecko Firefox/115.0"));
                Assert.Equal(2, pl.AppInf.get_userAgentId("Opera/9.80"));
                Assert.Equal(0, pl.AppInf.get_userAgentId("curl/8"));
                Assert.Equal("firefox", pl.AppInf.get_AppKey_byUaid("1"));

                Assert.Equal("firefox", pl.HstRel.get_webAppKey("http://www.example.com/a", out args));
                Assert.Equal("-new-tab", args);
                Assert.Null(pl.HstRel.get_webAppKey("http://example.org/", out args));
            }
        }

        [Fact]
        public void ASaveKeepsTheRelationsItWrites()
        {
            using (var t = new TorveNixTestDir())
            {
                var pl = Open(t);
                pl.ExtRel.changeApplicationInfo("txt", "/usr/bin/editor", "-n");
                Assert.True(pl.ExtRel.save_appList());
                string args;
                Assert.Equal("/usr/bin/editor", pl.ExtRel.getApplicationPath("\\tmp\\A.TXT", null, out args));

                // a later save writes them again
                pl.ExtRel.changeApplicationInfo("doc", "/usr/bin/writer", "");
                Assert.True(pl.ExtRel.save_appList());
                pl = Open(t);
                Assert.Equal("/usr/bin/editor", pl.ExtRel.getApplicationPath("\\tmp\\A.TXT", null, out args));
                Assert.Equal("/usr/bin/writer", pl.ExtRel.getApplicationPath("\\tmp\\B.DOC", null, out args));
            }
        }
    }
}
