using System.IO;
using Suite.Tests.TorveNix;
using Xunit;

namespace Suite.Tests.Macro
{
    /// <summary>
    /// The macro language through KjMacro.exec, as proserpineMacro and the hosts run it.
    /// </summary>
    public class KjMacroTests
    {
        [Fact]
        public void VariablesInputsAndStringFunctions()
        {
            using (var t = new TorveNixTestDir())
            {
                var r = MacroRun.Of(t, new[] {
                    "set: str[\"name\"] = input[0]",
                    "set: str[\"msg\"] = \"hello, \" str[\"name\"]",
                    "set: str[\"msg\"] += \"!\"",
                    "set: int[0] = 3 -1 5",
                    "set: int[0] += \"10\"",
                    "culc: int[1] = 7",
                    "culc: int[1] *= 3",
                    "culc: int[1]++",
                    "set: int[2] = str[\"msg\"].length",
                    "set: int[3] = str[\"msg\"].indexOf(\"world\")",
                    "put: str[\"msg\"]",
                    "put: int[0] \",\" int[1] \",\" int[2] \",\" int[3]",
                    "put: str[\"msg\"].toUpper",
                    "put: str[\"msg\"].substring(7)",
                }, "world");
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "hello, world!", "17,22,13,7", "HELLO, WORLD!", "world!" }, r.Output);
            }
        }

        [Fact]
        public void Base64TakesTheCodePageThenTheMode()
        {
            using (var t = new TorveNixTestDir())
            {
                var r = MacroRun.Of(t, new[] {
                    "set: str[\"s\"] = input[0]",
                    "set: str[\"e\"] = str[\"s\"].toString(\"base64;UTF-8;encode\")",
                    "set: str[\"d\"] = str[\"e\"].toString(\"base64;UTF-8;decode\")",
                    "put: str[\"e\"] \",\" str[\"d\"]",
                }, "héllo");
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "aMOpbGxv,héllo" }, r.Output);
            }
        }

        [Fact]
        public void ABinaryValueEqualsAnEmptyStringOnlyWhenEmpty()
        {
            using (var t = new TorveNixTestDir())
            {
                var r = MacroRun.Of(t, new[] {
                    "set: bin[0] = input[0].toBinary(\"UTF-8\")",
                    "if (bin[0] == \"\") {",
                    "  put: \"equal\"",
                    "}",
                    "if (bin[0] != \"\") {",
                    "  put: \"different\"",
                    "}",
                    "put: \"end\"",
                }, "abc");
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "different", "end" }, r.Output);
            }
        }

        [Fact]
        public void ConditionsTakeTheirBranchOrTheElse()
        {
            using (var t = new TorveNixTestDir())
            {
                var r = MacroRun.Of(t, new[] {
                    "set: int[0] = 5",
                    "set: str[\"a\"] = \"abc\"",
                    "if (int[0] > 3) {",
                    "  put: \"gt\"",
                    "} else {",
                    "  put: \"not gt\"",
                    "}",
                    "if (int[0] <= 4) {",
                    "  put: \"le\"",
                    "} else {",
                    "  put: \"else le\"",
                    "}",
                    "if (str[\"a\"] == \"abc\") {",
                    "  if (str[\"a\"] != \"abd\") {",
                    "    put: \"nested\"",
                    "  }",
                    "}",
                    "if (int[0] == \"5\") {",
                    "  put: \"str to int\"",
                    "}",
                    "put: \"end\"",
                });
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "gt", "else le", "nested", "str to int", "end" }, r.Output);
            }
        }

        [Fact]
        public void LoopsBreakJumpAndGosub()
        {
            using (var t = new TorveNixTestDir())
            {
                var r = MacroRun.Of(t, new[] {
                    "set: int[0] = 0",
                    "set: int[1] = 0",
                    "while (int[0] < 5) {",
                    "  set: int[1] += int[0]",
                    "  culc: int[0]++",
                    "}",
                    "put: \"sum=\" int[1]",
                    "while (true) {",
                    "  culc: int[0]++",
                    "  if (int[0] >= 8) {",
                    "    break",
                    "  }",
                    "}",
                    "put: \"break=\" int[0]",
                    "gosub: int[2] = twice(21)",
                    "put: \"gosub=\" int[2]",
                    "jump: skip",
                    "put: \"skipped\"",
                    ":skip {",
                    "}",
                    "put: \"end\"",
                    "end:",
                    ":twice {",
                    "  set: intl[1] = intl[0] intl[0]",
                    "  return: intl[1]",
                    "}",
                });
                Assert.Equal(1, r.Code);
                Assert.Equal(new[] { "sum=10", "break=8", "gosub=42", "end" }, r.Output);
            }
        }

        [Fact]
        public void FilesAreWrittenReadCopiedAndDeleted()
        {
            using (var t = new TorveNixTestDir())
            {
                string real = t.Dir.Replace('\\', '/');
                var r = MacroRun.Of(t, new[] {
                    "set: str[\"dir\"] = input[0]",
                    "write open: id=0 dir=str[\"dir\"] file=\"data.txt\"",
                    "writeln: id=0 w=\"first line\"",
                    "writeln: id=0 w=12",
                    "write close: id=0",
                    "file copy: src=input[1] to=input[2]",
                    "read open: id=1 dir=str[\"dir\"] file=\"copy.txt\"",
                    "read text: id=1 O:string=str[\"l1\"]",
                    "read text: id=1 O:string=str[\"l2\"]",
                    "read text: id=1 O:string=str[\"l3\"]",
                    "read close: id=1",
                    "put: str[\"l1\"] \"|\" str[\"l2\"] \"|\" str[\"l3\"]",
                    "file delete: dir=str[\"dir\"] file=\"data.txt\"",
                }, t.Dir, t.Dir + "\\data.txt", t.Dir + "\\copy.txt");
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "first line|12|" }, r.Output);
                Assert.False(File.Exists(real + "/data.txt"));
                Assert.Equal("first line\r\n12\r\n", File.ReadAllText(real + "/copy.txt"));
            }
        }

        [Fact]
        public void DecryptingWithAWrongKeyBesideThePlainFileFails()
        {
            using (var t = new TorveNixTestDir())
            {
                t.Write("a.txt", "plain");
                var r = MacroRun.Of(t, new[] {
                    "file encrypt: dir=input[0] file=\"a.txt\" key=\"right\" O:result=str[\"e\"]",
                    "file decrypt: dir=input[0] file=\"a.txt.enc\" key=\"wrong\" O:result=str[\"d\"]",
                    "put: str[\"e\"] \",\" str[\"d\"]",
                }, t.Dir);
                Assert.Equal(new[] { "OK:,NG: file Not Created, to=" + t.Dir + "\\a.txt" }, r.Output);
            }
        }

        [Fact]
        public void ErrorsStopTheRunOrThePreparation()
        {
            using (var t = new TorveNixTestDir())
            {
                // an unclosed block fails prepare
                Assert.False(MacroRun.Of(t, new[] { "if (true) {", "put: \"x\"" }).Prepared);

                // a bad L-value ends the run with code 2; the lines after it do not run
                var r = MacroRun.Of(t, new[] { "put: \"a\"", "set: nothing[0] = 1", "put: \"b\"" });
                Assert.Equal(2, r.Code);
                Assert.Equal(new[] { "a" }, r.Output);

                // so does a condition that cannot be read
                r = MacroRun.Of(t, new[] { "if (int[0] ~ 1) {", "put: \"x\"", "}", "put: \"b\"" });
                Assert.Equal(2, r.Code);
                Assert.Empty(r.Output);

                // a missing label and reading a file never opened are logged, and the run goes on
                r = MacroRun.Of(t, new[] { "jump: nowhere", "read text: id=3 O:string=str[\"x\"]", "put: \"goes on\"" });
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "goes on" }, r.Output);
            }
        }

        [Fact]
        public void WritingToAFileNeverOpenedIsLoggedAndTheRunGoesOn()
        {
            using (var t = new TorveNixTestDir())
            {
                var r = MacroRun.Of(t, new[] { "writeln: id=3 w=\"x\"", "put: \"goes on\"" });
                Assert.Equal(0, r.Code);
                Assert.Equal(new[] { "goes on" }, r.Output);
            }
        }
    }
}
