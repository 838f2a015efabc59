using System;
using System.IO;

namespace KjFormClassNs
{
    public partial class KjGraphics
    {
        /// <summary>
        /// JPEG の SOFn セグメントから [0]=width, [1]=height を読みます. 読めなければ null.
        /// </summary>
        private int[] get_imageSize_Jpeg(string fname)
        {
            try
            {
                byte[] d = File.ReadAllBytes(fname);
                int p = 2;
                if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;
                while (p + 3 < d.Length)
                {
                    if (d[p] != 0xFF) return null;
                    int m = d[p + 1];
                    if (m == 0xFF) { p++; continue; }
                    int len = (d[p + 2] << 8) | d[p + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        if (p + 8 >= d.Length) return null;
                        return new int[] { (d[p + 7] << 8) | d[p + 8], (d[p + 5] << 8) | d[p + 6] };
                    }
                    if (m == 0xDA || m == 0xD9) return null;
                    p += 2 + len;
                }
            }
            catch { }
            return null;
        }
    }
}
