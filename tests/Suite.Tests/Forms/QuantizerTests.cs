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
    public class QuantizerTests
    {
        [Fact]
        public void OctreeQuantizer_maps_each_colour_to_its_palette_entry()
        {
            Color[] cols = { Color.FromArgb(255, 0, 0), Color.FromArgb(0, 0, 255), Color.FromArgb(255, 255, 255) };
            using (Bitmap src = new Bitmap(6, 4, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 6; x++) src.SetPixel(x, y, cols[(x + y) % 3]);
                using (Bitmap q = new ixlarenOctreeQuantizer(255, 8).Quantize(src, false))
                {
                    Assert.Equal(PixelFormat.Format8bppIndexed, q.PixelFormat);
                    for (int y = 0; y < 4; y++)
                        for (int x = 0; x < 6; x++)
                            Assert.Equal(cols[(x + y) % 3].ToArgb(), q.GetPixel(x, y).ToArgb());
                }
                // 4 bits: at most 15 colours plus the transparent entry
                using (Bitmap q4 = new ixlarenOctreeQuantizer(15, 4).Quantize(src, false))
                {
                    Color c = q4.GetPixel(0, 0);
                    Assert.True(c.R > 200 && c.G < 50 && c.B < 50);
                }
            }
        }
    }
}
