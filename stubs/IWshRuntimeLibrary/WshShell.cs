// Stand-in for the WSH COM interop (IWshRuntimeLibrary), which exists only on Windows: the members
// that 025 KjMacroExNs calls, done with plain managed code. Run starts the command with
// Process.Start; CreateShortcut reads the target path of an existing .lnk file (Shell Link format).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public enum WshWindowStyle { WshHide = 0, WshNormalFocus = 1, WshMinimizedFocus = 2, WshMaximizedFocus = 3, WshNormalNoFocus = 4, WshMinimizedNoFocus = 6 }

    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
    }

    public interface WshShell
    {
        int Run(string Command, ref object WindowStyle, ref object WaitOnReturn);
        object CreateShortcut(string PathLink);
    }

    public class WshShellClass : WshShell
    {
        /// <summary>Command is the program (quoted when it holds spaces) and its arguments.</summary>
        public int Run(string Command, ref object WindowStyle, ref object WaitOnReturn)
        {
            string cmd = Command.Trim(), args = "";
            int end = cmd.StartsWith("\"") ? cmd.IndexOf('"', 1) : cmd.IndexOf(' ');
            if (end > 0)
            {
                args = cmd.Substring(end + 1).Trim();
                cmd = cmd.Substring(0, end).Trim('"');
            }
            ProcessStartInfo psi = new ProcessStartInfo(cmd, args) { UseShellExecute = false };
            if (WindowStyle is int && (int)WindowStyle == (int)WshWindowStyle.WshHide) psi.CreateNoWindow = true;
            Process p = Process.Start(psi);
            if (WaitOnReturn is bool && (bool)WaitOnReturn)
            {
                p.WaitForExit();
                return p.ExitCode;
            }
            return 0;
        }

        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        readonly string _path;
        public WshShortcut(string path) { _path = path; TargetPath = readTarget(path); }
        public string FullName { get { return _path; } }
        public string TargetPath { get; set; }

        /// <summary>LinkInfo's LocalBasePath of a Shell Link file; "" when absent or unreadable.</summary>
        static string readTarget(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 0x4C || BitConverter.ToInt32(b, 0) != 0x4C) return "";
                int flags = BitConverter.ToInt32(b, 0x14);
                int pos = 0x4C;
                if ((flags & 1) != 0) pos += 2 + BitConverter.ToUInt16(b, pos);   // LinkTargetIDList
                if ((flags & 2) == 0) return "";                                // no LinkInfo
                int basePath = pos + BitConverter.ToInt32(b, pos + 16);
                int e = Array.IndexOf(b, (byte)0, basePath);
                return Encoding.Default.GetString(b, basePath, e - basePath);
            }
            catch { return ""; }
        }
    }
}
