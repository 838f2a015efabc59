using System;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;

namespace RenvoTix
{
	/// <summary>
	/// Shows the images (jpg, jpeg, png, gif, bmp) found in a folder, each in a KjImageView
	/// window, cascaded from the owner form; at most maxWindows windows.
	/// </summary>
	public class ShowImagesOfFolder
	{
		private Form1 _f1;
		private Form _form;
		private int _step;

		/// <param name="step">pixels between the cascaded windows</param>
		public ShowImagesOfFolder(Form1 f1, Form form, int step)
		{
			_f1 = f1;
			_form = form;
			_step = step;
		}

		/// <summary>Returns the number of windows opened.</summary>
		public int show(string dir, int maxWindows, bool recursive)
		{
			if (!KjDir.Exists(dir, false)) return 0;
			int n = 0;
			string[] files = System.IO.Directory.GetFiles(dir.Replace('\\', '/'), "*",
				recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string f in files) {
				if (n >= maxWindows) break;
				string ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
				if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".gif" && ext != ".bmp") continue;
				KjImageView kiv = new KjImageView(_form.Left + _step * (n + 1), _form.Top + _step * (n + 1), f,
					_f1.Colors, KjImageView.OpMode.Undeletable, (string)null, (string)null);
				kiv.log = _f1.Log;
				kiv.TopLevel = true;
				kiv.Show();
				n++;
			}
			return n;
		}
	}
}
