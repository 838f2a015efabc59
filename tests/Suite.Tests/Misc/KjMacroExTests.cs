using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using KjFormClassNs;
using KjMacroExNs;
using KjTcpIp;
using KjTemporaryTableNs;
using Suite.Tests.TorveNix;
using TorveNix;
using Xunit;

namespace Suite.Tests.Misc
{
    /// <summary>
    /// Macros run through KjMacroEx as 021 runs them (exec on the calling thread), one command of
    /// each family: HTTP, file, dialog.
    /// </summary>
    public class KjMacroExTests
    {
        static StringUtil Run(TorveNixTestDir t, Form form, StringUtil input, params string[] body)
        {
            string[] lines = new string[body.Length + 4];
            lines[0] = "UTF-8";
            lines[1] = ":Start {";
            body.CopyTo(lines, 2);
            lines[body.Length + 2] = " end:";
            lines[body.Length + 3] = " }";
            string mac = t.Write("test.macro", lines);
            var env = new ColorPack("Blue", null) { WorkDir = t.Dir, Reg = new registryFile(t.Dir + "\\reg.txt", null) };
            var ex = new KjMacroEx(input, mac, new StringUtil(null, 0), env, new KjTemporaryTable(),
                new ProxySet(false, true, null, 0, null, 0, null), null);
            Assert.Equal(KjString.OK_PREFIX, ex.exec(t.Dir, form, true));
            return ex.MacroOutput;
        }

        static StringUtil Input(params string[] values)
        {
            var su = new StringUtil(null, 0);
            foreach (string v in values) su.add(v);
            return su;
        }

        [Fact]
        public void HttpGetReadsAPageFromALoopbackServer()
        {
            int port = MiscRepo.FreePort();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                HttpListenerContext c = l.GetContext();
                byte[] b = Encoding.ASCII.GetBytes("hello " + c.Request.Url.AbsolutePath);
                c.Response.ContentType = "text/plain";
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            });
            try
            {
                using (var t = new TorveNixTestDir())
                {
                    StringUtil o = Run(t, null, Input("http://127.0.0.1:" + port + "/a.txt"),
                        " Ex:Http-Get: url=input[0] o:text=str[1];",
                        " put: value=str[1];");
                    Assert.Equal("hello /a.txt", o.getString(0));
                }
            }
            finally { l.Close(); }
        }

        [Fact]
        public void ZipArchivesAFolder()
        {
            using (var t = new TorveNixTestDir())
            {
                Directory.CreateDirectory(Path.Combine(t.Dir.Replace('\\', '/'), "img"));
                File.WriteAllText(Path.Combine(t.Dir.Replace('\\', '/'), "img", "a.txt"), "a");
                StringUtil o = Run(t, null, Input(t.Dir + "\\img", t.Dir + "\\img.zip"),
                    " Ex:Zip: folder=input[0] zip=input[1] pathMode=inner o:result=str[1];",
                    " put: value=str[1];");
                Assert.Equal(KjString.OK_PREFIX, o.getString(0));
                using (var z = Ionic.Zip.ZipFile.Read((t.Dir + "\\img.zip").Replace('\\', '/')))
                    Assert.True(z.ContainsEntry("a.txt"));
            }
        }

        /// <summary>Rijn.Decrypt of an "Encryption:" block made with a passphrase gives back its text.</summary>
        [Fact]
        public void RijnDecryptReadsABlockMadeWithAPassphrase()
        {
            string x2 = "x2";
            byte[] iv = new byte[16];
            byte[] enc = new KjCrypt.RijndaelUtil(EncDec.get_MD5hash("pass phrase", "UTF-8", ref x2), iv).encrypt(Encoding.UTF8.GetBytes("secret"));
            string block = "Hi\r\n---\r\nEncryption: Rijndael\r\nIV: " + Convert.ToBase64String(iv) + "\r\n\r\n" + Convert.ToBase64String(enc) + "\r\n---\r\n";
            using (var t = new TorveNixTestDir())
            {
                StringUtil o = Run(t, null, Input(block, "pass phrase"),
                    " Ex:Rijn.Decrypt: src=input[0] key=input[1] o:result=str[1];",
                    " put: value=str[1];");
                Assert.Equal("secret", o.getString(0));
            }
        }

        /// <summary>A table file with a UInt32 column (as RenvoTix saves it) keeps that column through LoadTable and SaveTable.</summary>
        [Fact]
        public void TableLoadKeepsUInt32Columns()
        {
            using (var t = new TorveNixTestDir())
            {
                t.Write("cols.txt", "UTF-8", "System.Int32 id", "System.UInt32 n");
                t.Write("in.txt", "UTF-8", "System.Int32 id 1", "System.UInt32 n 4000000000", "");
                StringUtil o = Run(t, null, Input(t.Dir, t.Dir + "\\cols.txt", "in.txt", "out.txt"),
                    " Ex:DataSet.Create: columns.data=input[1] o:result=str[1];",
                    " Ex:DataSet.LoadTable: dir=input[0] file=input[2] o:result=str[2];",
                    " Ex:DataSet.SaveTable: dir=input[0] file=input[3] o:result=str[3];",
                    " put: value=str[1];",
                    " put: value=str[2];",
                    " put: value=str[3];");
                Assert.Equal(new[] { "OK:", "OK:", "OK:" }, o.asStringArray);
                Assert.Contains("System.UInt32 n 4000000000", File.ReadAllLines(Path.Combine(t.Dir.Replace('\\', '/'), "out.txt")));
            }
        }

        /// <summary>Ftp.Upload of one file to the loopback vsftpd of .ci/run (127.0.0.1:11021): O:okfiles.Count counts it.</summary>
        [Fact]
        public void FtpUploadOfOneFileCountsIt()
        {
            using (var t = new TorveNixTestDir())
            {
                string name = "ex_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt";
                t.Write(name, "one file");
                StringUtil o = Run(t, null, Input("127.0.0.1:11021", "ftptest", "ftppass", t.Dir, name),
                    " Ex:Ftp.Upload: server=input[0] user=input[1] passw=input[2] dir=input[3] file=input[4] okfiles.prefix=str[5] o:okfiles.Count=str[2] o:result=str[1];",
                    " put: value=str[1];",
                    " put: value=str[2];");
                Assert.Contains("(Upload 1,", o.getString(0));
                Assert.Equal("1", o.getString(1));
            }
        }

        /// <summary>The window the dialogs open on, run on its own UI thread.</summary>
        static Form UiForm(out Thread ui)
        {
            Form form = null;
            var ready = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                form = new Form();
                form.Load += (s, e) => ready.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.WaitOne(20000));
            return form;
        }

        /// <summary>A message box that closes itself, waited for by InputForm.Wait (under Xvfb).</summary>
        [Fact]
        public void MessageBoxShowsAndItsResultIsWaitedFor()
        {
            Thread ui;
            Form form = UiForm(out ui);
            try
            {
                using (var t = new TorveNixTestDir())
                {
                    StringUtil o = Run(t, form, Input(),
                        " Ex:MessageBox: mode=OK title=T text=Hello waitSec=3 o:waitId=str[1];",
                        " Ex:InputForm.Wait: waitId=str[1] o:result=str[2];",
                        " put: value=str[2];");
                    Assert.Equal("CCL:0:", o.getString(0));   // closed by its timer: cancel, box unchecked
                }
            }
            finally { form.Invoke((MethodInvoker)form.Close); ui.Join(5000); }
        }

        /// <summary>
        /// InputForm as 021's macros open it: the macro's title is the caption, its message the guide,
        /// inp1 the row's label; the value typed in comes back through InputForm.Wait's outfile (under Xvfb).
        /// </summary>
        [Fact]
        public void InputFormShowsTheMacrosTextsAndHandsBackTheValue()
        {
            Thread ui;
            Form form = UiForm(out ui);
            string shown = null;
            var user = new Thread(() => { try {
                KjInputForm f = null;
                for (int i = 0; i < 200 && f == null; i++)
                {
                    Thread.Sleep(100);
                    f = (KjInputForm)form.Invoke((Func<KjInputForm>)(() =>
                    {
                        foreach (Form o in Application.OpenForms) if (o is KjInputForm && o.Visible) return (KjInputForm)o;
                        return null;
                    }));
                }
                if (f != null) form.Invoke((MethodInvoker)(() =>
                {
                    shown = f.Text + "|" + Forms.DialogTests.Field<Label>(f, "labelGuide").Text + "|" + Forms.DialogTests.Field<Label[]>(f, "labels")[1].Text;
                    Forms.DialogTests.Field<ComboBox[]>(f, "combos")[1].Text = "typed";
                    Forms.DialogTests.Field<Button>(f, "buttonOK").PerformClick();
                }));
            } catch (InvalidOperationException) { } });   // the window closed first: the asserts report it
            user.Start();
            try
            {
                using (var t = new TorveNixTestDir())
                {
                    StringUtil o = Run(t, form, Input(t.Dir + "\\inp.txt"),
                        " Ex:InputForm: waitId=w1 title=Ttl message=Msg inp1=Name outfile=input[0] result.prefix=r;",
                        " Ex:InputForm.Wait: waitId=w1 outfile=input[0] waitSec=30 o:result=str[2];",
                        " put: value=str[2];",
                        " put: value=str[\"r.inp1\"];");
                    user.Join(20000);
                    Assert.Equal("Ttl|Msg|Name", shown);
                    Assert.StartsWith(KjString.OK_PREFIX, o.getString(0));
                    Assert.Equal("typed", o.getString(1));
                }
            }
            finally { form.Invoke((MethodInvoker)form.Close); ui.Join(5000); }
        }
    }
}
