using System;
using System.IO;

namespace Suite.Tests.TorveNix
{
    /// <summary>
    /// A fresh temporary folder per test, named with the code's backslash separators
    /// (MONO_IOMAP=all maps them).
    /// </summary>
    public sealed class TorveNixTestDir : IDisposable
    {
        public readonly string Dir;
        readonly string _real;

        public TorveNixTestDir()
        {
            _real = Path.Combine(Path.GetTempPath(), "tnx_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_real);
            Dir = _real.Replace('/', '\\');
        }

        /// <summary>
        /// Writes lines (joined by CRLF) to Dir\name and returns that path.
        /// </summary>
        public string Write(string name, params string[] lines)
        {
            File.WriteAllText(Path.Combine(_real, name), string.Join("\r\n", lines) + "\r\n");
            return Dir + "\\" + name;
        }

        public void Dispose()
        {
            try { Directory.Delete(_real, true); } catch { }
        }
    }
}
