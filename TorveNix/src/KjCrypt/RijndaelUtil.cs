using System;
using System.IO;
using System.Security.Cryptography;
using TorveNix;

namespace KjCrypt
{
    /// <summary>
    /// Rijndael (AES, 128-bit blocks, CBC, PKCS7) over the framework's RijndaelManaged.
    /// simpleEncrypt/simpleDecrypt key it with the MD5 of a passphrase and keep a random IV in
    /// front of the data, all as Base64.
    /// </summary>
    public class RijndaelUtil
    {
        private byte[] _key;
        private byte[] _iv;
        private string _err = null;
        private string _lastErr = null;
        /// <summary>True when the key and IV are usable.</summary>
        public bool EncDec { get { return _err == null; } }
        /// <summary>Why the key is unusable, or why the last encrypt/decrypt failed.</summary>
        public string ErrorString { get { return _err ?? _lastErr; } }

        /// <summary>
        /// key: 16, 24 or 32 bytes. A null iv means 16 zero bytes.
        /// </summary>
        public RijndaelUtil(byte[] key, byte[] iv)
        {
            if (iv == null) { iv = new byte[16]; }
            _key = key;
            _iv = iv;
            if (key == null || (key.Length != 16 && key.Length != 24 && key.Length != 32))
            {
                _err = "key length must be 16, 24 or 32 bytes";
            }
            else if (iv.Length != 16)
            {
                _err = "IV length must be 16 bytes";
            }
        }
        private byte[] transform(byte[] src, bool encrypt)
        {
            if (!EncDec || src == null) { return null; }
            try
            {
                using (RijndaelManaged rm = new RijndaelManaged())
                {
                    rm.BlockSize = 128;
                    rm.Mode = CipherMode.CBC;
                    rm.Padding = PaddingMode.PKCS7;
                    ICryptoTransform t = encrypt ? rm.CreateEncryptor(_key, _iv) : rm.CreateDecryptor(_key, _iv);
                    return t.TransformFinalBlock(src, 0, src.Length);
                }
            }
            catch (Exception ex)
            {
                _lastErr = ex.Message;
            }
            return null;
        }
        public byte[] encrypt(byte[] src)
        {
            return transform(src, true);
        }
        /// <summary>null when the data or the key is wrong; ErrorString tells why.</summary>
        public byte[] decrypt(byte[] src)
        {
            return transform(src, false);
        }

        /// <summary>
        /// Base64 of IV + encrypted bytes of text in the encoding enc; null on error.
        /// </summary>
        public static string simpleEncrypt(string seed, string text, string enc)
        {
            if (seed == null || text == null) { return null; }
            try
            {
                byte[] iv = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(iv); }
                RijndaelUtil ru = new RijndaelUtil(keyOf(seed), iv);
                byte[] data = ru.encrypt(TextEnc.getEncoding(enc).GetBytes(text));
                if (data == null) { return null; }
                byte[] all = new byte[16 + data.Length];
                Array.Copy(iv, all, 16);
                Array.Copy(data, 0, all, 16, data.Length);
                return Convert.ToBase64String(all);
            }
            catch { }
            return null;
        }
        /// <summary>
        /// The text simpleEncrypt gave, read back as UTF-8 (which also reads US-ASCII); null when
        /// the passphrase or the data is wrong.
        /// </summary>
        public static string simpleDecrypt(string seed, string text)
        {
            if (seed == null || text == null) { return null; }
            try
            {
                byte[] all = Convert.FromBase64String(text.Trim());
                if (all.Length < 32) { return null; }
                byte[] iv = new byte[16];
                Array.Copy(all, iv, 16);
                byte[] data = new byte[all.Length - 16];
                Array.Copy(all, 16, data, 0, data.Length);
                byte[] plain = new RijndaelUtil(keyOf(seed), iv).decrypt(data);
                if (plain == null) { return null; }
                return TextEnc.getEncoding("UTF-8").GetString(plain);
            }
            catch { }
            return null;
        }
        private static byte[] keyOf(string seed)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(ByteConv.ToUtf8(seed));
            }
        }
    }
}
