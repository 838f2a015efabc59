using System.Diagnostics;
using System.IO;
using Suite.Tests.TorveNix;
using Xunit;

namespace Suite.Tests.Macro
{
    public class ProserpineMacroTests
    {
        [Fact]
        public void TheProgramRunsAMacroFileAndWritesItsOut()
        {
            using (var t = new TorveNixTestDir())
            {
                string macro = t.Write("job.txt", "UTF-8",
                    "set: str[\"s\"] = input[0] \"-\" input[1]",
                    "if (str[\"s\"] == \"a-b\") {",
                    "  put: \"joined \" str[\"s\"]",
                    "}");
                string exe = Path.Combine(Path.GetDirectoryName(typeof(ProserpineMacroTests).Assembly.Location), "proserpineMacro.exe");
                var psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + macro + "\" a b");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEndAsync();
                    bool exited = p.WaitForExit(60000);
                    if (!exited) p.Kill();
                    Assert.True(exited);
                }
                Assert.Equal("UTF-8\r\nOK:\r\njoined a-b\r\n", File.ReadAllText(t.Dir.Replace('\\', '/') + "/job.txt.out"));
            }
        }

        /// <summary>A command that throws (a bare "exec:") must not leave the program running.</summary>
        [Fact]
        public void TheProgramEndsWhenAMacroCommandThrows()
        {
            using (var t = new TorveNixTestDir())
            {
                string macro = t.Write("job.txt", "UTF-8", "exec:", "put: \"x\"");
                string exe = Path.Combine(Path.GetDirectoryName(typeof(ProserpineMacroTests).Assembly.Location), "proserpineMacro.exe");
                var psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + macro + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEndAsync();
                    bool exited = p.WaitForExit(60000);
                    if (!exited) p.Kill();
                    Assert.True(exited);
                }
            }
        }
    }
}
