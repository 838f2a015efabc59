using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Suite.Tests.Forms
{
    /// <summary>ProxyChanger's command mode (ON/OFF/SET/snapshot file), run as the program, with its own HOME.</summary>
    public class ProxyChangerTests
    {
        static string Run(string home, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProxyChanger.exe");
            string res = Path.Combine(home, "res.txt");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + res + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                bool exited = p.WaitForExit(60000);
                if (!exited) p.Kill();
                Assert.True(exited, "ProxyChanger " + string.Join(" ", args) + " did not exit");
                Assert.True(File.Exists(res), err.Result);
            }
            return File.ReadAllText(res).Trim();
        }

        static string Latest(string home)
        {
            return File.ReadAllText(Path.Combine(home, ".local/share/LORROFEN/Proserpine/ProxySettings/最新の設定.txt"));
        }

        [Fact]
        public void Set_off_on_and_snapshot_round_trip()
        {
            string home = Path.Combine(Path.GetTempPath(), "forms_pc_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            try
            {
                Assert.Equal("OK:ON 127.0.0.1:8080", Run(home, "SET", "127.0.0.1:8080", "localhost"));
                string snap = Latest(home);
                Assert.Contains("☯ProxyServer☯127.0.0.1:8080", snap);
                Assert.Contains("☯ProxyOverride☯localhost", snap);
                Assert.Contains("☯ProxyEnable☯1", snap);
                File.WriteAllText(Path.Combine(home, "snap.txt"), snap);

                Assert.Equal("OK:OFF", Run(home, "OFF"));
                Assert.Contains("☯ProxyEnable☯0", Latest(home));

                Assert.Equal("OK:ON 127.0.0.1:8080", Run(home, "\"" + Path.Combine(home, "snap.txt") + "\""));
                Assert.Contains("☯ProxyEnable☯1", Latest(home));

                Run(home, "OFF");
                Assert.Equal("OK:ON 127.0.0.1:8080", Run(home, "ON"));
                Assert.StartsWith("NG:", Run(home, "BOGUS"));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }
    }
}
