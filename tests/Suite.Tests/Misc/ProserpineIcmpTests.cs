using System;
using System.Diagnostics;
using System.IO;
using Suite.Tests.TorveNix;
using Xunit;

namespace Suite.Tests.Misc
{
    public class ProserpineIcmpTests
    {
        /// <summary>
        /// The helper as 005 starts it: it reads host and waitMsec from the file given and writes
        /// the answer beside it as "&lt;file&gt;.out" (raw ICMP: run as root, as .ci/run is).
        /// </summary>
        [Fact]
        public void PingsTheHostOfTheRequestFileAndWritesTheOutFile()
        {
            using (var t = new TorveNixTestDir())
            {
                string req = t.Write("ICMP.txt", "host: 127.0.0.1", "waitMsec: 2000");
                var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "proserpineIcmp.exe") + "\" \"" + req + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEndAsync();
                    bool exited = p.WaitForExit(30000);
                    if (!exited) p.Kill();
                    Assert.True(exited);
                }
                string[] lines = File.ReadAllLines((req + ".out").Replace('\\', '/'));
                Assert.Contains("result: OK", lines);
                Assert.Contains("host: \"127.0.0.1\"", lines);
                Assert.Contains("waitMsec: 2000", lines);
            }
        }
    }
}
