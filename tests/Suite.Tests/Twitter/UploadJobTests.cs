using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>Picture uploads to twitpic and yfrog (OAuth Echo), and the picture preview of a tweet's link.</summary>
    [Collection("Twitter")]
    public class UploadJobTests
    {
        readonly TwitterHost _h;
        public UploadJobTests(TwitterHost h) { _h = h; }

        string Picture()
        {
            string img = Path.Combine(_h.Home, "up_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".jpg");
            using (var bmp = new System.Drawing.Bitmap(8, 8)) bmp.Save(img, System.Drawing.Imaging.ImageFormat.Jpeg);
            return img;
        }

        [Fact]
        public void Twitpic_and_yfrog_uploads_keep_the_picture_and_give_its_link()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string img = Picture();
            _h.Ui(() => _h.Field<System.Windows.Forms.TextBox>("writeTab_msgTbox").Text = "look");
            _h.Call("mediaUpload_twitpic_th", new object[] { new object[] { ac.LongName, img } });
            TwitterHost.WaitFor(() => _h.Ui(() => _h.Field<System.Windows.Forms.TextBox>("writeTab_msgTbox").Text).Contains("http://twitpic.com/"), 30);
            string link = _h.Ui(() => _h.Field<System.Windows.Forms.TextBox>("writeTab_msgTbox").Text);
            string code = link.Substring(link.IndexOf("http://twitpic.com/") + 19, 6);
            Assert.Equal(File.ReadAllBytes(img), _h.Server.Media[code]);

            string url = (string)_h.Call("mediaUpload_yfrog_cft", ac.LongName, img);
            Assert.StartsWith(KjString.OK_PREFIX + "http://yfrog.com/", url);
            Assert.Equal(File.ReadAllBytes(img), _h.Server.Media[url.Substring(url.LastIndexOf('/') + 1)]);
        }

        [Fact]
        public void Picture_preview_fetches_a_yfrog_link_into_the_image_cache()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string img = Picture();
            string url = (string)_h.Call("mediaUpload_yfrog_cft", ac.LongName, img);
            show_twitpic st = null;
            _h.Ui(() => st = new show_twitpic(_h.Form, new System.Windows.Forms.PictureBox()));
            string wid = Guid.NewGuid().ToString("N").Substring(0, 8);
            st.showImage_cft("see " + url.Substring(KjString.OK_PREFIX.Length), wid, "alice", "alice");
            string[] info = (string[])typeof(show_twitpic).GetMethod("imgCache_getInfo", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(st, new object[] { wid });
            Assert.NotNull(info);
            string cache = Path.Combine(_h.Form.TwitDir.Replace('\\', '/'), "image_cache");
            Assert.Contains(Directory.GetFiles(cache), f => File.ReadAllBytes(f).SequenceEqual(File.ReadAllBytes(img)));
        }
    }
}
