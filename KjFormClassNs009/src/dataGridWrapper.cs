/*
 * Wraps a DataGrid and a table style mapping name to give name-based access. Column names are
 * resolved to indexes through that table style's column styles, and cell values are then read by
 * row and index. Selection changes can be queued onto a form's UI thread. Failures come back as
 * -1, null, false or a caller-supplied default, because the public methods catch all exceptions or
 * delegate to ones that do.
 */
using System;
using System.Windows.Forms;
using System.Data;

using TorveNix;

namespace KjFormClassNs 
{
    //====================================================
    public class dataGridWrapper
    //====================================================
    {
        DataGrid _grid;
        /// <summary>
        /// Name of the table style in _grid.TableStyles that every column lookup, mapping-name
        /// query and header query goes through.
        /// </summary>
        String _mappingName;

        //------------------------------------------
        public dataGridWrapper(DataGrid grid, String mappingName)
        //------------------------------------------
        {
            _grid = grid;
            _mappingName = mappingName;
        } // dataGridWrapper

        
	    //------------------------------------------
	    public int getIndexIfEquals(String colName, int val)
	    //------------------------------------------	    
	    { 
	        int colIndex, rows;
		    // Returns the first matching row. A cell whose value is not a boxed int throws on the
		    // cast and is skipped. Example: for values 5, DBNull, 7 with val 7, row 0 does not
		    // match, row 1 is skipped and 2 is returned.
		    colIndex = getColumnIndex (colName); if (colIndex < 0) return -1;
		    rows=rowCount(); if (rows<0) return -1;
		    for (int i=0; i < rows; i++)
		    {
			    try 
			    {	
				    int v = (int)_grid[i, colIndex];
				    if (v == val)
				    {
	                    return i;
	                }				    
                }
                catch{}
		    } // for i
	        return -1;
    	    
    	} // getIndexIfEquals
            

	    //------------------------------------------
	    public int getColumnIndex (String colName)
	    //------------------------------------------
	    { 
	        try
	        {
	            // Positions in this table style's GridColumnStyles are the indexes returned here
	            // and passed to _grid[row, col] by the other methods.
	            int colCount = _grid.TableStyles[_mappingName].GridColumnStyles.Count;
	            int     gotIndex=-1;
                for (int i=0; i < colCount; i++)
                {
                    KjString myStr = new KjString(_grid.TableStyles[_mappingName].GridColumnStyles[i].MappingName);

                    // Names are compared through KjString.Equals. If mapping names repeat, the
                    // first matching column wins.
                    if (myStr.Equals(colName))
                    {
                        gotIndex = i;
                        break;
                    }
                }
                return gotIndex;
            }
            catch{}
            return -1;
	    } // getColumnIndex
        
        
	    //------------------------------------------
	    public String getColumnMappingName (int columnIndex)
	    //------------------------------------------
	    {
	        try
	        {         
	            // An out-of-range index or a failed lookup yields null.
	            return _grid.TableStyles[_mappingName].GridColumnStyles[columnIndex].MappingName;
            }
            catch {}
            return null;
        } // getColumnMappingName

    
	    //------------------------------------------
	    public String getColumnHeaderText (int columnIndex)
	    //------------------------------------------
	    {
	        try
	        {         
	            // Same failure rule as getColumnMappingName: null on any exception.
	            return _grid.TableStyles[_mappingName].GridColumnStyles[columnIndex].HeaderText;
            }
            catch {}
            return null;
        } // getColumnHeaderText
	    //------------------------------------------
	    public int rowCount()
	    //------------------------------------------
	    {
	        try
	        {
                // The count comes from the CurrencyManager that the grid's BindingContext holds
                // for its DataSource and DataMember, so it counts rows in the bound list.
                return _grid.BindingContext[_grid.DataSource, _grid.DataMember].Count;
            }
            catch {}
            return -1;
        } // rowCount()
        
        
        
        
        /// <summary>
        /// Parameters are object because BeginInvoke passes its arguments as an object array.
        /// </summary>
        delegate void DLG_selectCell (object row, object col);
        
	    //------------------------------------------
	    public bool selectCell (Form ivk, int row, String colName)
	    //------------------------------------------	    
	    {
		    int colIndex = getColumnIndex(colName); if (colIndex < 0) return false;
		    return selectCell (ivk, row, colIndex);
	    } // selectCell
		    
	    //------------------------------------------
	    public bool selectCell (Form ivk, int row, int col)
	    //------------------------------------------	    
	    {
            try
            {
                // Without a form, the selection runs immediately on the calling thread, which then
                // has to be the grid's own UI thread.
                if (ivk == null)
                {
                    this.dlg_selectCell (row, col);
                    return true;
                }
                object[] arr = new Object[2]; arr[0]=row; arr[1]=col;
	            DLG_selectCell del = new DLG_selectCell (dlg_selectCell);
	            // BeginInvoke queues the call on the form's thread and returns at once, so true
	            // only means the call was queued. Errors inside dlg_selectCell are swallowed
	            // there.
	            ivk.BeginInvoke (del, arr);
	        }
            catch {return false;}
		    return true;
		} // selectCell
		
	    //------------------------------------------
	    void dlg_selectCell (object row, object col)
	    //------------------------------------------	    
	    {
	        try
	        {
		        // row and col arrive boxed as int and are unboxed here. An invalid cell is ignored
		        // silently.
		        _grid.CurrentCell = new DataGridCell ((int)row, (int)col);
            }
            catch{}
		} // dlg_selectCell
        
        
        
        delegate void DLG_selectRow (object row);
        
	    //------------------------------------------
	    public bool selectRow (Form ivk, int row)
	    //------------------------------------------	    
	    {
            try
            {
                object[] arr = new Object[1]; arr[0]=row;
	            DLG_selectRow del = new DLG_selectRow (dlg_selectRow);
	            // There is no direct path for a null form here, so the call fails inside the try
	            // and false is returned.
	            ivk.BeginInvoke (del, arr);
	        }
            catch {return false;}
		    return true;
		} // selectRow
		
	    //------------------------------------------
	    void dlg_selectRow (object row)
	    //------------------------------------------	    
	    {
	        try
	        {
		        // Selects the given row. Errors such as an out-of-range row are swallowed.
		        _grid.Select ((int)row);
            }
            catch{}
		} // dlg_selectRow
		
	    //------------------------------------------
	    public int getInt (int row, String colName, int def)
	    //------------------------------------------	    
	    { 
	        try
	        {
	            // def comes back when the column is unknown, the row is out of range, or the value
	            // is not a boxed int.
	            int colIndex = getColumnIndex(colName); if (colIndex < 0) return def;
		        return (int)_grid[row, colIndex];
		    }
		    catch{}
		    return def;
        } // getInt
		
	    //------------------------------------------
	    public String getStr (int row, String colName)
	    //------------------------------------------	    
	    { 
	        try
	        {
	            int colIndex = getColumnIndex(colName); if (colIndex < 0) return null;
                // A non-string value such as DBNull gives null, so null does not tell an empty
                // cell from a failed lookup.
                return _grid[row, colIndex] as String;
		    }
		    catch{}
		    return null;
        } // getStr
		
	    //------------------------------------------
	    public String getStr (int row, String colName, String def)
	    //------------------------------------------	    
	    { 
	        String s = getStr (row,colName);
	        // Only null is replaced, so an empty string is returned as is.
	        if (s == null) return def;
	        return s;
	    } // getStr
		    
		    
	} // dataGridWrapper

} // namespace KjFormClassNs
