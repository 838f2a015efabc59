using System;
using System.IO;
using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    /// <summary>
    /// Files and folders named with backslashes, as the programs name them (MONO_IOMAP=all).
    /// </summary>
    public class KjFileDirTests
    {
        [Fact]
        public void BackslashFoldersAreMadeAndFilesCopiedRenamedAndListed()
        {
            using (var t = new TorveNixTestDir())
            {
                string sub = t.Dir + "\\a\\b";
                Assert.False(KjDir.Exists(sub, false));
                Assert.True(KjDir.Exists(sub, true));
                string f = sub + "\\x.mail.txt";
                var kl = new KjLog(f, false);
                Assert.True(kl.writeText_openAfresh("UTF-8", true));
                kl.writeText_one("hello");
                kl.Close();
                Assert.True(KjFile.Exists(f));
                Assert.Equal(new[] { sub, "x.mail", "txt" }, KjFile.get_fInfStrings(f));

                Assert.Equal(sub + "\\x.mail (2).txt", KjFile.copyFileAtoB_Ar(f, sub, null, " (", 2, ")"));
                Assert.Equal(sub + "\\x.mail (3).txt", KjFile.copyFileAtoB_Ar(f, sub, null, " (", 2, ")"));
                Assert.True(KjFile.isSameContents(f, sub + "\\x.mail (3).txt"));
                Assert.StartsWith("NG:", KjFile.Rename(sub + "\\x.mail (2).txt", f));
                Assert.Equal(f, KjFile.Rename(sub + "\\x.mail (2).txt", f, true));
                Assert.Equal(sub + "\\x.mail.sent", KjFile.changeExtension(f, "sent"));
                Assert.False(KjFile.Exists(f));
                Assert.Equal(t.Dir + "\\a\\x.mail.sent", KjFile.changeDir(sub + "\\x.mail.sent", t.Dir + "\\a"));

                // only files older than the age given are listed (the SMTP queue waits 1 s)
                File.SetLastWriteTime((sub + "\\x.mail (3).txt").Replace('\\', '/'), DateTime.Now.AddMinutes(-2));
                File.WriteAllText((sub + "\\new.mail.txt").Replace('\\', '/'), "x");
                Assert.Equal(2, KjDir.get_fileList(sub, "*.mail*.txt").Length);
                StringUtil old = KjDir.get_fileList(sub, "*.txt", 60);
                Assert.Equal(1, old.Length);
                Assert.Equal(sub + "\\x.mail (3).txt", old.getTop(true));
                Assert.Equal(t.Dir + "\\a\\b\\new.mail.txt", KjDir.get_fileList_recur(t.Dir, "new.*").getTop(true));
                Assert.Equal(1, KjDir.get_dirList(t.Dir).Length);

                // a [YYYYMMDD] name is expanded the same way when written and when looked up
                string dated = t.Dir + "\\log_[YYYYMMDD].txt";
                kl = new KjLog(dated, false);
                Assert.True(kl.writeText_openAfresh("UTF-8", true));
                kl.Close();
                Assert.False(KjFile.Exists(dated, false));
                Assert.True(KjFile.Exists(ref dated, true));
                Assert.Equal(t.Dir + "\\log_" + KjString.get_YYYYMMDD(null) + ".txt", dated);

                Assert.True(KjDir.deleteDirectory(t.Dir + "\\a", true));
                Assert.False(KjDir.Exists(sub));
                Assert.True(KjFile.Delete(f));
            }
        }
    }
}
