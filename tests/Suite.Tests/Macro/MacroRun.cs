using System.IO;
using PellaLin;
using Suite.Tests.TorveNix;
using TorveNix;

namespace Suite.Tests.Macro
{
    /// <summary>
    /// Runs a macro the way proserpineMacro does: read_filterFile, prepare, exec(0, args, out output).
    /// The macro file starts with its encoding line, as the program's macro files do.
    /// </summary>
    public sealed class MacroRun
    {
        public bool Prepared;
        public int Code = -1;
        public string[] Output = new string[0];

        public static MacroRun Of(TorveNixTestDir t, string[] lines, params string[] args)
        {
            var all = new string[lines.Length + 1];
            all[0] = "UTF-8";
            lines.CopyTo(all, 1);
            string file = t.Write("m.txt", all);
            Directory.CreateDirectory(t.Dir.Replace('\\', '/') + "/work");

            var r = new MacroRun();
            var macro = new KjMacro(t.Dir + "\\work", (DbgLog)null);
            macro.read_filterFile(file, null);
            r.Prepared = macro.prepare();
            if (!r.Prepared) return r;
            var input = new StringUtil(null, 0);
            foreach (string a in args) input.add(a);
            StringUtil output;
            r.Code = macro.exec(0, input, out output);
            r.Output = output.asStringArray ?? new string[0];
            return r;
        }
    }
}
