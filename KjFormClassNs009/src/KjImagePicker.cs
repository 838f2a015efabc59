using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using TorveNix;

namespace KjFormClassNs
{
	/// <summary>
	/// フォルダの画像を縮小表示で並べるフォーム. ダブルクリックで KjImageView を開きます.
	/// </summary>
	public class KjImagePicker : Form
	{
		ColorPack _env;
		StringUtil _files;
		bool _deletable;
		TabControl tabControl1;
		DbgLog _log;
		public DbgLog Log { get { return _log; } set { _log = value; } }

		/// <summary>dir 直下の、KjImageView が表示できる画像ファイル. なければ null.</summary>
		public static StringUtil collectSupportedFiles(string dir)
		{
			StringUtil su = new StringUtil(null, 0);
			try
			{
				string[] files = Directory.GetFiles(dir);
				Array.Sort(files, StringComparer.OrdinalIgnoreCase);
				foreach (string f in files)
				{
					string ext = Path.GetExtension(f).ToLowerInvariant();
					if (Array.IndexOf(KjImageView.SupportList, ext) >= 0) su.add(f);
				}
			}
			catch
			{
				return null;
			}
			if (su.Length == 0) return null;
			return su;
		}

		/// <summary>deletable: 開いた KjImageView で削除を許す.</summary>
		public KjImagePicker(int x, int y, ColorPack env, StringUtil files, bool deletable)
		{
			_env = env;
			_files = files;
			_deletable = deletable;
			tabControl1 = new TabControl();
			tabControl1.Dock = DockStyle.Fill;
			this.Controls.Add(tabControl1);
			this.ClientSize = new Size(560, 420);
			this.StartPosition = FormStartPosition.Manual;
			this.Location = new Point(x, y);
			this.Text = "Images";
			if (env != null)
			{
				this.BackColor = env.Back0;
				this.ForeColor = env.Font0;
			}
		}

		/// <summary>ファイルの一覧を1枚のタブにします.</summary>
		public void addTabPage()
		{
			ImageList il = new ImageList();
			il.ImageSize = new Size(96, 96);
			il.ColorDepth = ColorDepth.Depth32Bit;
			ListView lv = new ListView();
			lv.Dock = DockStyle.Fill;
			lv.LargeImageList = il;
			lv.View = View.LargeIcon;
			string dir = null;
			StringUtil cur = _files;
			int li = -1;
			string s = null;
			while (cur != null)
			{
				StringUtil chk = null;
				cur.fetchNext(ref li, ref s, ref chk);
				if (chk == null) break;
				cur = chk;
				if (s == null) continue;
				if (dir == null) dir = Path.GetDirectoryName(s);
				try
				{
					using (Image img = Image.FromFile(s))
					{
						il.Images.Add(img.GetThumbnailImage(96, 96, null, IntPtr.Zero));
					}
					ListViewItem item = new ListViewItem(Path.GetFileName(s), il.Images.Count - 1);
					item.Tag = s;
					lv.Items.Add(item);
				}
				catch (Exception ex)
				{
					if (_log != null) _log.wLog("[KjImagePicker] " + s + " " + ex.Message);
				}
			}
			lv.DoubleClick += new EventHandler(listView_DoubleClick);
			TabPage tp = new TabPage(dir == null ? "?" : Path.GetFileName(dir));
			tp.Controls.Add(lv);
			tabControl1.TabPages.Add(tp);
		}

		private void listView_DoubleClick(object sender, EventArgs e)
		{
			ListView lv = (ListView)sender;
			if (lv.SelectedItems.Count < 1) return;
			KjImageView v = new KjImageView(this.Left + 10, this.Top + 10, (string)lv.SelectedItems[0].Tag, _env,
				_deletable ? KjImageView.OpMode.Deletable : KjImageView.OpMode.Undeletable, null, null);
			v.set_log(_log);
			v.Show();
		}
	}
}
