using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace KjFormClassNs
{
	/// <summary>
	/// ビットマップの色(RGB)を反転します. アルファはそのまま.
	/// </summary>
	public class ImageInvert
	{
		Bitmap _src;
		Bitmap _dest;

		public ImageInvert(Bitmap src)
		{
			_src = src;
		}

		public unsafe void invert()
		{
			Bitmap dest = new Bitmap(_src.Width, _src.Height, PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(dest))
			{
				g.DrawImage(_src, new Rectangle(0, 0, dest.Width, dest.Height));
			}
			BitmapData bd = dest.LockBits(new Rectangle(0, 0, dest.Width, dest.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
			try
			{
				byte* row = (byte*)bd.Scan0.ToPointer();
				for (int y = 0; y < bd.Height; y++, row += bd.Stride)
				{
					uint* p = (uint*)row;
					for (int x = 0; x < bd.Width; x++, p++) *p ^= 0x00FFFFFF;
				}
			}
			finally
			{
				dest.UnlockBits(bd);
			}
			if (_dest != null) _dest.Dispose();
			_dest = dest;
		}

		/// <summary>反転したビットマップ(invert 前なら元のもの). disposeSource: 元のビットマップを破棄する.</summary>
		public Bitmap getBitmapDirect(bool disposeSource)
		{
			if (_dest == null) return _src;
			if (disposeSource && _src != null)
			{
				_src.Dispose();
				_src = null;
			}
			return _dest;
		}
	}
}
