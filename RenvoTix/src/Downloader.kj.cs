/*
 * Implements macro commands that show, save and load tables of DataSets kept in the shared
 * _objTable, show a configurable message box, start a custom search, and start an image fetch
 * whose results are written to an HTML page. Each comm_ method takes the calling KjMacro and its
 * command text, parses the key/value part after ':', and writes an "OK:" or "NG:" text into the
 * variable named by "O:result" when one is given. Code 3 means read_IdTable found no entry for the
 * execution id, logged as canceled. Code 2 means the command could not be parsed or an exception
 * escaped, and 0 covers every other outcome, NG results included. The message box and image
 * commands return before the user or the worker finishes, and their later results arrive through
 * event handlers, the box's answer through inpWaitSetResult under a wait id.
 */
using System;
using System.Windows.Forms; // CancelEventArgs, CancelEventHandler;

using System.Collections;
using System.Collections.Specialized; // StringDictionary;
using System.Drawing; // Size;
using System.Data;

using System.Text.RegularExpressions; // Regex;
using System.Security.Cryptography; // MD5, HashAlgorithm;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;  // DuplicateAddressDetectionState;
using System.Net.Mail;
using System.Net.Sockets;


using KjCrypt;
using TorveNix;

using KjFormClassNs;

using PellaLin;


namespace RenvoTix
{
	partial class Downloader
	{

		/// <summary>
		/// Opens a view window on one table of a DataSet from _objTable, using column settings from
		/// get_columnsData and an optional column style file; the data set name defaults to
		/// "DataSet", the table name to "Table", and the caption to the table name.
		/// </summary>
		int comm_dataSet_show(KjMacro mother, KjString comm )
		{
			string cTag = "[comm_dataSet_show]";
			string cPara;
			try
			{
				// A null id-table entry for this execution stops the command with code 3 before
				// any parsing.
				if ( (this.read_IdTable( mother.ExecId )) == null )
				{
					eLog( cTag + " Canceled. ExecId=" + mother.ExecId );
					return 3;
				}
				// $kj-dataSetShow:{"dataSetName":"DataSet","tableName":"Table","tableCaption":"リスト","columns":"ColList","columns.style":"$(KJ::vSnapDir)ColList.xml","O:result":"Result"}

				TripleStr zcomm = null;
				// A command without usable text after ':' leaves zcomm null and ends with code 2.
				if ( comm != null && comm.useLatter( ':' ))
				{
					zcomm = comm.get_elementValue_bsEsc( true );
				}

				if ( zcomm == null )
				{
					this.eLog( cTag + " ? " + comm.String );
					return 2;
				}

				object zhkWk = null;
				// When "O:result" is absent, zhkWk stays null and zvtype keeps this initial value;
				// both are still passed to every setValue_fromString call below.
				KjMacro.varType zvtype = (KjMacro.varType)int.MinValue;
				if ( ( cPara = zcomm.get2ndString_igC( "O:result" ) ) != null )
				{
					zhkWk = mother.get_varHashkey( cPara, out zvtype );
				}

				StringUtil zols_urlEncode_byte = null;
				Hashtable htCols = get_columnsData(mother, zcomm, out zols_urlEncode_byte);
				// A missing column table stops the command but still returns 0, reporting the NG
				// text through the result variable.
				if (htCols == null)
				{
					cPara = "NG: ? columns.data= , " + comm.String;
					mother.uLogError(cTag + cPara);
					mother.setValue_fromString(cPara, zhkWk, zvtype);
					return 0;
				}


				string csColsStyle = null;
				cPara = zcomm.get2ndString_igC( "columns.style" );
				mother.getStringValue( cPara, ref csColsStyle );
				// The style file is optional: a path that does not exist is dropped and the view
				// is built without it.
				if ( ! KjFile.Exists( csColsStyle, true ))
				{
					csColsStyle = null;
				}

				string csDataSetName = null;
				cPara = zcomm.get2ndString_igC( "dataSetName" );
				mother.getStringValue( cPara, ref csDataSetName );
				if ( KjString.isNOZLS( csDataSetName ))
				{
					csDataSetName = "DataSet";
				}

				string csTableName = null;
				cPara = zcomm.get2ndString_igC( "tableName" );
				mother.getStringValue( cPara, ref csTableName );
				if ( KjString.isNOZLS( csTableName ))
				{
					csTableName = "Table";
				}

				string csTableCaption = null;
				cPara = zcomm.get2ndString_igC( "tableCaption" );
				mother.getStringValue( cPara, ref csTableCaption );
				if ( KjString.isNOZLS( csTableCaption ))
				{
					csTableCaption = csTableName;
				}


				// _objTable is keyed by data set name; a missing entry and a value that is not a
				// DataSet both give null here.
				DataSet zdata = this._objTable[ csDataSetName ] as DataSet;
				if ( zdata == null )
				{
					cPara = "NG: ? dataSet \"" + csDataSetName + "\" NotFound, " + comm.String ;
					mother.uLogError( cTag + cPara );
					mother.setValue_fromString( cPara, zhkWk, zvtype );
					return 0;
				}

				Form17_dataSetView zs = new Form17_dataSetView(this._f1, this._form, 350, 150, htCols, zols_urlEncode_byte, csColsStyle );
				zs.bind_fromTh( zdata, csTableName, csTableCaption, 1 );


				mother.setValue_fromString( "OK:", zhkWk, zvtype );
				return 0;
			}
			catch ( Exception ex )
			{
				eLog( cTag + ex.ToString( ) );
			}
			return 2;
		}

		/// <summary>
		/// Writes every row of one table to a UTF-8 text file in the format comm_dataSet_tableLoad
		/// reads back: a "//tableName=... Row=n" header, one "type column value" line per column,
		/// then a blank line. For example, row 0 with an Int32 column id holding 5 yields the
		/// header "//tableName=Table Row=0", then the Int32 type string, "id" and "5" on one line,
		/// then a blank line.
		/// </summary>
		int comm_dataSet_tableSave(KjMacro mother, KjString comm )
		{
			string cTag = "[comm_dataSet_tableSave]";
			string cPara;
			try
			{
				if ( (this.read_IdTable( mother.ExecId )) == null )
				{
					eLog( cTag + " Canceled. ExecId=" + mother.ExecId );
					return 3;
				}

				/*
				$kj-dataSetTableSave:{"dataSetName":"DataSet","tableName":"Table","dest":"$(KJ::wUtilDir)Form16_helperProxy.11../dataSetTable3.log","O:result":"Result","O:dest":"Saved"}
				 */

				TripleStr zcomm = null;
				if ( comm != null && comm.useLatter( ':' ))
				{
					zcomm = comm.get_elementValue_bsEsc( true );
				}
				if ( zcomm == null )
				{
					this.eLog( cTag + " ? " + comm.String );
					return 2;
				}

				object zhkWk = null;
				KjMacro.varType zvtype = (KjMacro.varType)int.MinValue;
				if ( ( cPara = zcomm.get2ndString_igC( "O:result" ) ) != null )
				{
					zhkWk = mother.get_varHashkey( cPara, out zvtype );
				}

				string csDataSetName;
				string csTableName;
				DataSet  zdata = null;

				csDataSetName = null;
				cPara = zcomm.get2ndString_igC( "dataSetName" );
				mother.getStringValue( cPara, ref csDataSetName );
				if ( KjString.isNOZLS( csDataSetName ))
				{
					csDataSetName = "DataSet";
				}
				csTableName = null;
				cPara = zcomm.get2ndString_igC( "tableName" );
				mother.getStringValue( cPara, ref csTableName );
				if ( KjString.isNOZLS( csTableName ))
				{
					csTableName = "Table";
				}

				// The output path comes from the command's file settings, and the same full path
				// is later reported through "O:dest".
				string csDest = mother.get_filenameFullpath( zcomm, false );

				zdata = this._objTable[ csDataSetName ] as DataSet;
				if ( zdata == null )
				{
					cPara = "NG: ? dataSet \"" + csDataSetName + "\" NotFound, " + comm.String ;
					mother.uLogError( cTag + cPara );
					mother.setValue_fromString( cPara, zhkWk, zvtype );
					return 0;
				}

				KjDataSet zkzdata = new KjDataSet(zdata);
				int nRows = zkzdata.get_rowCount( csTableName );
				string[] aszWk = zkzdata.collect_columnNames( csTableName );

				KjLog zylog = new KjLog(csDest, true);
				zylog.writeText_openAfresh( "UTF-8", true );

				for ( int ix = 0; ix < nRows; ix++ )
				{
					zylog.writeText_one( "//tableName=" + csTableName + " Row=" + ix );
					for ( int kx = 0; kx < aszWk.Length; kx++ )
					{
						string szType = null;
						string szValWk;
						int nValWk;
						uint unValWk;
						long nLValWk;

						// The returned type string decides which out value is written; a column
						// with an empty type is skipped, and a type other than the four handled
						// below writes no line.
						szType = zkzdata.get_contents( csTableName, ix, aszWk[ kx ], out szValWk, out nValWk, out unValWk, out nLValWk );

						if ( KjString.isNOZLS( szType ))
						{
							continue;
						}

						if ( szType.Equals( (KjDataSet.TypeStr_String) ))
						{
							// Each CRLF inside a string becomes the literal text \r\n followed by
							// a real line break, so a multi-line value spans several file lines.
							// For example, "ab" CRLF "cd" is written as the String type, the
							// column name and "ab\r\n" on one line, then "cd" on the next.
							szValWk = szValWk.Replace("\r\n", "\\r\\n\r\n");
							zylog.writeText_one( szType + " " + aszWk[kx] + " " + szValWk );
						}
						else if ( szType.Equals( (KjDataSet.TypeStr_Int32) ))
						{
							zylog.writeText_one( szType + " " + aszWk[kx] + " " + nValWk.ToString() );
						}
						else if ( szType.Equals( (KjDataSet.TypeStr_UInt32) ))
						{
							zylog.writeText_one( szType + " " + aszWk[kx] + " " + unValWk.ToString() );
						}
						else if ( szType.Equals( (KjDataSet.TypeStr_Int64) ))
						{
							zylog.writeText_one( szType + " " + aszWk[kx] + " " + nLValWk.ToString() );
						}
					}
					// The blank line ends the row; the loader adds the row to the table when it
					// meets this line.
					zylog.writeText_one( "" );
				}
				zylog.Close();

				object zBufHK = null;
				KjMacro.varType zBufVt  = (KjMacro.varType)int.MinValue;
				// "O:dest" is optional; the saved full path is stored only when it names a
				// variable.
				cPara = zcomm.get2ndString_igC( "O:dest" );
				zBufHK = mother.get_varHashkey(cPara, out zBufVt);
				if (zBufHK != null )
				{
					mother.setValue_fromString( csDest, zBufHK, zBufVt );
				}

				mother.setValue_fromString( "OK:", zhkWk, zvtype );

				return 0;
			}
			catch ( Exception ex )
			{
				eLog( cTag + ex.ToString( ) );
			}
			return 2;
		}

		/// <summary>
		/// Reads a file in the format written by comm_dataSet_tableSave and appends its rows to a
		/// table of a DataSet already in _objTable; rows the table already holds are kept.
		/// </summary>
		int comm_dataSet_tableLoad(KjMacro mother, KjString comm )
		{
			string cTag = "[comm_dataSet_tableLoad]";
			string cPara;
			try
			{
				if ( (this.read_IdTable( mother.ExecId )) == null )
				{
					eLog( cTag + " Canceled. ExecId=" + mother.ExecId );
					return 3;
				}

				TripleStr zcomm = null;
				if ( comm != null && comm.useLatter( ':' ))
				{
					zcomm = comm.get_elementValue_bsEsc( true );
				}
				if ( zcomm == null )
				{
					this.eLog( cTag + " ? " + comm.String );
					return 2;
				}

				object zhkWk = null;
				KjMacro.varType zvtype = (KjMacro.varType)int.MinValue;
				if ( ( cPara = zcomm.get2ndString_igC( "O:result" ) ) != null )
				{
					zhkWk = mother.get_varHashkey( cPara, out zvtype );
				}

				// Unlike the save command, the path here is resolved with true, and a null result
				// is reported as NoFile with code 0.
				string csFile = mother.get_filenameFullpath( zcomm, true );
				if ( csFile == null )
				{
					cPara = "NG: NoFile. " + comm.String;
					mother.uLogError( cTag + cPara );
					mother.setValue_fromString( cPara, zhkWk, zvtype );
					return 0;
				}

				string csDataSetName = null;
				cPara = zcomm.get2ndString_igC( "dataSetName" );
				mother.getStringValue( cPara, ref csDataSetName );
				if ( KjString.isNOZLS( csDataSetName ))
				{
					csDataSetName = "DataSet";
				}
				string csTableName = null;
				cPara = zcomm.get2ndString_igC( "tableName" );
				mother.getStringValue( cPara, ref csTableName );
				if ( KjString.isNOZLS( csTableName ))
				{
					csTableName = "Table";
				}


				DataSet zdstWk;
				zdstWk = this._objTable[ csDataSetName ] as DataSet;
				if ( zdstWk == null )
				{
					cPara = "NG: ? dataSet \"" + csDataSetName + "\" NotFound, " + comm.String ;
					mother.uLogError( cTag + cPara );
					mother.setValue_fromString( cPara, zhkWk, zvtype );
					return 0;
				}

				DataTable zdtWk = null;
				// The lookup is guarded so that any failure ends in the same NotFound report as a
				// null result.
				try
				{
					zdtWk = zdstWk.Tables[ csTableName ];
				}
				catch {}
				if ( zdtWk == null )
				{
					cPara = "NG: ? DataTable \"" + csTableName + "\" NotFound, " + comm.String ;
					mother.uLogError( cTag + cPara );
					mother.setValue_fromString( cPara, zhkWk, zvtype );
					return 0;
				}

				KjLog zdsLog = new KjLog(csFile, false);

				// The file's lines are read into zols at once; getTop takes them off one at a
				// time, and the String branch below also draws continuation lines from the same
				// source.
				StringUtil zols = zdsLog.readFile_flags( KjLog.rMode.GetEveryLines_dropCmtLine, 0 );

				// zrow holds the record being filled: it is created on the first value line of a
				// record and added to the table at the next blank line.
				DataRow zrow = null;

				while ( zols != null )
				{
					cPara = zols.getTop( true );
					if ( cPara == null )
					{
						break;
					}
					if ( cPara.Length == 0 ) // Blank-Line
					{
						try
						{
							// Consecutive blank lines do nothing, since zrow is null after the
							// first one. A failing Add, such as a constraint violation, stops the
							// load with an NG result, and rows added before it stay in the table.
							if ( zrow != null )
							{
								zdtWk.Rows.Add( zrow );
							}
						}
						catch ( Exception ex )
						{
							cPara = "NG: Rows.Add() Error, " + ex.ToString( );
							mother.uLogError( cTag + cPara );
							mother.setValue_fromString( cPara, zhkWk, zvtype );
							return 0;
						}
						zrow = null;
					}
					else if ( cPara.StartsWith( "//", StringComparison.OrdinalIgnoreCase ))
					{
						continue;
					}
					else
					{
						// Each line is split into at most three parts, type, column name and
						// value, so spaces inside the value are kept. A String line with only two
						// parts holds an empty value; other lines with fewer than three parts are
						// ignored.
						string[] asz = cPara.Split( KjString.SpChars, 3, StringSplitOptions.RemoveEmptyEntries );
						if ( asz != null && asz.Length == 2 && asz[0].Equals( KjDataSet.TypeStr_String, StringComparison.OrdinalIgnoreCase ))
						{
							asz = new string[] { asz[0], asz[1], "" };
						}
						if ( asz != null )
						{
							if ( asz.Length == 3 )
							{
								// A row is started for any three-part line, even when its type
								// matches none of the branches below.
								if ( zrow == null )
								{
									zrow = zdtWk.NewRow( );
								}

								if ( asz[0].Equals( KjDataSet.TypeStr_String, StringComparison.OrdinalIgnoreCase ))
								{
									string szWk = "";
									// Joins continuation lines. While the value ends with the
									// four-character literal \r\n, that literal is cut off, a real
									// CRLF is appended, and the next raw line becomes the next
									// piece. For example, "ab\r\n" followed by "cd" gives "ab"
									// CRLF "cd". If the file ends while a continuation is
									// expected, the text gathered so far is kept.
									do
									{
										if ( ! asz[2].EndsWith("\\r\\n", StringComparison.OrdinalIgnoreCase ))
										{
											szWk += asz[2];
											break;
										}
										szWk += asz[2].Substring(0, asz[2].Length - 4) + "\r\n";
										asz[2] = zols.getTop(true);
									} while ( asz[2] != null );
									// Assigning by column name throws for an unknown column or a
									// value that does not fit the column type; the outer catch
									// then returns 2, and rows added earlier stay in the table.
									zrow[ asz[1] ] = szWk;
									if ( this._f1.DebugNow )
									{
#pragma warning disable 0618
										log( cTag + " dtRow["+asz[1]+ "]=" + szWk + ";" );
#pragma warning restore 0618
									}
								}
								else if ( asz[0].Equals( KjDataSet.TypeStr_Int32, StringComparison.OrdinalIgnoreCase ))
								{
									int intWk = 0;
									KjString.convertToInt32_strict( asz[2], ref intWk );
									zrow[ asz[1] ] = intWk;
									if ( this._f1.DebugNow )
									{
#pragma warning disable 0618
										log( cTag + " dtRow["+asz[1]+ "]=" + intWk + ";" );
#pragma warning restore 0618
									}
								}
								else if ( asz[0].Equals( KjDataSet.TypeStr_UInt32, StringComparison.OrdinalIgnoreCase ))
								{
									uint uintWk = 0;
									// An unparsable UInt32 value stores 0, because TryParse sets
									// its out value to 0 on failure.
									uint.TryParse( asz[2], out uintWk );
									zrow[ asz[1] ] = uintWk;
								}
								else if ( asz[0].Equals( KjDataSet.TypeStr_Int64, StringComparison.OrdinalIgnoreCase ))
								{
									long longWk = 0;
									KjString.convertToInt64( asz[2], ref longWk );
									zrow[ asz[1] ] = longWk;
									if ( this._f1.DebugNow )
									{
#pragma warning disable 0618
										log( cTag + " dtRow["+asz[1]+ "]=" + longWk + ";" );
#pragma warning restore 0618
									}
								}
							}
						}
					}
				}
				// Adds the last record when the file does not end with a blank line.
				try
				{
					if ( zrow != null )
					{
						zdtWk.Rows.Add( zrow );
					}
				}
				catch ( Exception ex )
				{
					cPara = "NG: Rows.Add() Error, " + ex.ToString( );
					mother.uLogError( cTag + cPara );
					mother.setValue_fromString( cPara, zhkWk, zvtype );
					return 0;
				}


				// The data set is removed and added back under the same name, so _objTable ends up
				// holding this same object under that key.
				if ( this._objTable.Contains( csDataSetName ))
				{
					this._objTable.Remove( csDataSetName );
				}

				this._objTable.Add( csDataSetName, zdstWk );

				mother.setValue_fromString( "OK:", zhkWk, zvtype );
				return 0;
			}
			catch ( Exception ex )
			{
				eLog( cTag + ex.ToString( ) );
			}
			return 2;
		}


		/// <summary>
		/// Shows a KjMessageBox on the form's UI thread without waiting for it. The macro receives
		/// a wait id through "O:waitId", and the user's answer is posted later under that id by
		/// kjMessageBox_Ev.
		/// </summary>
		int comm_kjMessageBox(KjMacro mother, KjString comm )
		{
			string cTag = "[comm_kjMessageBox][Id=" + mother.ExecId + "]";
			string cPara;
			// The wait id joins the execution id and the current time, so repeated boxes from one
			// macro get different ids whenever the time text differs.
			string ls_waitId = mother.ExecId + "_" + KjTime.Now.ToString();
			try
			{
				mother.uLog( cTag + KjString.str_Enter );

				TripleStr zcomm = null;
				if ( comm != null && comm.useLatter( ':' ))
				{
					zcomm = comm.get_elementValue_bsEsc( true );
				}
				if ( zcomm == null )
				{
					this.eLog( cTag + " ? " + comm.String );
					return 2;
				}

				// The id-table check runs after parsing here, so a malformed command returns 2
				// even when the execution was canceled.
				if ( (this.read_IdTable( mother.ExecId )) == null )
				{
					eLog( cTag + " Canceled. ExecId=" + mother.ExecId );
					return 3;
				}

				// The wait id is published before the box exists, so the macro can wait on it as
				// soon as this command returns.
				if ( ( cPara = zcomm.get2ndString_igC( "O:waitId" ) ) != null )
				{
					KjMacro.varType zvtype = (KjMacro.varType)int.MinValue;
					object zhkWk = mother.get_varHashkey( cPara, out zvtype );
					mother.setValue_fromString( ls_waitId, zhkWk, zvtype );
				}

				#region p1-p12 = there parameters;
				string o1 = null;         // kjDlgmode
				string o2 = null;         // kjDlgCaption
				string o3 = null;     	// kjDlgText

				string o4 = null;         // capButton

				string o7 = null;	// subtitle
				string o8 = null;	// subText

				object oSubFont;  // sub.Font
				cPara = zcomm.get2ndString_igC( "mode" );
				if ( ! mother.getStringValue( cPara, ref o1 ))
				{
					o1 = "YesNoCancel";
				}

				cPara = zcomm.get2ndString_igC( "title" );
				if ( ! mother.getStringValue( cPara, ref o2 ))
				{
					// Without a title, elements 1 and 2 of the strings KjFile.get_fInfStrings
					// returns for _macro are joined with a dot.
					string[] z = KjFile.get_fInfStrings( _macro );
					o2 = z[ 1 ] + "." + z[ 2 ];
				}
				cPara = zcomm.get2ndString_igC( "text" );
				if ( ! mother.getStringValue( cPara, ref o3 ))
				{
					o3 = "";
				}


				cPara = zcomm.get2ndString_igC( "sub.caption" );
				mother.getStringValue( cPara, ref o7 );
				cPara = zcomm.get2ndString_igC( "sub.text" );
				mother.getStringValue( cPara, ref o8 );

				bool isSubFile = false;                 // pに2番大きな表示,filename flag;
				if ( mother.isFlagged( zcomm, "sub.text.isFile" ))
				{
					isSubFile = true;
				}

				bool isSubWordWrap = false;
				if ( mother.isFlagged( zcomm, "sub.text.wrap" ))
				{
					isSubWordWrap = true;
				}

				cPara = zcomm.get2ndString_igC( "button.caption" );
				mother.getStringValue( cPara, ref o4 );

				long ll = mother.getLongValue( zcomm, "button.1.offset", 0 );
				int ButtonOffset0 = (int) ll;
				ll = mother.getLongValue( zcomm, "button.2.offset", 0 );
				int ButtonOffset1 = (int) ll;
				ll = mother.getLongValue( zcomm, "button.3.offset", 0 );
				int ButtonOffset2 = (int) ll;


				string oCheckBoxCaption = null;
				bool oCheckBoxChecked = false;
				cPara = zcomm.get2ndString_igC( "cBox.text" );
				mother.getStringValue( cPara, ref oCheckBoxCaption );
				// An empty check box caption means the box has no check box, and "cBox.checked" is
				// only read when a caption is given.
				if ( KjString.isNOZLS( oCheckBoxCaption ))
				{
					oCheckBoxCaption = null;
				}
				else
				{
					cPara = zcomm.get2ndString_igC( "cBox.checked" );
					mother.readAsBool( cPara, ref oCheckBoxChecked );
				}

				ll = 0;
				cPara = zcomm.get2ndString_igC( "width" );
				mother.getLongValue( cPara, ref ll );
				int intWidth = (int) ll;
				cPara = zcomm.get2ndString_igC( "height" );
				ll = 0;
				mother.getLongValue( cPara, ref ll );
				int intHeight = (int) ll;

				cPara = zcomm.get2ndString_igC( "waitSec" );
				ll = 0;
				mother.getLongValue( cPara, ref ll );
				int intWaitSec = (int) ll;

				// Keeps only the low 20 bits, at most 1048575 seconds, so the seconds never
				// overlap the flag bits 0x100000 to 0x800000 added below; a negative value such as
				// -1 masks to 1048575. The flags are packed only when the seconds are at least 3,
				// so dialog, topmost, toplevel and alone are ignored without an auto-close time.
				// For example, 10 seconds with dialog and topmost gives 0xC0000A.
				intWaitSec &= 0xfffff;

				if ( intWaitSec >= 3 )
				{
					if ( mother.isFlagged( zcomm, "dialog" ))
					{
						intWaitSec |= 0x800000;		// dialog
					}
					if ( mother.isFlagged( zcomm, "topmost" ))
					{
						intWaitSec |= 0x400000;		// topmost
					}
					if ( mother.isFlagged( zcomm, "toplevel" ))
					{
						intWaitSec |= 0x200000;		// toplevel
					}
					if ( mother.isFlagged( zcomm, "alone" ))
					{
						intWaitSec |= 0x100000;		// alone
					}
				}
				string csHelpFile = mother.getStrValue( zcomm, "helpPage" );

				cPara = mother.getStrValue( zcomm, "sub.Font" );
				oSubFont = getFontObject( cPara, false );

				// This array is the only channel to dlg_kjMessageBox, and kjMessageBox_Ev reads
				// slots 0 and 1 (macro and wait id) from the event's UserObject, so the indexes
				// here must match what both read.
				object[] prms = new object[20];
				prms[  0 ] = mother;
				prms[  1 ] = ls_waitId;

				prms[  2 ] = o1;            // (p1.)Mode   string:" Confirm-|YesNo-|YesNoCancel-|OnlyOK";

				prms[  3 ] = o2;            // (p2.)DlgCap string:" DialogCaption ";
				prms[  4 ] = o3;			// (p3.)Text   string:"aaa\r\nbbb\r\nccc\r\nddd\r\n";
				prms[  5 ] = o7;			// (p7.)subCaption	string/null:(p3-Top);
				prms[  6 ] = o8;			// (p8.)subText		string/null:null;

				prms[  7 ] = o4;			// (p4.)FirstButtonCaption String:"buttonCap"
				prms[  8 ] = oCheckBoxCaption;			// (p9.)oCheckBoxCaption/null;
				prms[  9 ] = oCheckBoxChecked;	// (p10.)oCheckBoxChecked;
				prms[ 10 ] = isSubFile;			// (p8.)is SubText File ?;

				prms[ 11 ] = intWidth;			// (p10.)DlgWidth	Int:(650);
				prms[ 12 ] = intHeight;			// (p11.)DlgHeight	Int:(450);

				prms[ 13 ] = isSubWordWrap;		// SubText(p8.) is WordWrap; = true/false;

				prms[ 14 ] = intWaitSec;		// (p12.)AutoCloseSec & flags(dialog,topmost) Int:(0);

				prms[ 15 ] = csHelpFile;			// HelpFile string:(null);
				prms[ 16 ] = ButtonOffset0;		// ButtonOffset0
				prms[ 17 ] = ButtonOffset1;		// ButtonOffset1
				prms[ 18 ] = ButtonOffset2;		// ButtonOffset2
				prms[ 19 ] = oSubFont;			// subTextFont	Font or null;
				#endregion

				// The wait entry is registered before BeginInvoke, so it exists before the UI
				// thread can post an answer. prms is wrapped in an outer array because BeginInvoke
				// spreads that array into the delegate's arguments.
				DLG_p1 dg = new DLG_p1( this.dlg_kjMessageBox );
				object[] axWk = new object[]{ prms };
				int nIvk = this.inpWaitSetStart(ls_waitId);
				this._form.BeginInvoke( dg, axWk );
				mother.uLog( cTag + " ivkIdx=" + nIvk + ", waitId=" + ls_waitId );
				mother.uLog( cTag + KjString.str_End );
			}
			catch ( Exception ex )
			{
				cPara = cTag + ex.ToString( );
				mother.uLogError( cPara );
				// A failure here still completes the wait with an NG result, so a macro waiting on
				// the id still gets an answer.
				this.inpWaitSetResult( ls_waitId, KjString.NG_PREFIX + cPara );
			}
			return 0;
		}
		/// <summary>
		/// Runs on the UI thread: it unpacks the parameter array built by comm_kjMessageBox, builds
		/// and configures the box, then shows it modal or modeless.
		/// </summary>
		void dlg_kjMessageBox( object objx )
		{
			string cTag = "[dlg_kjMessageBox]";
			string waitId = "*";
			try
			{
				log( cTag + KjString.str_Enter );

				object[] prms = objx as object[];

				KjMacro mother  = prms[0] as KjMacro;
				waitId			= prms[1] as string;

				string oMode       = prms[2] as string;	// (p1.)Mode;
				string oCaption    = prms[3] as string;   // (p2.)DlgCap;
				string oText       = prms[4] as string;	// (p3.)Text;

				string oCapButton  = prms[7] as string;   // (p4.)FirstButtonCaption;
				string oCheckBoxCaption = prms[8] as string;  // (p3.)checkbox_caption or null;
				bool   oCheckBoxChecked = (bool) prms[9];  // (p4.)checked;



				string oSubCaption = prms[5] as string;	// (p7.)subCaption;
				string oSubText    = prms[6] as string;	// (p8.)subText;
				bool isSubFile	   = (bool) prms[10];


				int intWidth        = (int) prms[11];
				int intHeight       = (int) prms[12];

				bool isSubWordWrap  = (bool) prms[13];

				bool dialog = false;
				bool topMost = false;
				bool toplevel = false;
				bool alone = false;
				int intWaitSec = (int) prms[14];
				// Splits the packed value back into four flags and the seconds; 0xC0000A gives
				// dialog and topmost with 10 seconds, which set_autoClose receives as 10000
				// milliseconds.
				if ( ( intWaitSec & 0x800000 ) == 0x800000 )
				{
					dialog = true;
				}
				if ( ( intWaitSec & 0x400000 ) == 0x400000 )
				{
					topMost = true;
				}
				if ( ( intWaitSec & 0x200000 ) == 0x200000 )
				{
					toplevel = true;
				}
				if ( ( intWaitSec & 0x100000 ) == 0x100000 )
				{
					alone = true;
				}
				intWaitSec &= 0xfffff;

				string strHelpPage = prms[15] as string;

				int nButtonOffset0 = (int) prms[16];
				int nButtonOffset1 = (int) prms[17];
				int nButtonOffset2 = (int) prms[18];

				object oSubFont = prms[19];
				Font   ofSubFont = oSubFont as Font;

				KjMessageBox zWk = new KjMessageBox( this._form.Left + 10, this._form.Top + 10,
						this._f1.Colors, 0, 0, oMode, oCaption, oText, oSubCaption, oSubText, isSubFile, oCapButton, nButtonOffset0, nButtonOffset1, nButtonOffset2, ofSubFont );

				KjMessageBox.MessageConfEventHandler zwBuf = new KjMessageBox.MessageConfEventHandler( kjMessageBox_Ev );
				zWk.addEv_OnMessageConf( zwBuf );

				if ( KjString.notNOZLS( oCheckBoxCaption ))
				{
					zWk.use_checkBox1( oCheckBoxCaption, oCheckBoxChecked );
				}
				zWk.TopLevel = true;
				zWk.UserObject = objx;
				// Sizes under 50, including the default 0, leave the box at its own size.
				if ( intWidth >= 50 )
				{
					zWk.Width = intWidth;
				}
				if ( intHeight >= 50 )
				{
					zWk.Height = intHeight;
				}

				zWk.WordWrap = isSubWordWrap;

				if ( intWaitSec >= 3 )
				{
					zWk.set_autoClose( intWaitSec * 1000 );
				}
				if ( KjString.notNOZLS( strHelpPage ))
				{
					if ( strHelpPage.StartsWith( "http://", StringComparison.OrdinalIgnoreCase ))
					{
						zWk.HelpFile = strHelpPage;
					}
					else if ( strHelpPage.StartsWith( "https://", StringComparison.OrdinalIgnoreCase ))
					{
						zWk.HelpFile = strHelpPage;
					}
					else if ( KjFile.Exists( ref strHelpPage, true ))
					{
						zWk.HelpFile = strHelpPage;
					}
				}

				if ( toplevel )
				{
					zWk.TopLevel = true;
				}
				if ( topMost )
				{
					zWk.TopMost = true;
				}

				// ShowDialog blocks this UI-thread call until the box closes, while Show returns
				// at once; "alone" leaves the box without _form as its owner.
				if ( dialog )
				{
					if ( alone )
					{
						zWk.ShowDialog( );                    // known-as, MODAL-DIALOG-BOX;
					}
					else
					{
						zWk.ShowDialog( this._form );          // known-as, MODAL-DIALOG-BOX;
					}
				}
				else
				{
					if ( alone )
					{
						zWk.Show( );						// NONmodal form window;
					}
					else
					{
						zWk.Show( this._form );            	// NONmodal form window;
					}
				}

				log( cTag + KjString.str_End );
			}
			catch ( Exception ex )
			{
				eLog( cTag + ex.ToString( ) );
				// Completing the wait with NG means the waiting macro still receives a result when
				// the box could not be shown.
				this.inpWaitSetResult( waitId, KjString.NG_PREFIX + ex.ToString( ) );
			}
		}
		/// <summary>
		/// Maps the box's answer to "CCL:", "NO:", "OK:" or "YES:", followed by the check box value
		/// and a closing colon, and maps any other code to "NG:". It then completes the wait
		/// registered under the id in slot 1.
		/// </summary>
		void kjMessageBox_Ev( object sender, MessageConfEventArgs ev )
		{
			string cTag = "[kjMessageBox_Ev]";
			string waitId = "*";
			string ls;
			try
			{
				log( cTag + KjString.str_Enter );

				object[] prms = ev.UserObject as object[];

				KjMacro mother  = prms[0] as KjMacro;
				waitId			= prms[1] as string;

				if ( ev.Result == MessageConfEventArgs.ConfirmCode.Cnl  )
				{
					this.inpWaitSetResult( waitId, "CCL:" + ev.checkBox1 + ":" );
				}
				else if ( ev.Result == MessageConfEventArgs.ConfirmCode.No  )
				{
					this.inpWaitSetResult( waitId, "NO:" + ev.checkBox1 + ":" );
				}
				else if ( ev.Result == MessageConfEventArgs.ConfirmCode.Ok  )
				{
					ls = "OK:" + ev.checkBox1 + ":" ;
					log( cTag + ls );
					this.inpWaitSetResult( waitId, ls );
				}
				else if ( ev.Result == MessageConfEventArgs.ConfirmCode.Yes )
				{
					this.inpWaitSetResult( waitId, "YES:" + ev.checkBox1 + ":" );
				}
				else
				{
					this.inpWaitSetResult( waitId, "NG:" );
				}

				log( cTag + KjString.str_End );
			}
			catch (Exception ex)
			{
				ls = cTag + ex.ToString();
				this.eLog( ls );
				this.inpWaitSetResult( waitId, KjString.NG_PREFIX + ls );
			}
		}


		/// <summary>
		/// Requires a non-empty "key" and runs Form1_customSearch.exec with it, reporting OK once
		/// exec returns. get_hkey_rslt parses the command and resolves the result variable, and any
		/// nonzero code from it is returned as is.
		/// </summary>
		int comm_customSearchExec(KjMacro mother, KjString comm)
		{
			string cTag = "[comm_customSearchExec][Id=" + mother.ExecId + "]";
			string cPara;

			TripleStr zcomm = null;
			object oHashKey = null;
			KjMacro.varType oHashType = (KjMacro.varType)int.MinValue;

			try
			{
				mother.uLog(cTag + KjString.str_Enter);

				int rc = get_hkey_rslt(mother, comm, cTag, out zcomm, out oHashKey, out oHashType);
				if (rc != 0)
				{
					return rc;
				}

				string csKey = null;
				cPara = zcomm.get2ndString_igC("key");
				mother.getStringValue(cPara, ref csKey);
				if (KjString.isNOZLS(csKey))
				{
					mother.setValue_fromString(KjString.NG_PREFIX + " ? key=", oHashKey, oHashType);
					return 0;
				}

				Form1_customSearch zs = new Form1_customSearch(this._f1, this._form);

				zs.exec(csKey);

				mother.setValue_fromString(KjString.OK_PREFIX, oHashKey, oHashType);
				mother.uLog(cTag + KjString.str_End);
				return 0;
			}
			catch (Exception ex)
			{
				mother.uLogError(cTag + ex.ToString());
				return 2;
			}
		}



		/// <summary>
		/// Starts an image fetch for "key" through ElvaTo_getImages and reports OK as soon as
		/// getImages returns true; the results are handled later in comm_googleImage_Ev.
		/// </summary>
		int comm_googleImage(KjMacro mother, KjString comm )
		{
			string cTag = "[comm_googleImage][Id=" + mother.ExecId + "]";
			string cPara;

			TripleStr zcomm = null;
			object oHashKey = null;
			KjMacro.varType oHashType = (KjMacro.varType)int.MinValue;

			try
			{
				log(cTag + KjString.str_Enter);

				int rc = get_hkey_rslt(mother, comm, cTag, out zcomm, out oHashKey, out oHashType);
				if (rc != 0)
				{
					return rc;
				}

				string csKey = null;
				cPara = zcomm.get2ndString_igC( "key" );
				mother.getStringValue( cPara, ref csKey );
				if ( KjString.isNOZLS( csKey ))
				{
					mother.setValue_fromString( KjString.NG_PREFIX + " ? key="  , oHashKey, oHashType );
					return 0;
				}

				// "max" defaults to 256 and is cast to int for getImages.
				long ll = 256;
				cPara = zcomm.get2ndString_igC( "max" );
				mother.getLongValue( cPara, ref ll );

				SSSutil szWk = null;
				// With the collectMode flag an SSSutil is handed to the worker; without it the
				// worker receives null.
				if ( mother.isFlagged( zcomm, "collectMode" ))
				{
					szWk = new SSSutil( );
				}

				string csSaveDir = mother.getStrValue( zcomm, "saveDir" );
				// A missing or nonexistent saveDir falls back to the environment's work directory.
				if ( ! KjDir.Exists( csSaveDir, true ))
				{
					csSaveDir = this._env.WorkDir;
				}

				// The end handler expects this layout in e.UserInfo: slot 0 is the folder and slot
				// 1 is the macro.
				object[] workPrms = new object[3];
				workPrms[0] = csSaveDir;
				workPrms[1] = mother;
				workPrms[2] = zcomm;

				ElvaTo_getImages zg = new ElvaTo_getImages(_f1, workPrms, szWk );

				ElvaTo_getImages.GoogleImageEndEventHandler zBuf = new ElvaTo_getImages.GoogleImageEndEventHandler(this.comm_googleImage_Ev);
				zg.addEv_OnGoogleImageEnd( zBuf );

				if ( ! zg.getImages( csKey, (int) ll ) )
				{
					mother.setValue_fromString( KjString.NG_PREFIX + " getImages() returned false", oHashKey, oHashType );
					return 0;
				}

				mother.setValue_fromString( KjString.OK_PREFIX, oHashKey, oHashType );
				mother.uLog( cTag + KjString.str_End );
				return 0;
			}
			catch ( Exception ex )
			{
				mother.uLogError( cTag + ex.ToString( ) );
			}
			return 2;
		}

		/// <summary>
		/// Handles the end of the fetch. With no image info it shows a popup and stops; otherwise
		/// it writes an "images" htm page in the work directory, optionally starts a collector for
		/// e.CollectInfo, and opens the page.
		/// </summary>
		void comm_googleImage_Ev( object sender,  GoogleImageEndEventArgs e )
		{
			string cTag = "[comm_googleImage_Ev]";
			string cPara;
			int    wk;
			KjMacro mother = null;

			try
			{
				Object[] prms = e.UserInfo as object[];

				string fldr = prms[0] as string;

				mother = prms[1] as KjMacro;

				mother.uLog( cTag + KjString.str_Enter );

				if (e.ImageInfo == null || e.ImageInfo.Length < 1)
				{
					PopupMessage.execBy_DLG(this._form, "「" + e.Keyword + "」に該当する画像はみつかりませんでした", 5, PopupMessage.DispMode.Center, this._f1.Colors);
					return;
				}

				KjLog zym = new KjLog( this._f1.WorkDir, "images", 0, "htm" );
				zym.writeText_openAfresh( "UTF-8", false );
				zym.writeText_one( "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">" );
				zym.writeText_one( "<HTML lang=\"ja\"><head><META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">" );
				zym.writeText_one( "<META http-equiv=\"imagetoolbar\" content=\"no\">" );
				zym.writeText_one( "<title>" + e.Keyword + "</title></head>" );
				zym.writeText_one( "<Table>" );

				// Cells from getTdTag are written five per table row until it returns null. Twelve
				// cells give rows of 5, 5 and 2; when the count is a multiple of five, the last
				// row is empty.
				bool loopEndFlag = false;
				while ( ! loopEndFlag )
				{
					zym.writeText_one( "<TR>" );
					for ( wk = 0; wk < 5; wk ++ )
					{
						cPara = e.getTdTag( );
						if ( cPara == null )
						{
							loopEndFlag = true;
							break;
						}
						zym.writeText_one( cPara );
					}
					zym.writeText_one( "</TR>" );
				}
				zym.writeText_one( "</Table>" );
				zym.writeText_one( "</Table></body></html>" );
				zym.Close( );

				#region HttpMultiCollector_Sample
#pragma warning disable 0219
				// Both paths in the loop body end in break, so at most one collector runs. It is
				// built for e.CollectInfo with the save folder and _f1.PROXY and reports through
				// the _f1 handlers. A false goCollect shows an error box, but the page is still
				// opened afterwards.
				while ( e.CollectInfo != null && e.CollectInfo.Length > 0 )
				{
					int waitMsec = KjTcpIp.HttpMultiCollector.waitMsecHint( e.CollectInfo, 15, 90 );
					KjTcpIp.HttpMultiCollector zhMC = new KjTcpIp.HttpMultiCollector( e.CollectInfo, true, waitMsec, fldr, this._f1.PROXY );
					zhMC.log = this._log;

					KjTcpIp.HttpMultiCollector.CollectEndEventHandler termRtn;
					termRtn = new KjTcpIp.HttpMultiCollector.CollectEndEventHandler( this._f1.saveImagesCollectEndEv );
					zhMC.addEv_OnCollectEnd( termRtn );

					KjTcpIp.HttpMultiCollector.DownloadEndEventHandler resultRtn;
					resultRtn = new KjTcpIp.HttpMultiCollector.DownloadEndEventHandler( this._f1.saveImagesCollectEndEvXXX );
					zhMC.addEv_OnDownloadEnd( resultRtn );

					if ( zhMC.goCollect( 6, 2000 ))
					{
						break;
					}
					System.Windows.Forms.MessageBox.Show(this._form, "[?] ファイル収集ができません. (hMC.goCollect() returned false)", "Error: goCollect() failed..." );
					break;
				}
#pragma warning restore 0219
				#endregion

				// When execWebApp returns false the page is not shown and a popup is displayed
				// instead.
				if (!this._f1.Colors.execWebApp(zym.FileName))
				{
					PopupMessage.execBy_DLG(this._form, "ブラウザが設定されていません", 5, PopupMessage.DispMode.Center, this._f1.Colors);
					return;
				}

				mother.uLog( cTag + KjString.str_End );
			}
			catch ( Exception ex )
			{
				// mother is still null when the failure happens before slot 1 is read, and then
				// nothing is logged.
				if ( mother != null )
				{
					mother.uLogError( cTag + ex.ToString( ));
				}
			}
		}
	}
}
