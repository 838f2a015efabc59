using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace KjFormClassNs
{
	/// <summary>
	/// Base of the colour quantizers: copies the image to 32bpp, lets the subclass look at every
	/// pixel (unless singlePass), then writes an 8bpp indexed bitmap through QuantizePixel.
	/// </summary>
	public abstract class ixlarenQuantizer
	{
		bool _singlePass;

		public ixlarenQuantizer(bool singlePass)
		{
			_singlePass = singlePass;
		}

		/// <summary>
		/// disposeSource: true disposes the source image once it is copied.
		/// </summary>
		public Bitmap Quantize(Image source, bool disposeSource)
		{
			int width = source.Width;
			int height = source.Height;
			Rectangle bounds = new Rectangle(0, 0, width, height);

			Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			Bitmap output = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
			using (Graphics g = Graphics.FromImage(copy))
			{
				g.PageUnit = GraphicsUnit.Pixel;
				g.DrawImage(source, bounds);
			}
			if (disposeSource) source.Dispose();
			try
			{
				BitmapData sourceData = copy.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				try
				{
					if (!_singlePass) FirstPass(sourceData, width, height);
					output.Palette = GetPalette(output.Palette);
					SecondPass(sourceData, output, width, height, bounds);
				}
				finally
				{
					copy.UnlockBits(sourceData);
				}
			}
			finally
			{
				copy.Dispose();
			}
			return output;
		}

		protected unsafe virtual void FirstPass(BitmapData sourceData, int width, int height)
		{
			byte* pSourceRow = (byte*)sourceData.Scan0.ToPointer();
			for (int row = 0; row < height; row++)
			{
				Color32* pSource = (Color32*)pSourceRow;
				for (int col = 0; col < width; col++, pSource++)
					InitialQuantizePixel(pSource);
				pSourceRow += sourceData.Stride;
			}
		}

		protected unsafe virtual void SecondPass(BitmapData sourceData, Bitmap output, int width, int height, Rectangle bounds)
		{
			BitmapData outputData = output.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
			try
			{
				byte* pSourceRow = (byte*)sourceData.Scan0.ToPointer();
				byte* pDestinationRow = (byte*)outputData.Scan0.ToPointer();
				for (int row = 0; row < height; row++)
				{
					Color32* pSource = (Color32*)pSourceRow;
					byte* pDestination = pDestinationRow;
					int lastArgb = 0;
					byte lastIndex = 0;
					for (int col = 0; col < width; col++, pSource++, pDestination++)
					{
						// Runs of the same colour reuse the last answer.
						if (col == 0 || pSource->ARGB != lastArgb)
						{
							lastArgb = pSource->ARGB;
							lastIndex = QuantizePixel(pSource);
						}
						*pDestination = lastIndex;
					}
					pSourceRow += sourceData.Stride;
					pDestinationRow += outputData.Stride;
				}
			}
			finally
			{
				output.UnlockBits(outputData);
			}
		}

		protected unsafe virtual void InitialQuantizePixel(Color32* pixel)
		{
		}

		protected unsafe abstract byte QuantizePixel(Color32* pixel);

		protected abstract ColorPalette GetPalette(ColorPalette original);

		/// <summary>
		/// One 32bpp pixel as it lies in memory (B, G, R, A).
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct Color32
		{
			[FieldOffset(0)] public byte Blue;
			[FieldOffset(1)] public byte Green;
			[FieldOffset(2)] public byte Red;
			[FieldOffset(3)] public byte Alpha;
			[FieldOffset(0)] public int ARGB;

			public Color Color
			{
				get { return Color.FromArgb(Alpha, Red, Green, Blue); }
			}
		}
	}

	/// <summary>
	/// Octree quantizer: the first pass builds a colour tree up to maxColorBits levels and folds
	/// its deepest nodes until at most maxColors leaves are left; the last palette entry is kept
	/// for transparent pixels.
	/// </summary>
	public class ixlarenOctreeQuantizer : ixlarenQuantizer
	{
		Octree _octree;
		int _maxColors;

		public ixlarenOctreeQuantizer(int maxColors, int maxColorBits) : base(false)
		{
			if (maxColors > 255) throw new ArgumentOutOfRangeException("maxColors", maxColors, "1-255");
			if (maxColorBits < 1 || maxColorBits > 8) throw new ArgumentOutOfRangeException("maxColorBits", maxColorBits, "1-8");
			_octree = new Octree(maxColorBits);
			_maxColors = maxColors;
		}

		protected unsafe override void InitialQuantizePixel(Color32* pixel)
		{
			_octree.AddColor(pixel);
		}

		protected unsafe override byte QuantizePixel(Color32* pixel)
		{
			byte paletteIndex = (byte)_maxColors;	// transparent entry
			if (pixel->Alpha > 0)
				paletteIndex = (byte)_octree.GetPaletteIndex(pixel);
			return paletteIndex;
		}

		protected override ColorPalette GetPalette(ColorPalette original)
		{
			ArrayList palette = _octree.Palletize(_maxColors - 1);
			for (int index = 0; index < palette.Count; index++)
				original.Entries[index] = (Color)palette[index];
			original.Entries[_maxColors] = Color.FromArgb(0, 0, 0, 0);
			return original;
		}

		class Octree
		{
			OctreeNode _root;
			int _leafCount;
			OctreeNode[] _reducibleNodes;
			int _maxColorBits;
			OctreeNode _previousNode;
			int _previousColor;

			public Octree(int maxColorBits)
			{
				_maxColorBits = maxColorBits;
				_leafCount = 0;
				_reducibleNodes = new OctreeNode[9];
				_root = new OctreeNode(0, _maxColorBits, this);
				_previousColor = 0;
				_previousNode = null;
			}

			public unsafe void AddColor(Color32* pixel)
			{
				if (_previousColor == pixel->ARGB && _previousNode != null)
				{
					_previousNode.Increment(pixel);
					return;
				}
				_previousColor = pixel->ARGB;
				_root.AddColor(pixel, _maxColorBits, 0, this);
			}

			void Reduce()
			{
				int index = _maxColorBits - 1;
				while (index > 0 && _reducibleNodes[index] == null) index--;
				OctreeNode node = _reducibleNodes[index];
				_reducibleNodes[index] = node.NextReducible;
				_leafCount -= node.Reduce();
				_previousNode = null;
			}

			public int Leaves
			{
				get { return _leafCount; }
				set { _leafCount = value; }
			}

			public OctreeNode[] ReducibleNodes
			{
				get { return _reducibleNodes; }
			}

			public void TrackPrevious(OctreeNode node)
			{
				_previousNode = node;
			}

			public ArrayList Palletize(int colorCount)
			{
				while (Leaves > colorCount) Reduce();
				ArrayList palette = new ArrayList(Leaves);
				int paletteIndex = 0;
				_root.ConstructPalette(palette, ref paletteIndex);
				return palette;
			}

			public unsafe int GetPaletteIndex(Color32* pixel)
			{
				return _root.GetPaletteIndex(pixel, 0);
			}

			public class OctreeNode
			{
				bool _leaf;
				int _pixelCount;
				int _red, _green, _blue;
				OctreeNode[] _children;
				OctreeNode _nextReducible;
				int _paletteIndex;

				public OctreeNode(int level, int colorBits, Octree octree)
				{
					_leaf = (level == colorBits);
					if (_leaf)
					{
						octree.Leaves++;
						_nextReducible = null;
						_children = null;
					}
					else
					{
						_nextReducible = octree.ReducibleNodes[level];
						octree.ReducibleNodes[level] = this;
						_children = new OctreeNode[8];
					}
				}

				public unsafe void AddColor(Color32* pixel, int colorBits, int level, Octree octree)
				{
					if (_leaf)
					{
						Increment(pixel);
						octree.TrackPrevious(this);
						return;
					}
					int index = ChildIndex(pixel, level);
					OctreeNode child = _children[index];
					if (child == null)
					{
						child = new OctreeNode(level + 1, colorBits, octree);
						_children[index] = child;
					}
					child.AddColor(pixel, colorBits, level + 1, octree);
				}

				public OctreeNode NextReducible
				{
					get { return _nextReducible; }
				}

				/// <summary>
				/// Folds the children into this node; returns how many leaves went away.
				/// </summary>
				public int Reduce()
				{
					_red = _green = _blue = 0;
					int children = 0;
					for (int index = 0; index < 8; index++)
					{
						if (_children[index] == null) continue;
						_red += _children[index]._red;
						_green += _children[index]._green;
						_blue += _children[index]._blue;
						_pixelCount += _children[index]._pixelCount;
						++children;
						_children[index] = null;
					}
					_leaf = true;
					return children - 1;
				}

				public void ConstructPalette(ArrayList palette, ref int paletteIndex)
				{
					if (_leaf)
					{
						_paletteIndex = paletteIndex++;
						palette.Add(Color.FromArgb(_red / _pixelCount, _green / _pixelCount, _blue / _pixelCount));
						return;
					}
					for (int index = 0; index < 8; index++)
					{
						if (_children[index] != null)
							_children[index].ConstructPalette(palette, ref paletteIndex);
					}
				}

				public unsafe int GetPaletteIndex(Color32* pixel, int level)
				{
					if (_leaf) return _paletteIndex;
					int index = ChildIndex(pixel, level);
					if (_children[index] != null)
						return _children[index].GetPaletteIndex(pixel, level + 1);
					// A colour never seen in the first pass takes the first existing branch.
					for (int i = 0; i < 8; i++)
					{
						if (_children[i] != null) return _children[i].GetPaletteIndex(pixel, level + 1);
					}
					return 0;
				}

				static unsafe int ChildIndex(Color32* pixel, int level)
				{
					int shift = 7 - level;
					return (((pixel->Red >> shift) & 1) << 2) | (((pixel->Green >> shift) & 1) << 1) | ((pixel->Blue >> shift) & 1);
				}

				public unsafe void Increment(Color32* pixel)
				{
					_pixelCount++;
					_red += pixel->Red;
					_green += pixel->Green;
					_blue += pixel->Blue;
				}
			}
		}
	}
}
