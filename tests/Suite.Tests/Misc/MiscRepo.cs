using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Suite.Tests.Misc
{
    /// <summary>Paths in the checkout, and the loopback stand-ins the Misc tests start.</summary>
    static class MiscRepo
    {
        public static string Root([CallerFilePath] string here = null)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", ".."));
        }

        /// <summary>A loopback port free now (other test runs may share the machine).</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts stubs/whois/whois_standin.py on 127.0.0.1:port with its data file.</summary>
        public static Process StartWhois(int port)
        {
            string dir = Path.Combine(Root(), "stubs", "whois");
            var p = Process.Start(new ProcessStartInfo("python3", "whois_standin.py " + port + " whois_data.txt")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadLine();   // "whois stand-in on ..." once it listens
            return p;
        }

        /// <summary>
        /// Starts stubs/webmail/webmail_standin.py on 127.0.0.1:port with its data file, its request log
        /// read and dropped: left on the test host's stderr it filled the few KB of it that the test run
        /// shows when the host ends, and hid the host's own last words.
        /// </summary>
        public static Process StartWebmail(int port, string dataFile)
        {
            var p = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root(), "stubs", "webmail", "webmail_standin.py") + " " + port + " " + dataFile)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            p.StandardOutput.ReadLine();   // once it listens
            return p;
        }
    }
}
