//# KjDataSet.cs [Panel]
//! KjDataSet: System.Data.DataSet information container with KjLib terms
using System;
using System.Collections;
using System.Collections.Generic;

using System.Data;

using System.Globalization;

namespace TorveNix
{
  ////
  //!!! KjDataSet
  /*/ de:System.Data.DataSet information container with KjLib terms
  */ ////
  public class KjDataSet
  {
    private DataSet _dSet = null;
    private int _delCount = 0;
    public int delCount
    { get { return _delCount; } }
    /// <summary>The logger (also set by set_log).</summary>
    public DbgLog log;
    private DbgLog _log{ get{ return log; } set{ log=value; } }
    private object _locker = new object();
    public KjDataSet( DataSet dSet )
    { _dSet = dSet; _delCount = 0; _log = null; }

    public DataSet DataSet { get { return _dSet; } set { _dSet = value; } }
    /// <summary>
    /// mLock and mUnlock must be paired on the same thread. Monitor.Exit throws if the calling
    /// thread does not hold the lock. None of the methods here take the lock themselves.
    /// </summary>
    public void mUnlock() { System.Threading.Monitor.Exit( _locker ); }
    public void mLock() { System.Threading.Monitor.Enter( _locker ); }
    public void set_log( DbgLog log ) { _log = log; }
    private void wLog( string str )
    {
      if( _log == null ){ return; }
      _log.wLog( "[KjDataSet]" + str );
    }
    private void eLog( string str, Exception ex )
    {
      if( _log == null ){ return; }
      _log.wLog( "[!][KjDataSet]" + str );
      if( ex != null ){ _log.wLog( " Exception Inf:" + ex.ToString() ); }
    }

    // DataSet utility


    ////
    //!!! collect_columnTypes
    /*/ de: DataSet.Items[tbName].Columns.Item[cIdx].DataType;
          or get column types a tuple of System.Data.DataSet tbName.
    // @param dSet
    // @return System.Type[]
    */ ////
   public System.Type[] collect_columnTypes( string tbName )
    { return collect_columnTypes( _dSet, tbName ); }
   public static System.Type[] collect_columnTypes(
        System.Data.DataSet dSet ,string tbName )
    {
      try {
        int cIdx;
        int cLen = dSet.Tables[tbName].Columns.Count;
        System.Type[] arr = new System.Type[cLen];
        for( cIdx=0; cIdx<cLen; cIdx++ ){
          arr[cIdx] = dSet.Tables[tbName].Columns[cIdx].DataType;
        }
        return arr;
      } catch{}
      return null;
    }


    ////
    //!!! collect_columnNames
    /*/ de: get column names a tuple of System.Data.DataSet tbName.
    // @param tbName
    // @return string[]
    */ ////
    public string[] collect_columnNames( string tbName )
    { return collect_columnNames( _dSet, tbName ); }
    public static string[] collect_columnNames(
        System.Data.DataSet dSet ,string tbName )
    {
      try {
        int cIdx;
        int cLen = dSet.Tables[tbName].Columns.Count;
        string[] arr = new string[cLen];
        for( cIdx=0; cIdx<cLen; cIdx++ ){
          arr[cIdx] = dSet.Tables[tbName].Columns[cIdx].ColumnName;
        }
        return arr;
      } catch{}
      return null;
    }


    ////
    //!!! (get) ColumnCount(index)
    /*/ de:DataSet.Items[tbIdx].Columns.Count; <OGGR/>
    // @param dSet 
    // @param tbIdx table index 
    // @return int
    */ ////
    public static int get_columnCount( System.Data.DataSet dSet, int tbIdx )
    {
      if( dSet == null ){ return -1; }
      try {
        return dSet.Tables[tbIdx].Columns.Count;
      } catch{}
      return -1;
    }


    ////
    //!!! (get) RowCount(index, dSet)
    /*/ de:DataSet.Items[tbIdx].Rows.Count; <OGGR/> 
    // @param dSet DataSet instance 
    // @param tbIdx table index 
    // @return int Row number, if dSet is null: -1
    */ ////
    public static int get_rowCount( System.Data.DataSet dSet, int tbIdx )
    {
      if( dSet == null ){ return -1; }
      try {
        return dSet.Tables[tbIdx].Rows.Count;
      } catch{}
      return -1;
    }


    ////
    //!!! (get) RowCount(index, dSet instance)
    /*/ de:Count DataRow items a Table[tbIdx]
    */ ////
    public int get_rowCount( int tbIdx )
    {
      // The instance overloads return -1 for no DataSet and -2 for a bad index. The static
      // overload returns -1 for both.
      if( _dSet == null ){ return -1; }
      try {
        return _dSet.Tables[tbIdx].Rows.Count;
      } catch( Exception ex ) {
        eLog( "[get_rowCount][tbIdx=" +tbIdx +"]" ,ex );
      }
      return -2;
    }
    ////
    //!!! (get) RowCount(index, dSet instance)
    /*/ de:Count DataRow items a Tables["tbName"]
      ja:指定場所のRow数の取得
    // @param tbName Table["tbName"]
    // @return int Row数; DataSetが指定されていない場合は -1
    */ ////
    public int get_rowCount( string tbName )
    {
      if( _dSet == null ){ return -1; }
      try {
        return _dSet.Tables[tbName].Rows.Count;
      } catch( Exception ex ) {
        eLog( "[get_rowCount][tbName=" +tbName +"]" ,ex );
      }
      return -2;
    }
    // KjDataSet.get_rowCount(0)
    public int RowCount { get { return get_rowCount( 0 ) ; } }

    ////
    //!!! getAsInt
    /*/ de:return (int)dRow["cName"]
    // @param dRow a column.
    // @param cName C-Name[Text- value]
    */ ////
    public static int getAsInt( DataRow dRow, string cName )
    {
      // -1 is returned when the cell is not an exact Int32, so it cannot be told apart from a
      // stored -1.
      int ret = -1;
      try {
        ret = (int)dRow[cName];
        return ret;
      } catch{}
      return ret;
    }


    ////
    //!!! getAsString
    /*/ de:return dRow["cName"] as string
    // @param dRow a column.
    // @param cName C-Name[Text- value]
    */ ////
    public static string getAsString( DataRow dRow, string cName )
    {
      string ret = null;
      try {
        // Returns null for DBNull or any value that is not a string.
        ret = dRow[cName] as string;
        return ret;
      } catch{}
      return ret;
    }


    ////
    //!!! set_contents( string )
    /*/ de:dRow["cName"] = (string)str
    // @param cName C-Name[Text- value]
    */ ////
    public static bool set_contents(
     DataRow dRow, string cName, string str )
    {
      try {
        dRow[cName] = str;
        return true;
      } catch{}
      return false;
    }


    ////
    //!!! set_contents( int64 )
    /*/ de:dRow["cName"] = (long)lv
    */ ////
    public static bool set_contents(
      DataRow dRow, string cName, long lv )
    {
      try {
        dRow[cName] = lv;
        return true;
      } catch{}
      return false;
    }


    ////
    //!!! getAsXmlString( DataTable table, int rowIdx )
    /*/ de: <table.TableName> loop<cName>value</cName></table.TableName>
    // @param table
    // @param rowIdx index in DataTable
    // @return string
    */ ////
    public static string getAsXmlString(
      System.Data.DataTable table ,int rowIdx )
    {
      string cName;
      int cIdx;
      System.Text.StringBuilder sb =
        new System.Text.StringBuilder( 1024 );
      cName = table.TableName;
      sb.Append( '<' );
      sb.Append( cName );
      sb.Append( '>' );
      try {
        int cLen = table.Columns.Count;
        for( cIdx=0; cIdx<cLen; cIdx++ ){
          cName = table.Columns[cIdx].ColumnName ;
          sb.Append( '<' );
          sb.Append( cName );
          sb.Append( '>' );
          // The cell text is written with < > & ' " escaped, and DBNull becomes an empty element.
          sb.Append( System.Security.SecurityElement.Escape( table.Rows[rowIdx][cIdx].ToString() ) );
          sb.Append( "</" );
          sb.Append( cName );
          sb.Append( '>' );
        }
      } catch{}
      cName = table.TableName;
      sb.Append( "</" );
      sb.Append( cName );
      sb.Append( '>' );
      return sb.ToString();
    }

    ////
    //!!! get_XmlString( tbIdx, rowIdx )
    /*/ de:CALLS TO static getAsXmlString 
      System.Data.DataTable table ,int rowIdx )
    */ ////
    public string getAsXmlString( int tbIdx, int rowIdx )
    {
      try {
        return getAsXmlString( _dSet.Tables[tbIdx] ,rowIdx );
      } catch{}
      return null;
    }


    ////
    //!!! getAsXmlString( DataTable table, int rowIdx, SSSutil replacer )
    /*/ de: <table.TableName> loop<cName>value</cName></table.TableName>
    // @param table
    // @param rowIdx index in DataTable
    // @param replacer SSSutil
    // @return string
    */ ////
    public static string getAsXmlString(
      System.Data.DataTable table ,int rowIdx ,SSSutil replacer )
    {
      string cName;
      int cIdx;
      string[] sss;
      System.Text.StringBuilder sb =
        new System.Text.StringBuilder( 1024 );
      cName = table.TableName;
      sb.Append( '<' );
      sb.Append( cName );
      sb.Append( '>' );
      try {
        int cLen = table.Columns.Count;
        for( cIdx=0; cIdx<cLen; cIdx++ ){
          cName = table.Columns[cIdx].ColumnName ;
          sss = null;
          // When the replacer knows a column name, its value (sss[1]) is written in place of the
          // cell, so one set of overrides can be applied to every row.
          if( replacer.get_byV0_nM( cName, ref sss ) >= 0 ) {
            sb.Append( '<' );
            sb.Append( cName );
            sb.Append( '>' );  
            sb.Append( System.Security.SecurityElement.Escape( sss[1] ) );
            sb.Append( "</" );
            sb.Append( cName );
            sb.Append( '>' );
          } else {
            sb.Append( '<' );
            sb.Append( cName );
            sb.Append( '>' );
            sb.Append( System.Security.SecurityElement.Escape( table.Rows[rowIdx][cIdx].ToString() ) );
            sb.Append( "</" );
            sb.Append( cName );
            sb.Append( '>' );
          }
        }
      } catch{}
      cName = table.TableName;
      sb.Append( "</" );
      sb.Append( cName );
      sb.Append( '>' );
      return sb.ToString();
    }

    ////
    //!!! get_XmlString( tbIdx, rowIdx, replacer )
    /*/ de:CALLS TO static getAsXmlString( DataTable table, int rowIdx,
          SSSutil replacer )
    */ ////
    public string getAsXmlString( int tbIdx, int rowIdx, SSSutil replacer )
    {
      // A null replacer is replaced with a new, empty one. With it every column falls back to the
      // cell value.
      if( replacer == null ) { replacer = new SSSutil(); }
      try {
        return getAsXmlString( _dSet.Tables[tbIdx] ,rowIdx ,replacer );
      } catch{}
      return null;
    }


    ////
    //!!! get_contents
    /*/ de:Gets Contents in Specified Position.
      ja: 指定場所の内容物の取得
    // @param tbIdx Target Table No
    // @param rowIdx Address of Target Row
    // @param cName Target colomn character string
    // @param def default
    // @return long
    */ ////
    public long get_contentsLong( 
     int tbIdx, int rowIdx, string cName, long def )
    {
      try {
        return (long)(_dSet.Tables[tbIdx].Rows[rowIdx][cName]);
      } catch{}
      return def;
    }

    ////
    //!!! get_contents Int
    /*/ de:Gets Contents in Specified Position.
      ja: 指定場所のInt-type内容物の取得
    */ ////
    public int get_contentsInt( 
     int tbIdx, int rowIdx, string cName, int def )
    {
      try {
        return (Int32)(_dSet.Tables[tbIdx].Rows[rowIdx][cName]);
      } catch{}
      return def;
    }


    ////
    //!!! get_contents Unsigned Int
    /*/ de:Gets Contents in Specified Position.
      ja: 指定場所のUnsignedIntの取得
    */ ////
    public uint get_contentsUint( 
     int tbIdx, int rowIdx, string cName, uint def )
    {
      try {
        return (uint)(_dSet.Tables[tbIdx].Rows[rowIdx][cName]);
      } catch{}
      return def;
    }


    ////
    //!!! get_contents
    /*/ de:Gets Contents in Specified Position.
      ja: 指定場所の内容物の取得
    // @param tbIdx Target Table No
    // @param rowIdx Address of Target Row
    // @param cName Target colomn character string
    // @param def default
    // @return string
    */ ////
    public string get_contentsStr( 
     int tbIdx, int rowIdx, string cName, string def = null )
    {
      try {
        string ret = _dSet.Tables[tbIdx].Rows[rowIdx][cName] as string;
        if( ret == null ){ return def; }
        return ret;
      } catch{}
      return def;
    }


    /// <summary>
    /// get Contents in Specified Position.
    ///     ja: 指定場所の内容物の取得
    ///     * new : DataSetでのDataType扱いについていく
    /// </summary>
    /// <param name="tbName">Target Table Name</param>
    /// <param name="rowIdx">Address of Target Row</param>
    /// <param name="cName">Target colomn character string</param>
    public static readonly string TypeStr_String = "System.String" ;
    public static readonly string TypeStr_Int64 = "System.Int64" ;
    public static readonly string TypeStr_Int32 = "System.Int32";
    public static readonly string TypeStr_UInt32 = "System.UInt32";
    /// <summary>
    /// Type.GetType resolves these core type names without an assembly qualifier, so these fields
    /// are never null.
    /// </summary>
    public static readonly Type Type_String = Type.GetType( TypeStr_String ) ;
    public static readonly Type Type_Int64 = Type.GetType( TypeStr_Int64 ) ;
    public static readonly Type Type_Int32 = Type.GetType( TypeStr_Int32 ) ;
    public static readonly Type Type_UInt32 = Type.GetType( TypeStr_UInt32 ) ;
    public string get_contents( 
      string tbName ,int rowIdx, string cName
      ,out string o_str, out int o_int, out uint o_uint, out long o_long )
    {
      // All out values start at 0 or null, so callers read only the one that matches the returned
      // type name.
      o_str = null; o_int = 0; o_uint = 0; o_long = 0;
      try {
        object oo = _dSet.Tables[tbName].Rows[rowIdx][cName];
        // The indexer returns DBNull, not null, for empty cells. A DBNull in a string column makes
        // the as-cast give null, and the method returns null.
        if( oo == null ){ return null; }
        Type tt = _dSet.Tables[tbName].Columns[cName].DataType ;
        if( tt.Equals( Type_String ) )
             { o_str = oo as string ;
          if( o_str == null ){ return null; }
          return TypeStr_String; }
        if( tt.Equals( Type_Int32 ) )
             { try { o_int = (int)oo ; }catch{ return null; }
          return TypeStr_Int32 ; }
        if( tt.Equals( Type_UInt32 ) )
             { try { o_uint = (uint)oo ; }catch{ return null; }
          return TypeStr_UInt32 ; }
        if( tt.Equals( Type_Int64 ) )
             { try { o_long = (long)oo ; }catch{ return null; }
          return TypeStr_Int64 ; }
      }catch{} return "ng"; // yomikomebanai
    }


    ////
    //!!! isEquals
    /*/ de:boolean isEquals( int tbIdx, int rowIdx, string cName, string key )
    */ ////
    public bool isEquals( int tbIdx, int rowIdx, string cName, string key )
    {
      try {
        string str = _dSet.Tables[tbIdx].Rows[rowIdx][cName].ToString();
        return str.Equals( key );
      } catch{}
      return false;
    }

    ////
    //!!! set_contents
    /*/ de:setThis can be int(Int32)
    */ ////
    public bool set_contents( int tbIdx, int rowIdx, string cName,
      object setThis )
    {
      try {
        // BeginEdit and EndEdit group the change, so validation and change events run once when
        // the edit is committed.
        _dSet.Tables[tbIdx].Rows[rowIdx].BeginEdit();
        _dSet.Tables[tbIdx].Rows[rowIdx][cName] = setThis ;
        _dSet.Tables[tbIdx].Rows[rowIdx].EndEdit();
        return true;
      } catch{
        try { _dSet.Tables[tbIdx].Rows[rowIdx].CancelEdit(); } catch{}
      }
      return false;
    }


    ////
    //!!! prepend_contents
    /*/ de: (string)addThis>DataSet[tbIdx][rowIdx][cName]; returns addThis+rCont
    */ ////
    public string prepend_contents( int tbIdx, int rowIdx, string cName,
      string addThis )
    {
      string rCont = "";
      try {
        _dSet.Tables[tbIdx].Rows[rowIdx].BeginEdit();
        // A DBNull cell becomes an empty string, so the result is just addThis.
        rCont = _dSet.Tables[tbIdx].Rows[rowIdx][cName].ToString();
        rCont = addThis + rCont;
        _dSet.Tables[tbIdx].Rows[rowIdx][cName] = rCont ; // set_contents
        _dSet.Tables[tbIdx].Rows[rowIdx].EndEdit();
        return rCont;
      } catch{
        try { _dSet.Tables[tbIdx].Rows[rowIdx].CancelEdit(); } catch{}
        rCont = "";
      }
      // On failure the pending edit is cancelled and an empty string is returned.
      return rCont;
    }


    ////
    //!!! removeRow
    /*/ de: DataSet.Items[tbIdx].Rows.RemoveAt( rowIdx );<OGGR/>
    */ ////
    public bool removeRow( int tbIdx, int rowIdx )
    {
      try {
        // RemoveAt removes the row from the collection outright; it is not marked as deleted.
        // _delCount counts only removals that succeeded.
        _dSet.Tables[tbIdx].Rows.RemoveAt( rowIdx );
        _delCount ++;
        return true;
      } catch{}
      return false;
    }


    ////
    //!!! removeRow2
    /*/ de: see DatRow.RowState impl.
    // @return Datarow in removed Table
    */ ////
    public DataRow removeRow2( int tbIdx, int rowIdx )
    {
      DataRow del = null;
      try {
        // The row reference is taken before removal. The row is returned in a detached state, so
        // it can be added to a table again.
        del = _dSet.Tables[tbIdx].Rows[rowIdx];
        _dSet.Tables[tbIdx].Rows.RemoveAt( rowIdx );
        _delCount ++;
        return del;
      } catch{}
      return null; // remove-failed
    }

    ////
    //!!! removeRow_byKey( int tbIdx, int key )
    /*/ de: DataSet.Items[tbIdx].Rows.RemoveAt( index4key );<OGGR/>
    */ ////
    public string removeRow_byKey( int tbIdx, int key )
    {
      DataRow del;
      string nL;
      try {
        del = _dSet.Tables[tbIdx].Rows.Find( key );
        // The string return carries the outcome. "OK:" means removed, and "NG:" lines describe a
        // missing key or an exception.
        if( del == null ){ return "NG: NotFound key=" +key; }
        _dSet.Tables[tbIdx].Rows.Remove( del );
        _delCount ++;
        return "OK:";
      } catch( Exception ex ) {
        nL = "NG: ? _dSet tbIdx=" +tbIdx +" key=" +key;
        eLog( "[removeRow_byKey] " +nL ,ex );
        return nL +ex.ToString();
      }
    }


    ////
    //!!! removeRow_byKey( tbIdx, key[], keyNum )
    // @return removed rows
    ////
    public int removeRow_byKey( int tbIdx, int[] key, int keyNum )
    {
      int kIdx;
      int rCnt = 0;
      if( key == null ){ return 0; }
      // A negative keyNum, or one larger than the array, means every key is used. A key that is
      // missing or fails is skipped, and the return counts only the rows actually removed.
      if( keyNum < 0 || key.Length < keyNum ){ keyNum = key.Length; }
      for( kIdx=0; kIdx<keyNum; kIdx++ ) {
        try {
          DataRow del = _dSet.Tables[tbIdx].Rows.Find( key[kIdx] );
          if( del != null ) {
            _dSet.Tables[tbIdx].Rows.Remove( del );
            _delCount ++;
            rCnt ++;
          }
        } catch{}
      }
      return rCnt;
    }


    ////
    //!!! removeRow_byKey2( int tbIdx, int key )
    /*/ de: DataSet.Items[tbIdx].Rows.RemoveAt( index4key );<OGGR/>
    */ ////
    public DataRow removeRow_byKey2( int tbIdx, int key )
    {
      DataRow del = null;
      try {
        del = _dSet.Tables[tbIdx].Rows.Find( key );
        if( del == null ){ return null; }
        _dSet.Tables[tbIdx].Rows.Remove( del );
        _delCount ++;
        return del;
      } catch{}
      return null;
    }

    ////
    //!!! getRow_byKey( int tbIdx, int key )
    /*/ de: DataRow found by key, or null
    */ ////
    public DataRow getRow_byKey( int tbIdx, int key )
    {
      DataRow found = null;
      try {
        found = _dSet.Tables[tbIdx].Rows.Find( key );
        if( found == null ){ return null; }
        return found;
      } catch{}
      return null;
    }

    ////
    //!!! getRowIndex_byKey( int tbIdx, int key )
    /*/ de: (int)DataRow row = _dSet.Tables.Items[tbIdx].Rows.IndexOf( found );
    */ ////
    public int getRowIndex_byKey( int tbIdx, int key )
    {
      try {
        DataRow found = _dSet.Tables[tbIdx].Rows.Find( key );
        if( found == null ){ return -1; } // NotFound
        return _dSet.Tables[tbIdx].Rows.IndexOf( found );
      } catch{}
      return -2; // Err
    }

    ////
    //!!! swapRow
    /*/ de: swaps row[Key0,1] without column[PRIMARY_KEY].
    // @return true
    */ ////
    public bool swapRow( int tbIdx, int key0, int key1 )
    {
      try {
        int cIdx;
        // The primary-key column is excluded, so each row keeps its own key while every other
        // value is exchanged. Find still locates the rows by their original keys afterwards.
        string pKeyName = _dSet.Tables[tbIdx].PrimaryKey.GetValue(0).ToString();
        int cMax = _dSet.Tables[tbIdx].Columns.Count;
        int pKeyIdx = -1;
        for( cIdx=0; cIdx<cMax; cIdx++ ) {
          string c = _dSet.Tables[tbIdx].Columns[cIdx].ColumnName;
          if( c.Equals( pKeyName ) ){ pKeyIdx = cIdx; break; }
        }
        DataRow row0 = getRow_byKey( tbIdx, key0 );
        DataRow row1 = getRow_byKey( tbIdx, key1 );
        // Returns false when a key is not found or an exception occurs. A swap that fails partway
        // can leave the two rows half exchanged.
        if( row0 == null || row1 == null ){ return false; }
        // Column indexes line up because both rows belong to the same table.
        int rMax = row0.ItemArray.Length ;
        for( cIdx=0; cIdx<rMax; cIdx++ ) {
          if( cIdx == pKeyIdx ){ continue; }
          object work = row0[cIdx];
          row0[cIdx] = row1[cIdx];
          row1[cIdx] = work;
        }
      } catch{ return false; }
      return true;
    }


    ////
    //!!! row exists
    /*/ de: Table.DataRow isexists
    // @param tbIdx Target Table No
    // @param key value KEY of one row entry
    // @return boolean
    */ ////
    public bool isRowExists( int tbIdx, int key )
    {
      DataRow found = null;
      try {
        found = _dSet.Tables[tbIdx].Rows.Find( key );
        if( found == null ){ return false; }
        return true;
      } catch{}
      return false;
    }

    ////
    //!!! setContents_byKey( int tbIdx, int key, ref SSSutil sss )
    /*/ de:SET LINED SSSutil TO TABLE
    */ ////
    public DataRow setContents_byKey( int tbIdx, int key, ref SSSutil sss )
    {
      DataRow row = null;
      try {
        row = _dSet.Tables[tbIdx].Rows.Find( key );
        if( row == null ){ return null; }
        // The loop takes entries from the top of sss until none are left. The row is written
        // through the string value, or through the numeric value when the string is null.
        while( (sss!=null) )
        {
          int topNum = -1;
          string[] nM = sss.getTop_nM( true, ref topNum );
          if( topNum == -1 || nM == null ){ break; }
          // The loop exits only through the break when sss runs out. The while condition tests sss
          // for null and nothing else.
          if( nM[1] != null ){ row[nM[0]] = nM[1]; } else {row[nM[0]] = topNum;}
        }
        return row;
      } catch{}
      return null;  // failure
    }


    ////
    //!!! setContents_byKey( int tbIdx, int key, string columnName, string/bool val )
    /*/ de:string or bool value is set to row[key][columnName];
    // @param tbIdx Table index in DataSet instance.
    // @param key Row key (one entry key and integer type)
    // @param columnName string Column name 
    // @param val just Bool value set value
    */ ////
    public bool setContents_byKey(
      int tbIdx, int key, string columnName, string str )
    {
      try {
        DataRow row = _dSet.Tables[tbIdx].Rows.Find( key );
        if( row == null ){ return false; }
        row[columnName] = str;
        return true;
      } catch{}
      return false;
    }
    public bool setContents_byKey( int tbIdx, int key, string columnName, bool val)
    {
      try {
        DataRow row = _dSet.Tables[tbIdx].Rows.Find( key );
        if( row == null ){ return false; }
        row[columnName] = val;
        return true;
      } catch{}
      return false;
    }

    ////
    //!!! setContents_byKey( int tbIdx, int key, string columnName, int/long val )
    /*/ de:int or long value is set to row[key][columnName];
    // @param tbIdx Table index in DataSet instance.
    // @param key Row key (one entry key and integer type)
    // @param columnName string Column name 
    // @param val just Int value set value
    */ ////
    public bool setContents_byKey( int tbIdx, int key, string columnName, int val)
    {
      try {
        DataRow row = _dSet.Tables[tbIdx].Rows.Find( key );
        if( row == null ){ return false; }
        row[columnName] = val;
        return true;
      } catch{}
      return false;
    }
    public bool setContents_byKey( int tbIdx, int key, string columnName, long val)
    {
      try {
        DataRow row = _dSet.Tables[tbIdx].Rows.Find( key );
        if( row == null ){ return false; }
        row[columnName] = val;
        return true;
      } catch{}
      return false;
    }

    ////
    //!!! get______string
    /*/ de:DataRow dRow = _dSet.Tables[0].Rows.Find( rowKey );
          return dRow[colName] as string;
    */ ////
    public string getString_byKey(int rowKey ,string colName ,string def)
    {
      try {
        DataRow dRow = _dSet.Tables[0].Rows.Find( rowKey );
        if( dRow == null ){ return def; }
        string ret = dRow[colName] as string;
        if( ret == null ) { return def; }
        return ret;
      } catch{}
      return def;
    }


    ////
    //!!! get_int
    /*/ de:DataRow dRow = _dSet.Tables[0].Rows.Find( rowKey );
          return (int)dRow[colName];
    */ ////
    public int getInt_byKey(int rowKey ,string colName ,int def)
    {
      try {
        DataRow dRow = _dSet.Tables[0].Rows.Find( rowKey );
        if( dRow == null ){ return def; }
        return (int)dRow[colName];
      } catch{}
      return def;
    }


    ////
    //!!! get_long
    /*/ de:DataRow dRow = _dSet.Tables[0].Rows.Find( rowKey );
          return (long)dRow[colName];
    */ ////
    public long getLong_byKey(int rowKey ,string colName ,long def)
    {
      try {
        DataRow dRow = _dSet.Tables[0].Rows.Find( rowKey );
        if( dRow == null ){ return def; }
        return (long)dRow[colName];
      } catch{}
      return def;
    }


    ////
    //!!! get_bool
    /*/ de:DataRow dRow = _dSet.Tables[0].Rows.Find( intKey );
          return (bool)dRow[colName];
    */ ////
    public bool getBool_byKey(int intKey ,string colName ,bool def)
    {
      try {
        DataRow dRow = _dSet.Tables[0].Rows.Find( intKey );
        if( dRow == null ){ return def; }
        return (bool)dRow[colName];
      } catch{}
      return def;
    }

    ////
    //!!! collectValues
    /*/ de: unique could be true, unique all strings in a table
    */ ////
    public StringUtil collectValues( int tbIdx, string cName, bool unique,
     bool regZLS )
    {
      string str;
      int rMax, rIdx;
      // Adds each cell's row index with its string. Non-string and DBNull cells are skipped, and
      // an empty string is added only when regZLS is true.
      StringUtil src = new StringUtil( null, 0 );
      rMax = get_rowCount( _dSet, tbIdx );
      if( rMax < 0 ){ return src; }
      for( rIdx=0; rIdx<rMax; rIdx ++ ) {
        try {
          str = _dSet.Tables[tbIdx].Rows[rIdx][cName] as string;
          while ( str != null ) {
            // The while runs at most once; break is used as an early exit from the unique and
            // empty-string checks.
            if( (unique && src.Contains( str ))
             || (str.Length < 1 && ! regZLS) ){ break; }
            src.putNS( rIdx, str );
            break;
          }
        } catch{}
      }
      return src;
    }


    ////
    //!!! collectIntIfEquals
    /*/ de: columnName "bool" equals "val", collect columnName "int"
    // @param tbIdx table index of DataSet[]
    // @param cName column name of bool value
    // @param val bool value, "equals"
    // @return IntRosary of collected columnName "int" values
    */ ////
    public IntRosary collectIntIfEquals( int tbIdx, string intColumnName,
     string cName, bool val )
    {
      int rIdx;
      IntRosary table = new IntRosary( 16, -9999 );
      int rMax = get_rowCount( _dSet, tbIdx );
      // Returns null both for a table that cannot be read and for no matches, never an empty
      // IntRosary. Rows with non-bool or non-int cells are skipped.
      if( rMax < 0 ){ return null; }
      for( rIdx=0; rIdx<rMax; rIdx ++ ) {
        try {
          bool bval = (bool)_dSet.Tables[tbIdx].Rows[rIdx][cName];
          if( bval == val ) {
            int ival = (int)_dSet.Tables[tbIdx].Rows[rIdx][intColumnName];
            table.append( ival );
          }
        } catch{}
      }
      if( table.Length < 1 ){ return null; }
      return table;
    }


    ////
    //!!! countRowsIfEquals
    /*/ de:(int)ret++ if _dSet.Tables[tbIdx].Rows[i][cName] is "str"
      ja:Return the number of targeted rows
    // @param tbIdx
    // @param cName
    // @param str
    // @return int
    */ ////
    public int countRowsIfEquals( int tbIdx, string cName, string str )
    {
      string dStr;
      int i;
      int ret = 0;

      int rMax = get_rowCount( _dSet, tbIdx );  // ja: Row 数取得
      // -1 means the table could not be read. 0 is a real count. DBNull cells compare as empty
      // strings.
      if( rMax < 0 ){ return -1; } // CONSOLE: JA/tt:IDX_ERR
      for( i=0; i<rMax; i ++ )
      {
        try {
          dStr = _dSet.Tables[tbIdx].Rows[i][cName].ToString();
          if( dStr.Equals( str ) ){ ret ++ ; }
        } catch{}
      }
      return ret;
    }


    ////
    //!!! getRowIndexIfEquals_ssC
    /*/ de: s,notEqualsMode
    */ ////
    public int getRowIndexIfEquals_ssC( bool notEqualsMode, int tbIdx
          ,string cName ,Hashtable strs )
    {
      try{
        // Returns -2 only for exceptions outside the row loop. Errors on a single row are logged
        // and that row is skipped.
        if( strs == null || strs.Count < 1 ){ return -1; }
        string dStr;
        int rIdx;

        int rMax = get_rowCount( _dSet, tbIdx );  // ja: Row 数取得
        if( rMax < 0 ){ return -1; } // CONSOLE: JA/tt:IDX_ERR
        for( rIdx=0; rIdx<rMax; rIdx ++ )
        {
          try {
            // Only string cells are tested. Non-string and DBNull cells are never returned, even
            // in notEqualsMode.
            dStr = _dSet.Tables[tbIdx].Rows[rIdx][cName] as string;
            if( dStr != null ){
              if( notEqualsMode ){
                   if( ! strs.Contains( dStr ) ){ return rIdx; }
              } else
                   if(   strs.Contains( dStr ) ){ return rIdx; }
            }
          } catch( Exception ex ) {
            eLog( "[getRowIndexIfEquals_ssC]", ex );
          }
        }
        return -1;
      } catch{ return -2; }
    }

    ////
    //!!! bool igCase
    /*/ de:(int)return of [tbIdx][rowIdx][cName].Equals( key );
    */ ////
    public int getRowIndexIfEquals( int tbIdx, string cName, string str
      ,bool igCase )
    {
      string dStr;
      int rIdx;

      int rMax = get_rowCount( _dSet, tbIdx );  // ja: Row 数取得
      // The row count is read before the null check. A null str returns -1 without scanning.
      if( str == null ){ return -1; }
      if( igCase ){
        // Both sides are lowered with the invariant culture and then compared ordinally, so the
        // ignore-case match does not depend on the current culture.
        str = str.ToLower( CultureInfo.InvariantCulture );
      }
      if( rMax < 0 ){ return -1; }  // ja: tt:IDX_ERR
      for( rIdx=0; rIdx<rMax; rIdx ++ )
      {
        try {
          // A DBNull cell gives an empty string here, so an empty search string matches null
          // cells.
          dStr = _dSet.Tables[tbIdx].Rows[rIdx][cName].ToString();
          if( dStr != null ){
            if( igCase ){
              dStr = dStr.ToLower( CultureInfo.InvariantCulture );
            }
            if( dStr.Equals( str, StringComparison.Ordinal ) ){
             return rIdx;
            }
          }
        } catch( Exception ex ) {
          eLog( "[getRowIndexIfEquals]", ex );
        }
      }
      return -1;
    }


    ////
    //!!! getRowIndexIfEquals(,TripleObj key)
    /*/ de:(int)return of [tbIdx][rowIdx][cName[src.Msg][0,1,2]].Equals( key );
    //   and possibility "(TripleObj)else"
    //   type 1: string (flag 1: ignore case), type 0: int
    */ ////
    public int getRowIndexIfEquals( int tbIdx ,TripleObj key )
    {
      string dStr;
      int rIdx;
      int rMax;
      object[] tri = null;

      rMax = get_rowCount( _dSet, tbIdx );  // ja: Row 数取得
      if( key == null || key.Length < 1 ){ return -1; }
      if( rMax < 0 ){ return -1; }

      for( rIdx=0; rIdx<rMax; rIdx ++ )
      {
        try {
          int aCnt = 0;
          TripleObj next = key;
          int prev = -1;
          TripleObj self = null;
          while( next != null )
          {
            // fetchNext walks the TripleObj chain. tri holds the column name, a type code and the
            // value to compare, and bit 1 of the returned flag asks for a case-insensitive match.
            int igc = next.fetchNext( ref prev ,ref tri ,ref self );
            if( tri == null ){ break; }
            string cName = tri[0] as string;
            int type  = (int)tri[1];
            if(  type == 1 )
            {
              dStr = _dSet.Tables[tbIdx].Rows[rIdx][cName].ToString();
              if( dStr == null ){ break; }
              string ky = tri[2] as string;
              if( (igc&1) == 1 )
              {
                   // Only the cell value is lowered, with the current culture. The key value must
                   // already be lower case for an ignore-case match to succeed.
                   dStr = dStr.ToLower();
              }
              if( !dStr.Equals( ky ) ){ break; }
              aCnt ++;
            }
            else if( type == 0 )
            {
              // The unboxing cast requires the cell to be an exact Int32. A DBNull or another
              // numeric type throws, and the row is logged and skipped.
              int dInt = (int)_dSet.Tables[tbIdx].Rows[rIdx][cName];
              int kInt = (int)tri[2];
              if( dInt != kInt ){ break; }
              aCnt ++;
            }
            else { break; }
          }
          // A row matches only when every entry in the chain matched. Any break leaves aCnt short,
          // and the search moves on to the next row.
          if( aCnt == key.Length ) { return rIdx; }
        } catch (Exception ex){
          eLog( "[getRowIndexIfEquals]", ex );
        }
      }
      return -1;
    }

    ////
    //!!! getRowIndexIfEqualsInt
    /*/ de:(int)return of [tbIdx][rowIdx][cName].Equals( key );
    */ ////
    public int getRowIndexIfEqualsInt( int tbIdx, string cName, int val )
    {
      int rIdx;
      int iStr;

      int rMax = get_rowCount( _dSet, tbIdx );  // ja: Row 数取得
      if( rMax < 0 ){ return -1; } // tt:IDX_ERR
      for( rIdx=0; rIdx<rMax; rIdx ++ )
      {
        try {
          iStr = (int)_dSet.Tables[tbIdx].Rows[rIdx][cName];
          if( iStr == val ){ return rIdx; }
        } catch(Exception ex ){
          eLog( "[getRowIndexIfEquals]", ex );
        }
      }
      return -1;
    }


    ////
    //!!! getRowIndexIfEqualsUint
    /*/ de:(int)return of [tbIdx][rowIdx][cName].Equals( key );
    */ ////
    public int getRowIndexIfEqualsUint( int tbIdx, string cName, uint val )
    {
      int rIdx;
      uint iStr;

      int rMax = get_rowCount( _dSet, tbIdx );  // ja: Row 数取得
      if( rMax < 0 ){ return -1; } // tt:IDX_ERR
      for( rIdx=0; rIdx<rMax; rIdx ++ )
      {
        try {
          iStr = (uint)_dSet.Tables[tbIdx].Rows[rIdx][cName];
          if( iStr == val ){ return rIdx; }
        } catch(Exception ex ){
          eLog( "[getRowIndexIfEquals]", ex );
        }
      }
      return -1;
    }

    ////
    //!!! copyTo
    /*/ en:copy Row from [fromTbIndex]->[destTbIndex] and Insert
    // @return rtn index position inserted Row in dest.
    */ ////
    public int copyTo( int fromTbIndex, int fromRowIndex
       ,ref DataSet dSet ,int destTbIndex ,bool prependYes )
    {
      try {
        DataRow src = _dSet.Tables[fromTbIndex].Rows[fromRowIndex];
        DataRow row = dSet.Tables[destTbIndex].NewRow();
        // The values are copied through ItemArray. The destination must have a compatible column
        // layout, or the assignment throws and -1 is returned.
        row.ItemArray = src.ItemArray;
        if( prependYes ) {
          dSet.Tables[destTbIndex].Rows.InsertAt( row, 0 );
          return 0;
        }
        // When appending, the returned index is the row count before the insert, which is the new
        // row's position.
        int last = dSet.Tables[destTbIndex].Rows.Count;
        dSet.Tables[destTbIndex].Rows.InsertAt( row, last );
        return last;
      } catch{}
      return -1;
    }

    ////
    //!!! addRow
    /*/ de:addRow_atLast, or prependYes==true prepend this row.
      ja:新規に作った情報のをレコードセットに追加
    // @return newly cast rowIndex location.
    */ ////
    public int addRow( DataRow row ,int tblIndex ,bool prependYes )
    {
      try {
        if( row == null ){ return -1; }
        if( prependYes ) {
          // The row must come from NewRow of this same table and must not belong to any table yet.
          // Otherwise InsertAt throws and -1 is returned.
          _dSet.Tables[tblIndex].Rows.InsertAt( row, 0 );
          return 0;
        }
        int last = _dSet.Tables[tblIndex].Rows.Count;
        _dSet.Tables[tblIndex].Rows.InsertAt( row, last );
        return last;
      } catch( Exception ex ) { eLog( "[addRow] Error! ", ex ); }
      return -1;
    }

    ////
    //!!! importRow
    /*/ de:[importRow] and addNewRow (Column::PRIMARY_KEY counted new int)
    */ ////
    public int importRow( DataRow row ,int tblIndex ,bool prependYes )
    {
      string cName = "" ;
      if( row == null ){ return -1; }
      try {
        // Only the first primary-key column is used. A table without a primary key throws here,
        // and Find also throws, so the method returns -1.
        cName = _dSet.Tables[tblIndex].PrimaryKey.GetValue(0).ToString();
        // The candidate key starts at the row count of Tables[0], not of Tables[tblIndex], then
        // moves up until Find reports no match. With keys 0,1,2,5 and four rows, 4 is free and is
        // used.
        int keyIntNew = get_rowCount( _dSet, 0 );
        // Rows.Find(int) requires a single-column primary key whose type accepts an int value.
        while( _dSet.Tables[tblIndex].Rows.Find( keyIntNew ) != null ){
          keyIntNew ++;
        }
        wLog( "[importRow] pKey[0]=\"" +cName +"\" newKey=" +keyIntNew );
        DataRow newRow = _dSet.Tables[tblIndex].NewRow();
        int max = _dSet.Tables[tblIndex].Columns.Count;
        for( int cIdx=0; cIdx<max; cIdx++ ) {
          string cN = _dSet.Tables[tblIndex].Columns[cIdx].ColumnName;
          if( cN.Equals( cName ) ) {
            // The primary-key column always gets the generated key and never the source value.
            // This keeps the imported row from clashing with an existing key.
            try { newRow[cN] = keyIntNew ;continue; }
            catch{ continue; }
          }
          // Columns missing from the source row are logged and left at their defaults. One missing
          // column does not stop the import.
          try { newRow[cN] = row[cN];} 
          catch( Exception ex ){ eLog( "[importRow] exception at \""
            +cN +"\"" ,ex ); }
        }
        if( prependYes ) {
          _dSet.Tables[tblIndex].Rows.InsertAt( newRow ,0 );
          return 0;
        }
        int last = _dSet.Tables[tblIndex].Rows.Count;
        _dSet.Tables[tblIndex].Rows.InsertAt( newRow ,last );
        return last;
      } catch( Exception ex ) { eLog( "[importRow] Error! ", ex ); }
      return -1;
    }


    ////
    //!!! writeXmlFile
    /*/ de: write timbre & DataRow [getAsXmlString]
    */ ////
    public bool writeXmlFile( int tblIndex, string fname, string encType )
    {
      int ix; string wLine;
      KjLog oLog = null;
      try {
        DataTable table = _dSet.Tables[tblIndex];
        // encType is passed by ref and can be changed to the resolved encoding name before the
        // writer opens.
        TextEnc.getEncoding( ref encType ); // CALL
        oLog = new KjLog( fname, true ); // true == overWriteEnable
        oLog.writeText_open( encType, true, "\r\n", false );
        oLog.writeText_XmlHeader();
        // _dSet is used here before the null test below, so a null DataSet fails at this point and
        // the exception path is taken.
        oLog.writeXml_sTag( _dSet.DataSetName, null );
        if( _dSet != null ) {
          int iLen = get_rowCount( _dSet, tblIndex );
          for( ix=0; ix<iLen; ix++ ){
            // getAsXmlString writes the cell text with characters such as < or & escaped.
            wLine = getAsXmlString( table, ix );
            oLog.writeText_one( wLine );
          }
        }
        oLog.writeXml_eTag( _dSet.DataSetName );
        oLog.Close();
      } catch( Exception ex ) { // writeXML fail write log
        // The partly written file is closed and then overwritten. With a DataSet assigned, the failed
        // export leaves an XML file that holds only the exception text as a comment and an empty root element.
        if( oLog != null ){ oLog.Close(); } // !!
        // On exception while exception
        KjString xp = new KjString( ex.ToString() );
        StringUtil spl = null;
        xp.splitBy_CRLFcode( ref spl );
        // The exception text is joined with tabs so it fits on one line of the XML comment.
        wLine = spl.get_connectedValue( "\t" ); // edit line seperator.
        if( _dSet == null ){ return false; }
        TextEnc.getEncoding( ref encType ); // CALL
        oLog = new KjLog( fname, true ); // true == overWriteEnable
        oLog.writeText_open( encType, true, "\r\n", false );
        // The comment is written after the XML declaration, which stays on the first line of the
        // file.
        oLog.writeText_XmlHeader();
        oLog.writeText_one( "<!-- XML writing exception: " +wLine +" -->" );
        oLog.writeXml_sTag( _dSet.DataSetName, null );
        oLog.writeXml_eTag( _dSet.DataSetName );
        oLog.Close();
        return false;  // return failed.
      }
      return true;
    }


    ////
    //!!! reverseOrder
    /*/ de:return receipt new index for "tbIdx" in DataSet dSet.
    // @param dSet instance of DataSet
    // @param tbIdx index
    // @return swapped "\n" Console to write exception
    */ ////
    public static int reverseOrder(
          ref DataSet dSet ,int tbIdx ,out string errMess )
    {
      // Always returns the table's new index, because the rebuilt table is re-added at the end of
      // the collection. Tables after tbIdx therefore shift down by one. With fewer than two rows
      // (or -1 for an unreadable table) the original index comes back untouched. Returns -1 with
      // errMess set on an exception.
      errMess = "";
      try{
        int rIdx,toIdx;
        int max = get_rowCount( dSet, tbIdx );
        if( max < 2 ) { return tbIdx; }
        // Clone copies the schema and constraints but no rows, so the reversed rows go into an
        // empty table with the same columns and primary key.
        DataTable wTable = dSet.Tables[tbIdx].Clone();
        wTable.Rows.Clear();
        toIdx = max -1;
        for( rIdx=0; rIdx<max; rIdx++ )
        {
          // toIdx walks from the last row down to 0. With max=4 the rows are imported in the order
          // 3,2,1,0.
          DataRow wRow = dSet.Tables[tbIdx].Rows[ toIdx ];
          toIdx --;
          wTable.ImportRow( wRow );
        }
        // The original table is removed before the copy is added. A table with the same name
        // cannot be added to the same DataSet while the original is still present.
        dSet.Tables.RemoveAt( tbIdx );
        dSet.Tables.Add( wTable );
        return dSet.Tables.IndexOf( wTable );
      }catch(Exception ex) {
        errMess = ex.ToString();
      }
      return -1;
    }


    ////
    //!!! refleshTable
    /*/ de: rebuilds Tables[tbIdx] with imported rows.
    // @param tbIdx index
    // @param errMess Exception<BR/>
    //                "\n" Console to write exception
    */ ////
    public static
    int refleshTable( ref DataSet dSet ,int tbIdx ,out string errMess )
    {
      // Same rebuild as reverseOrder but keeps the row order. ImportRow keeps each row's RowState
      // and original values, and the result moves the table to the end of the collection.
      errMess = "";
      try {
        int rIdx;
        int max = get_rowCount( dSet, tbIdx );
        if( max < 2 ) { return tbIdx; }
        DataTable wTable = dSet.Tables[tbIdx].Clone();
        wTable.Rows.Clear();
        for( rIdx=0; rIdx<max; rIdx++ )
        {
          DataRow wRow = dSet.Tables[tbIdx].Rows[ rIdx ];
          wTable.ImportRow( wRow );
        }
        dSet.Tables.RemoveAt( tbIdx );
        dSet.Tables.Add( wTable );
        return dSet.Tables.IndexOf( wTable );
      }catch(Exception ex) {
        errMess = ex.ToString();
      }
      return -1;
    }


    ////
    //!!! sort
    /*/ de: dSet.Tables.[tbIdx].DataView sorted by column.Name [cName].
    // @param tbIdx Tables index in DataSet dSet.
    // @param cIdx Columns index in Table, cName==dSet.Tables.[tbIdx].Columns[cIdx]
    // @see klib.KjSort
    // @conform "Bad colIdx, c.Count["+line+"]"
    */ ////
    public int sort( int tbIdx ,int colIdx ,bool descYes )
    {
      string INTNAME = "[sort][cIdx=" +colIdx +"]";
      
      try {
        // Return codes: -4 no DataSet, -2 no columns, -1 exception. Otherwise the new table index
        // from the name-based sort.
        if( _dSet == null ) { return -4; }
        DataColumnCollection tColAryC = _dSet.Tables[tbIdx].Columns ;
        if( tColAryC == null || tColAryC.Count < 1 ) {
          eLog( INTNAME +" Tables[" +tbIdx +"].Columns is null -or- 0",null );
          return -2;  // data-not-formed.
        }
        // The indexer throws for an out-of-range colIdx instead of returning null. That case lands
        // in the catch and returns -1, not -3.
        if( tColAryC[colIdx] == null ) {
          eLog( INTNAME +" Bad colIdx, c.Count=" +tColAryC.Count ,null );
          return -3; // bad parameter.
        }
        string cName = tColAryC[colIdx].ColumnName;
        return sort( tbIdx ,cName ,descYes );
      } catch(Exception ex){ eLog( INTNAME,ex ); }
      return -1;
    }
    
    
    ////
    //!!! sort ( private name )
    /*/ de: dSet.Tables.[tbIdx].DataView sorted by column.Name [cName].
    // @param tbIdx Tables index in DataSet dSet.
    // @param cName Column.Name in Table, cName==dSet.Tables.[tbIdx].Columns[cIdx]
    // @see klib.KjSort
    */ ////
    public int sort( int tbIdx ,string cName ,bool descYes )
    {
      string INTNAME = "[sort][" +cName +"]"; 

      int rIdx;
      DataRow wRow = null;
      try {
        wLog( INTNAME +" Enter descYes=" +descYes );
        // The sorted copy replaces Tables[tbIdx] and ends up last in the collection. The returned
        // index is where it now lives, and callers holding tbIdx must switch to it.
        DataTable wTable = _dSet.Tables[tbIdx].Clone();
        wTable.Rows.Clear();
        DataView dView = new DataView( _dSet.Tables[tbIdx] );
        if( descYes ) {
          // cName goes into the Sort expression unquoted, so a column name with spaces or special
          // characters makes DataView throw, and the method returns -1.
          dView.Sort = cName +" DESC"; // Specify DESC for search and sort by descending order.
        } else {
          dView.Sort = cName +" ASC"; // Specify ASC for search and sort by ascending order.
        }
        wLog( INTNAME +" Sorted by dView.Sort=\"" +dView.Sort +"\"" );
        // rMax counts only the rows the DataView lists under its default filter. Deleted rows are
        // left out of the view and are not copied.
        int rMax = dView.Count;
        for( rIdx=0; rIdx<rMax; rIdx ++ ) {
          wRow = dView[rIdx].Row;
          wTable.ImportRow( wRow );
        }
        // An exception during import leaves the original table in place. Removal happens only
        // after every row has been copied.
        _dSet.Tables.RemoveAt( tbIdx );
        _dSet.Tables.Add( wTable );
        return _dSet.Tables.IndexOf( wTable );
      } catch(Exception ex){ eLog( INTNAME,ex ); }
      return -1;
    } // END.sort


    ////
    //!!! get_columnValues
    /*/ de: <dtTr[0][attr=""]> name value[row value, tbIdx.dtTr[rowIdx]]<!/> 
    */ ////
    public Hashtable get_columnValues(
          int tbIdx ,int rowIdx ,string cNames ,string trimCharStr )
    {
      string INTNAME = "[get_columnValues]";
      DataRow dRow = null;
      int cIdx;
      Hashtable table = new Hashtable( 32, 1 );
      try{ dRow = _dSet.Tables[tbIdx].Rows[rowIdx]; }
      catch( Exception ex){ eLog( INTNAME, ex );return table; }
      if( dRow == null ){ return table; }
      // Column names are separated by '<'; for example "id<name" asks for two columns. A name that
      // is missing or repeated is logged and skipped.
      string[] names = cNames.Split( '<' );
      if( names == null || names.Length < 1 ){ return table; }

      char[] trmChars = null;
      if( trimCharStr != null ) { trmChars = trimCharStr.ToCharArray(); }
      for( cIdx=0; cIdx<names.Length; cIdx++ ){
        try {
          // Trimming applies only to string cells. Other types are stored as null when trim
          // characters are given.
          if( trmChars != null ){
            string val = dRow[names[cIdx]] as string;
            if( val != null ){ val = val.Trim( trmChars ); }
            table.Add(
             names[cIdx], val );
          } else {
            table.Add(
             names[cIdx], dRow[names[cIdx]] );
          }
        }catch(Exception ex){
          eLog( INTNAME +" ? names[" +cIdx +"]=\""+ names[cIdx] +"\"" ,ex );
        }
      }
      return table;
    }


    ////
    //!!! getMinMax
    /*/ de: get MIN MAX int in the column
    // @param *min @return minimum num of [cName]
    // @param *max @return maximum num of [cName]
    // @return row-count, or DataSet not ready -1
    */ ////
    public int getMinMax( int tbIdx ,string cName ,out int min ,out int max )
    {
      int rIdx;
      min = -1;
      max = -1;
      bool found = false;
      int rMax = get_rowCount( _dSet, tbIdx );  // ja: Row 数取得
      if( rMax < 0 ){ return -1; } // DataSet needs init.
      for( rIdx=0; rIdx<rMax; rIdx ++ )
      {
        try {
          // Cells that are not Int32 are skipped. The first readable cell sets min and max, and
          // later rows are compared against it. If no cell is readable, min and max stay -1.
          int num = (int)_dSet.Tables[tbIdx].Rows[rIdx][cName];
          if( ! found ) { min = num; max = num; found = true; }
          else {
            if( num < min ){ min = num ; }
            if( num > max ){ max = num; }
          }
        } catch {}
      }
      // The return value is the row count, not the number of rows that were read. A value of 1 or
      // more does not mean min and max hold real values.
      return rMax;
    }

    ////
    //!!! get next num
    /*/ de: next max num in column < -1 < no data >
    // @param cName column name, to get max
    // @param startNum if no data in column, could be 0, 1,...
    */ ////
    public int getNext( string cName, int startNum )
    {
      int min,max;
      // Always reads Tables[0]. With an empty table startNum comes back; with max=7 and startNum=1
      // the result is 8.
      if( getMinMax( 0, cName, out min ,out max ) < 1 ) {
        return startNum; // no data in column.
      }
      // When every value is below startNum, startNum is returned, so the numbers begin at the
      // caller's base.
      if( max >= startNum ) { return max+1; } // !! Tables[0].Rows[]
      return startNum;
    }

    ////
    //!!! addNewRow_atLast
    // Column::keyName sets "intv",, newRow atLast Rows of Tables[0]
    // @return added row, or null
    public DataRow addNewRow_atLast( string keyName ,int intv )
    {
      DataRow row = null;
      try {
        row = _dSet.Tables[0].NewRow();
        // Only the key column is set. If other columns do not allow null and have no default,
        // Rows.Add throws and null is returned.
        row[keyName] = intv ;
        _dSet.Tables[0].Rows.Add( row );
      } catch( Exception ex ) {
        eLog( "[addNewRow_atLast] Error.", ex ); row = null; }
      return row;
    }

  } // End class KjDataSt
}
