using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using KjFormClassNs;
using TorveNix;
using Xunit;

namespace Suite.Tests.Forms
{
    public class JpgAnalyzerTests
    {
        static string WriteJpeg(string dir)
        {
            string f = Path.Combine(dir, "pic.jpg");
            using (Bitmap b = new Bitmap(40, 30))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Green);
                b.Save(f, ImageFormat.Jpeg);
            }
            return f;
        }

        [Fact]
        public void JpgAnalyzer_reads_markers_and_carries_a_capsule()
        {
            string dir = Path.Combine(Path.GetTempPath(), "forms_jpg_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string jpg = WriteJpeg(dir);
                jpgAnalyzer ana = new jpgAnalyzer(jpg);
                Assert.True(ana.analyze());
                uint off, marker; int size;
                Assert.True(ana.getNextInfo(out off, out marker, out size));
                Assert.Equal(0xFFD8u, marker);
                uint last = 0, sum = 0;
                while (ana.getNextInfo(out off, out marker, out size)) { last = marker; sum = off + (uint)size; }
                Assert.Equal(0xFFD9u, last);
                Assert.Equal((uint)new FileInfo(jpg).Length, sum);
                Assert.Null(ana.getConnectedPayload());
                Assert.Equal(3, jpgAnalyzer.isAPPx(0xFFE3));
                Assert.Equal(-1, jpgAnalyzer.isAPPx(0xFFDB));

                // embed a file bigger than one segment, write the capsule jpeg, read it back
                string payload = Path.Combine(dir, "data.bin");
                byte[] body = new byte[70000];
                new Random(1).NextBytes(body);
                File.WriteAllBytes(payload, body);
                KjByte cap = ana.mkCapsule_type00("application/octet-stream;name=\"data.bin\"", payload);
                string outJpg = Path.Combine(dir, "capsule.jpg");
                ana.writeCPKT(outJpg, ana.mkCPKT(cap));

                jpgAnalyzer ana2 = new jpgAnalyzer(outJpg);
                Assert.True(ana2.analyze());
                Assert.Equal(1u << 15, ana2.isExists_APPX() & (1u << 15));
                byte[] ba = ana2.getConnectedPayload();
                string label = ana2.getCapsuleLavel(ba, ba.Length);
                Assert.Equal(new[] { "data", "bin" }, jpgAnalyzer.getNamePart(label));
                string saved = Path.Combine(dir, "out.bin");
                Assert.StartsWith("OK:", ana2.saveCapsule(ba, ba.Length, saved));
                Assert.Equal(body, File.ReadAllBytes(saved));
                using (Bitmap still = new Bitmap(outJpg)) Assert.Equal(40, still.Width);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
