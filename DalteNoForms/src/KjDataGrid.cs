/*
 * Extends DataGrid to scroll a chosen row to the top, exposes the selection reset, and by default
 * blocks cell editing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DalteNo.Forms
{
	/// <summary>
	/// datagrid
	/// </summary>
	public class KjDataGrid : DataGrid
	{
      public bool EditDisable = true ;

      public KjDataGrid()
		{
		}

		public void SetTopRow( int rowNum ) {
			if ( rowNum < 0 ) {
				rowNum = 0 ;
			}
			// Negative rows are clamped to 0 above. The row is passed as the new scroll value to
			// the grid's vertical scroll handler.
			ScrollEventArgs sv = new ScrollEventArgs( ScrollEventType.LargeIncrement, rowNum ) ;
			GridVScrolled( this, sv ) ;
		}

		public void resetSelection() {
			ResetSelection() ;
		}

		protected override void ColumnStartedEditing(Control editingControl) {
			if ( EditDisable ) {
				// nothing work
			}
			else {
				try {
					base.ColumnStartedEditing(editingControl);
				} catch {
				}
			}
		}

		protected override void ColumnStartedEditing( Rectangle bounds ) {
			if ( EditDisable ) {
			}
			else {
				try {
					base.ColumnStartedEditing( bounds ) ;
				} catch {
				}
			}
		}

    }
}
