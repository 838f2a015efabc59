using System;
namespace TorveNix
{
    public partial class KjByte {
        /// <summary>
        /// Compares len bytes of dat with the data at offset (from StartPos). False when the data
        /// is shorter.
        /// </summary>
        public bool match(int offset, byte[] dat, int len)
        {
            if (dat == null || len < 0 || len > dat.Length || offset < 0) { return false; }
            if (_sPos < 0 || offset + len > Length) { return false; }
            int p = _sPos + offset;
            for (int i = 0; i < len; i++)
            {
                if (_bin[p + i] != dat[i]) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Finds key (keyLen bytes) from offset within the first srcLen bytes; offset moves to where
        /// it starts (the block's outset). False, offset kept, when it is not there.
        /// </summary>
        public static bool get_outsetPos(byte[] src, int srcLen, ref int offset, byte[] key, int keyLen)
        {
            if (src == null || key == null || offset < 0) { return false; }
            if (srcLen < 0 || srcLen > src.Length) { srcLen = src.Length; }
            int p = IndexOf(src, resizeData(key, keyLen, false), offset, srcLen);
            if (p < 0) { return false; }
            offset = p;
            return true;
        }
        /// <summary>
        /// The bytes from offset up to and including key; offset moves to the first byte after the
        /// key. Null, offset kept, when the key is not there.
        /// </summary>
        public static byte[] cutDataUntil(byte[] src, int srcLen, ref int offset, byte[] key, int keyLen)
        {
            if (src == null || key == null || offset < 0) { return null; }
            if (srcLen < 0 || srcLen > src.Length) { srcLen = src.Length; }
            int p = IndexOf(src, resizeData(key, keyLen, false), offset, srcLen);
            if (p < 0) { return null; }
            byte[] res = new byte[p + keyLen - offset];
            Array.Copy(src, offset, res, 0, res.Length);
            offset = p + keyLen;
            return res;
        }
        /// Big-endian 16 bits, as TLS writes lengths.
        public static bool set_UInt16(byte[] dst, int offset, int val)
        {
            return set_2byteIntBigEndian(dst, offset, val);
        }
        /// Big-endian 24 bits, as TLS writes lengths.
        public static bool set_UInt24(byte[] dst, int offset, int val)
        {
            return set_3byteIntBigEndian(dst, offset, val);
        }
    }
}
