/*
 * "Img.Random:" lines of the AutoPost bot: Img.Random: dir="<folder>" server="twitpic|ftp|yfrog"
 * text="<tweet text>". getImg picks one image file of the folder at random and tells which
 * uploader to use (1 twitpic, 2 ftp, 3 yfrog; twitpic when none is named).
 */
using System;

using TorveNix;

namespace twitteryGirls
{
	public class ImgRandom
	{
		private twGirlsForm _f1;
		private string _line;
		private static Random _rnd = new Random();

		public ImgRandom(twGirlsForm f1, string line)
		{
			_f1 = f1;
			_line = line;
		}

		/// <summary>
		/// The chosen image path, or NG: when the folder has no image.
		/// </summary>
		public string getImg(out string resultStr, out int serverId)
		{
			TripleStr prm = _f1.get_commandParams(_line);
			resultStr = prm.get2ndString_igC("text") ?? "";
			string server = prm.get2ndString_igC("server") ?? "";
			serverId = server.Equals("ftp", StringComparison.OrdinalIgnoreCase) ? 2
				: server.Equals("yfrog", StringComparison.OrdinalIgnoreCase) ? 3 : 1;
			string dir = prm.get2ndString_igC("dir");
			if (KjString.isNOZLS(dir) || !KjDir.Exists(dir)) return KjString.NG_PREFIX + " Img.Random: no dir " + dir;
			System.Collections.Generic.List<string> imgs = new System.Collections.Generic.List<string>();
			foreach (string pat in new string[] { "*.jpg", "*.jpeg", "*.png", "*.gif" }) {
				StringUtil su = KjDir.get_fileList(dir, pat);
				string f;
				while (su != null && (f = su.getTop(true)) != null) imgs.Add(f);
			}
			if (imgs.Count < 1) return KjString.NG_PREFIX + " Img.Random: no image in " + dir;
			return imgs[_rnd.Next(imgs.Count)];
		}
	}
}
