using System.IO;
using System.Text;
using KjCrypt;
using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    public class RegistryEncodingTests
    {
        [Fact]
        public void RegistryValuesAndHistoriesSurviveReopening()
        {
            using (var t = new TorveNixTestDir())
            {
                string f = t.Dir + "\\ctrl\\app.reg";
                var reg = new registryFile(f, null);
                Assert.Equal(0, reg.setString("x509cert.dir", "C:\\certs\tA\r\nB"));
                reg.setBool("setting.autoSound.stop", true);
                reg.setString("ClientKey.checked", "42");
                foreach (string k in new[] { "a", "b", "a", "c" })
                    reg.setAppend("search.history.keyw", k, true, 2);
                reg.setString("font.Name", "Sans");
                reg.setString("font.Size", "9");

                reg = new registryFile(f, null);
                Assert.Equal("C:\\certs\tA\r\nB", reg.getString("X509CERT.DIR"));
                Assert.Equal("def", reg.getString("missing", "def"));
                bool mute = false;
                Assert.True(reg.get_flag("setting.autoSound.stop", ref mute));
                Assert.True(mute);
                Assert.Equal(42L, reg.get_asLong("ClientKey.checked", 0));
                Assert.Equal(-1, reg.get_asInt("x509cert.dir", -1));
                StringUtil h = reg.getValues("search.history.keyw");
                Assert.Equal(new[] { "c", "a" }, h.asStringArray);
                Assert.Equal(0, reg.getValues("none").Length);
                Assert.Equal(2, reg.collects("font.", false, null).Length);
                Assert.Equal(2, reg.unregAllKeys_startsWith("font."));
                Assert.Null(new registryFile(f, null).getString("font.Size"));
            }
        }

        [Fact]
        public void EncodedTextComesBackUnchanged()
        {
            string jp = "日本語のテキスト";
            Assert.Equal(jp, EncDec.decodeBase64Z(EncDec.encodeToB64encoding(jp, "ISO-2022-JP")));
            string enc = "UTF-8";
            string qp = EncDec.convToQprintableStr_fromStr("café = " + jp, ref enc, false);
            byte[] back = EncDec.convFromQprintableBytes(Encoding.ASCII.GetBytes(qp), qp.Length);
            Assert.Equal("café = " + jp, Encoding.UTF8.GetString(back));
            Assert.Equal("secret pass", EncDec.simpleDecrypt(EncDec.simpleEncrypt("secret pass")));

            string r = RijndaelUtil.simpleEncrypt("COMMON_PASSPHRASE_PLACEHOLDER", jp, "UTF-8");
            Assert.Equal(jp, RijndaelUtil.simpleDecrypt("COMMON_PASSPHRASE_PLACEHOLDER", r));
            Assert.NotEqual(jp, RijndaelUtil.simpleDecrypt("other", r));
            Assert.Null(RijndaelUtil.simpleDecrypt("COMMON_PASSPHRASE_PLACEHOLDER", "not base64!"));

            using (var t = new TorveNixTestDir())
            {
                string plain = t.Write("acc.txt", "UTF-8", "user1", "ユーザー2");
                string crypt = t.Dir + "\\acc.bin";
                EncDec.EncryptFile(plain, crypt, "ab12cd34");
                StringUtil lines = EncDec.DecryptTextFile(crypt, "ab12cd34");
                Assert.Equal("user1", lines.getString(0));
                Assert.Equal("ユーザー2", lines.getString(1));
            }
            // RFC 2202, test case 1
            byte[] mac = new KeyedMD5(Enumerable16(0x0b)).get_keyedMD5bytes("Hi There");
            Assert.Equal("9294727a3638bb1c13f48ef8158bfc9d", ByteConv.toStr_x2(mac));
        }

        [Fact]
        public void DecryptingWithAWrongKeyGivesNoData()
        {
            using (var t = new TorveNixTestDir())
            {
                string plain = t.Write("acc.txt", "UTF-8", "user1");
                string crypt = t.Dir + "\\acc.bin";
                EncDec.EncryptFile(plain, crypt, "ab12cd34");
                Assert.Null(EncDec.DecryptFile(crypt, "zz99yy88", null));
            }
        }

        [Fact]
        public void TextBeforeAControlCharacterIsKept()
        {
            StringUtil su = EncDec.splitByASCIIstring("abc\u0001def");
            Assert.Equal("abcdef", EncDec.connectToASCIIstring(ref su, "UTF-8", "", false, 0, "\r\n"));
        }

        static byte[] Enumerable16(byte b)
        {
            var a = new byte[16];
            for (int i = 0; i < a.Length; i++) a[i] = b;
            return a;
        }

        [Theory]
        [InlineData("shift_jis", "Shift_JIS")]
        [InlineData("euc-jp", "EUC-JP")]
        [InlineData("iso-2022-jp", "ISO-2022-JP")]
        [InlineData("utf-8", "UTF-8")]
        public void FileContentsAreReadInTheirDetectedEncoding(string cs, string expect)
        {
            string text = "件名: テスト\r\nひらがなとカタカナ、漢字の本文です。\r\n";
            using (var t = new TorveNixTestDir())
            {
                string f = t.Dir + "\\mail.txt";
                File.WriteAllBytes(f.Replace('\\', '/'), Encoding.GetEncoding(cs).GetBytes(text));
                string contents, encType;
                int cp;
                new KjLog(f, false).readFileContents(out contents, out encType, out cp);
                Assert.Equal(expect, encType);
                Assert.Equal(text, contents);
            }
        }

        [Fact]
        public void EncodingNamesAndTransferEncodings()
        {
            using (var t = new TorveNixTestDir())
            {
                // A top line naming the encoding (as writeText_open writes it) is not contents.
                string f = t.Dir + "\\kjs.txt";
                File.WriteAllBytes(f.Replace('\\', '/'), Encoding.GetEncoding("euc-jp").GetBytes("EUC\r\n本文\r\n"));
                string contents, encType;
                int cp;
                Assert.Equal(TextEnc.EncodingDefinication.Style_KJS,
                    new KjLog(f, false).readFileContents(out contents, out encType, out cp));
                Assert.Equal("EUC-JP", encType);
                Assert.Equal("本文\r\n", contents);
            }
            string name = " x-sjis ";
            int page;
            TextEnc.getEncodeInt(ref name, out page, true);
            Assert.Equal("Shift_JIS", name);
            Assert.Equal(932, page);
            name = "windows-1252";
            TextEnc.getEncodeInt(ref name, out page, true);
            Assert.Equal(-1, page);
            TextEnc.getEncodeInt(ref name, out page, false);
            Assert.Equal(1252, page);
            string unknown = "no-such-charset";
            Assert.Null(ByteConv.Uni2Other("abc", ref unknown));
            Assert.Equal("UTF-8", TextEnc.encTypeAutoDetect(Encoding.ASCII.GetBytes("plain"), 0, 5, true, "UTF-8"));
            Assert.Equal(64, TextEnc.ctEncCode(" Base64"));
            Assert.Equal(0, TextEnc.ctEncCode(null));
            Assert.Equal("7bit", TextEnc.getRecommendableCtEncStr("iso-2022-jp"));
            Assert.Equal("8bit", TextEnc.getRecommendableCtEncStr("Shift_JIS"));
            Assert.Equal("bc", ByteConv.other2Uni("us-ascii", Encoding.ASCII.GetBytes("abcd"), 1, 3));
        }
    }
}
