using System;
using System.IO;
using RenleLor;
using Suite.Tests.TorveNix;
using TorveNix;
using Xunit;

namespace Suite.Tests.SmallLibs
{
    public class ShellFileTests
    {
        [Fact]
        public void DeleteRemovesEveryListedFile()
        {
            using (var t = new TorveNixTestDir())
            {
                var files = new StringUtil(null, 0);
                files.add(t.Write("a.txt", "a"));
                files.add(t.Write("b é.txt", "b"));
                ShellFile.ShFileOper op = new ShellFile(IntPtr.Zero).getParam_Delete(files);
                Assert.Equal(0, ShellFile.SHFileOperation(ref op));
                Assert.Empty(Directory.GetFiles(t.Dir.Replace('\\', '/')));

                // a name that is not there is reported
                Assert.NotEqual(0, ShellFile.SHFileOperation(ref op));
            }
        }
    }
}
