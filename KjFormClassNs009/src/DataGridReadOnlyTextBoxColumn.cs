/*
 * Grid text column that paints exactly like its base class. Its Edit override is empty, so
 * activating a cell opens no editing control.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KjFormClassNs
{
	public class DataGridReadOnlyTextBoxColumn : DataGridTextBoxColumn 
	{
        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, 
                                      Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            base.Paint (g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
        }
        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, 
        	                         bool readOnly, string instantText, bool cellIsVisible) 
        {  
            // nothing - this column is meant to be read-only!
        }
	}
	
}
