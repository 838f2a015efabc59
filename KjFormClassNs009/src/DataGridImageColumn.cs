/*
 * Treats each cell's string value as an image file path, loads and scales that image once into a
 * static table shared by every instance of the column, and draws it in place of text. Values that
 * yield no image are painted as ordinary text, and editing does nothing.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace KjFormClassNs
{
	public class DataGridImageColumn : DataGridTextBoxColumn 
	{
        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, 
                                      Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            object data = this.GetColumnValueAtRow (source, rowNum);

            // A null cell value paints nothing at all, not even the background.
            if (data!=null)
            {
                string dataString = data as string;  
                // When TorveNix.KjString.isNOZLS returns true, the base text painting is used and
                // no cache entry is made.
                if (TorveNix.KjString.isNOZLS(dataString))
                {
                    base.Paint (g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
                    return;
                }
                    
                // Each path is loaded only once. Later paints reuse the cached bitmap, which was
                // scaled to the bounds of the first paint, and DrawImage stretches it to the
                // current bounds.
                if (!_images.Contains (dataString)) 
                {
                    try
                    {
                        Bitmap tempImage = new Bitmap(dataString);
                        Bitmap tempImage2 = new Bitmap(tempImage, bounds.Size);
                        tempImage.Dispose();
                        tempImage2.MakeTransparent ();
                        _images.Add (dataString, tempImage2);
	                }
	                catch
	                {
	                    // A failed load is cached as null, so the file is not retried and such
	                    // cells fall back to text.
	                    _images.Add (dataString, null);
	                }
	            }
	                
	            Bitmap bitmap = (Bitmap)_images[dataString]; 
	            if (bitmap != null) g.DrawImage (bitmap, bounds);
	            else base.Paint (g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
	                    
            }
        }// Paint()

        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, 
        	                         bool readOnly, string instantText, bool cellIsVisible) 
        {  
            // nothing - this column is meant to be read-only!
        }

        static Hashtable _images = new Hashtable();
	}
	
}
