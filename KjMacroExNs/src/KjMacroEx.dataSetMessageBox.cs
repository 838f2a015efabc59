/*
 * Carries out the macro commands that work on named System.Data.DataSet objects and the command
 * that shows a message box. The DataSets live in the shared _objTable, keyed by a dataSetName that
 * defaults to "DataSet"; the table name defaults to "Table". Each command can add a row, save or
 * load the whole set as XML, or save or load one table in a line-based text format. Each command
 * handler checks that mother.ExecId is still in the id table, parses the text after the first ':'
 * into name/value pairs, and writes an "NG: ..." text or Prefix_OK into the variable named by
 * O:result. The message box is built on a worker thread, shown on the form's thread through
 * BeginInvoke, and answered later through the wait slot named by waitId.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using KjFormClassNs;
using TorveNix;
using PellaLin;

namespace KjMacroExNs
{
	public partial class KjMacroEx
	{
		#region DataSets

		/// <returns>0Å`</returns>
		private int comm_dataSet_setData(PellaLin.KjMacro mother, TorveNix.KjString comm)
		{
			// Return codes for all four DataSet handlers are 0 when the command ran, with success
			// or failure reported only through the O:result variable; 2 when the parameters can't
			// be parsed or an exception escapes; and 3 when this ExecId has been removed from the
			// id table.
			string FUNC = "[comm_dataSet_setData]";

			try
			{
				if(read_IdTable(mother.ExecId) == null)
				{
					eLog(FUNC + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				TripleStr rTs = null;
				if(comm != null && comm.useLatter(':'))
				{
					rTs = comm.get_elementValue_bsEsc(true);
				}
				if(rTs == null)
				{
					eLog(FUNC + " ? " + comm.String);
					return 2;
				}

				object retv = null;
				KjMacro.varType rt = KjMacro.varType.rtt_BadParam;
				string vn;
				// O:result is optional; when it is absent, retv stays null and rt stays
				// rtt_BadParam, and these are still passed to every setValue_fromString call
				// below.
				if((vn = rTs.get2ndString_igC("O:result")) != null)
				{// ÉeÅ[ÉuÉãÇ∆ÉæÉ~Å[ÇÕçÏÇÁÇ»Ç¢
					retv = mother.get_varHashkey(vn, out rt);
				}

				// columns
				TorveNix.StringUtil sts = null;
				// tbl maps each column name to its type name, as a string. Only columns listed
				// here can be filled, and only when the command also gives a value for them under
				// the same name.
				System.Collections.Hashtable tbl = get_columnsData(mother, rTs, out sts);
				if(tbl == null || tbl.Count < 1)
				{
					vn = "NG: ? columns.data= , " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				string dataSetName = null;
				vn = rTs.get2ndString_igC("dataSetName");
				mother.getStringValue(vn, ref dataSetName);
				if(KjString.isNOZLS(dataSetName))
				{
					dataSetName = "DataSet";
				}

				string tableName = null;
				vn = rTs.get2ndString_igC("tableName");
				mother.getStringValue(vn, ref tableName);
				if(KjString.isNOZLS(tableName))
				{
					tableName = "Table";
				}

				// An indexer on a missing key yields null, and "as" yields null for any
				// non-DataSet entry, so both cases end here.
				System.Data.DataSet ds = this._objTable[dataSetName] as System.Data.DataSet;
				if(ds == null)
				{
					vn = "NG: ? dataSet \"" + dataSetName + "\" NotFound, " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}
				System.Data.DataTable dt = null;
				try
				{
					// The lookup sits in its own try so that an unknown table name, or a lookup
					// that fails, both arrive at the dt == null branch below.
					dt = ds.Tables[tableName];
				}
				catch{}
				if(dt == null)
				{
					vn = "NG: ? DataTable \"" + tableName + "\" NotFound, " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				// NewRow gives every column its default. A column that is skipped below keeps that
				// default, so adding the row can still fail on a constraint.
				System.Data.DataRow dtRow = dt.NewRow();
				foreach(object key in tbl.Keys)
				{
					// The loop body runs at most once, because the final break always ends it. The
					// inner breaks act as "skip this column" and move on to the next key.
					while(key != null)
					{
						string columnName = key as string;
						if(KjString.isNOZLS(columnName))
						{
							break;
						}

						string dtype = null;
						try
						{
							dtype = tbl[columnName] as string;
						}
						catch
						{
						}
						if(dtype == null)
						{
							break;
						}

						if(DebugNow) log(FUNC + " Checking \"" + columnName + "\" (" + dtype + ") ...");

						// The value given for the column is a variable name or expression. It is
						// read below with getLongValue or getStringValue, which resolve it through
						// mother.
						vn = rTs.get2ndString_igC(columnName);
						if(KjString.isNOZLS(vn))
						{
							break;
						}

						if(dtype.Equals(KjDataSet.TypeStr_Int32, StringComparison.OrdinalIgnoreCase))
						{
							long vLong = 0L;
							mother.getLongValue(vn, ref vLong);
							// Int32 columns are read as long and then cast. In the default
							// unchecked context a value beyond the int range keeps only its low 32
							// bits, so 4294967297 becomes 1.
							dtRow[columnName] = (int)vLong;
							if(DebugNow)
							{
								log(FUNC + " dtRow["+columnName+"]=" + vLong + ";");
							}
						}
						else if(dtype.Equals(KjDataSet.TypeStr_Int64, StringComparison.OrdinalIgnoreCase))
						{
							long vLong = 0L;
							mother.getLongValue(vn, ref vLong);
							dtRow[columnName] = vLong;
							if(DebugNow)
							{
								log(FUNC + " dtRow["+columnName+"]=" + vLong + ";");
							}
						}
						else if(dtype.Equals(KjDataSet.TypeStr_String, StringComparison.OrdinalIgnoreCase))
						{
							string vStr = "";
							mother.getStringValue(vn, ref vStr);
							dtRow[columnName] = vStr;
							if(DebugNow)
							{
								log(FUNC + " dtRow["+columnName+"]=" + vStr + ";");
							}
						}
						else
						{
							// Type names are matched ignoring case. Only Int32, Int64 and String
							// are accepted here, so any other type is logged and that column keeps
							// its default.
							mother.uLogError(FUNC + " Bad DataType \"" + dtype + "\", for " + columnName);
							break;
						}

						break;
					}
				}

				// ?? Schema éÜÇ‹ÇËÉ`ÉFÉbÉNÇ∑ÇÈÇ©Ç»Ç¢Ç©Ç»Å`ÅH
				try
				{
					// The row enters the table only here, so a failed command leaves no
					// half-filled row behind.
					dt.Rows.Add(dtRow);
				}
				catch(Exception ex)
				{
					vn = "NG: Rows.Add() Error, " + ex.ToString();
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				// Hashtable.Add throws on a duplicate key, so the entry is removed first. Here ds
				// is the same object that was read out, so the table content stays the same.
				if(this._objTable.Contains(dataSetName))
				{
					this._objTable.Remove(dataSetName);
				}
				this._objTable.Add(dataSetName, ds);

				mother.setValue_fromString(Prefix_OK, retv, rt);
				return 0;
			}
			catch(Exception ex)
			{
				eLog(FUNC + ex.ToString());
			}

			return 2;
		}

		/// <returns>0Å`</returns>
		private int comm_dataSet_saveLoad(PellaLin.KjMacro mother, TorveNix.KjString comm, bool saveMode)
		{
			string FUNC = "[comm_dataSet_saveLoad]";

			try
			{
				if(read_IdTable(mother.ExecId) == null)
				{
					eLog(FUNC + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				TripleStr rTs = null;
				if(comm != null && comm.useLatter(':'))
				{
					rTs = comm.get_elementValue_bsEsc(true);
				}
				if(rTs == null)
				{
					eLog(FUNC + " ? " + comm.String);
					return 2;
				}

				object retv = null;
				KjMacro.varType rt = KjMacro.varType.rtt_BadParam;
				string vn;
				if((vn = rTs.get2ndString_igC("O:result")) != null)
				{// ÉeÅ[ÉuÉãÇ∆ÉæÉ~Å[ÇÕçÏÇÁÇ»Ç¢
					retv = mother.get_varHashkey(vn, out rt);
				}

				System.Data.DataSet ds = null;
				string dataSetName = null;
				vn = rTs.get2ndString_igC("dataSetName");
				mother.getStringValue(vn, ref dataSetName);
				if(KjString.isNOZLS(dataSetName))
				{
					dataSetName = "DataSet";
				}

				if(saveMode)
				{
					// Passing false asks for the target path for writing. Passing true, as the
					// load branch does, returns null when no file is found.
					string fname = mother.get_filenameFullpath(rTs, false);

					ds = this._objTable[dataSetName] as System.Data.DataSet;
					if(ds == null)
					{
						vn = "NG: ? dataSet \"" + dataSetName + "\" NotFound, " + comm.String;
						mother.uLogError(FUNC + vn);
						mother.setValue_fromString(vn, retv, rt);
						return 0;
					}

					mother.uLog(FUNC + " Save " + dataSetName + " to " + fname);
					// The old file is deleted, and FileMode.Create also truncates. Together they
					// ensure no bytes from an earlier, longer file remain.
					KjFile.Delete(fname);
					System.IO.FileStream fs = null;
					try
					{
						fs = new System.IO.FileStream(fname, System.IO.FileMode.Create);
						// WriteSchema puts the schema inline with the data, so the load branch's
						// ReadSchema can rebuild the column types without a separate schema file.
						ds.WriteXml(fs, System.Data.XmlWriteMode.WriteSchema);
					}
					catch(Exception ex)
					{
						try
						{
							// If the FileStream constructor threw, fs is still null. The empty
							// catch absorbs that second failure so the NG result is still written.
							fs.Close();
						}
						catch
						{}

						vn = KjString.NG_PREFIX + FUNC + ex.ToString();
						mother.uLogError(FUNC + vn);
						mother.setValue_fromString(vn, retv, rt);
						return 0;
					}
					try
					{
						fs.Close();
					}
					catch
					{}

					object wkObj = null;
					KjMacro.varType wkType = KjMacro.varType.rtt_BadParam;
					// O:dest is optional and receives the full path that was written. That lets
					// the macro learn where a defaulted or relative name ended up.
					vn = rTs.get2ndString_igC("O:dest");
					wkObj = mother.get_varHashkey(vn, out wkType);
					if(wkObj != null)
					{
						mother.setValue_fromString(fname, wkObj, wkType);
					}

					mother.setValue_fromString(Prefix_OK, retv, rt);
					return 0;
				}

				// Load only replaces _objTable[dataSetName] after the read fully succeeds. A bad
				// file therefore leaves any existing DataSet under that name untouched.
				string fnameLoad = mother.get_filenameFullpath(rTs, true);
				if(fnameLoad == null)
				{
					vn = "NG: NoFile. " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				mother.uLog(FUNC + " Load " + fnameLoad + " ...");
				ds = null;
				System.IO.FileStream fsl = null;
				try
				{
					fsl = new System.IO.FileStream(fnameLoad, System.IO.FileMode.Open);
					System.Xml.XmlReaderSettings xrs = new System.Xml.XmlReaderSettings();
					// With DTD processing prohibited, a file that has a DTD makes ReadXml throw
					// and ends in the NG branch. The null resolver stops any external reference
					// from being fetched.
					xrs.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
					xrs.XmlResolver = null;
					ds = new System.Data.DataSet();
					// A fresh DataSet is filled, not the existing one, so the loaded schema and
					// rows fully replace whatever was stored under dataSetName.
					ds.ReadXml(System.Xml.XmlReader.Create(fsl, xrs), System.Data.XmlReadMode.ReadSchema);
				}
				catch(Exception ex)
				{
					try
					{
						fsl.Close();
					}
					catch
					{}

					vn = KjString.NG_PREFIX + ex.ToString();
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				try
				{
					fsl.Close();
				}
				catch
				{}

				try
				{
					if(this._objTable.Contains(dataSetName))
					{
						this._objTable.Remove(dataSetName);
					}
				}
				catch{}
				// A DataSet can be loaded under a name that did not exist before. Later setData
				// and tableLoad calls can then use it.
				this._objTable.Add(dataSetName, ds);

				mother.setValue_fromString(Prefix_OK, retv, rt);
				return 0;
			}
			catch(Exception ex)
			{
				eLog(FUNC + ex.ToString());
			}

			return 2;
		}

		/// <returns>0Å`</returns>
		private int comm_dataSet_tableSave(PellaLin.KjMacro mother, TorveNix.KjString comm)
		{
			string FUNC = "[comm_dataSet_tableSave]";
			// i indexes rows and j indexes columns in the text export below.
			int i, j;

			try
			{
				if(read_IdTable(mother.ExecId) == null)
				{
					eLog(FUNC + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				TripleStr rTs = null;
				if(comm != null && comm.useLatter(':'))
				{
					rTs = comm.get_elementValue_bsEsc(true);
				}
				if(rTs == null)
				{
					eLog(FUNC + " ? " + comm.String);
					return 2;
				}

				object retv = null;
				KjMacro.varType rt = KjMacro.varType.rtt_BadParam;
				string vn;
				if((vn = rTs.get2ndString_igC("O:result")) != null)
				{
					retv = mother.get_varHashkey(vn, out rt);
				}

				System.Data.DataSet ds = null;
				string dataSetName = null;
				vn = rTs.get2ndString_igC("dataSetName");
				mother.getStringValue(vn, ref dataSetName);
				if(KjString.isNOZLS(dataSetName))
				{
					dataSetName = "DataSet";
				}
				string tableName = null;
				vn = rTs.get2ndString_igC("tableName");
				mother.getStringValue(vn, ref tableName);
				if(KjString.isNOZLS(tableName))
				{
					tableName = "Table";
				}

				string fname = mother.get_filenameFullpath(rTs, false);

				ds = this._objTable[dataSetName] as System.Data.DataSet;
				if(ds == null)
				{
					vn = "NG: ? dataSet \"" + dataSetName + "\" NotFound, " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				// KjDataSet wraps the DataSet to give row counts, column names and typed cell
				// contents by table name.
				KjDataSet kds = new KjDataSet(ds);
				int vc = kds.get_rowCount(tableName);
				string[] sa = kds.collect_columnNames(tableName);
				KjLog outLog = new KjLog(fname, true);
				// Each row is written as a "//tableName=... Row=n" line, then one "type column
				// value" line per cell, then an empty line. comm_dataSet_tableLoad reads exactly
				// this layout back.
				outLog.writeText_openAfresh("UTF-8", true);
				for(i=0; i<vc; i++)
				{
					outLog.writeText_one("//tableName=" + tableName + " Row=" + i);
					for(j=0; j<sa.Length; j++)
					{
						string vStr, dtype;
						int vInt;
						uint vUint;
						long vLong64;
						dtype = kds.get_contents(tableName, i, sa[j],
							out vStr, out vInt, out vUint, out vLong64);
						// Cells for which get_contents returns no type name are left out of the
						// file. On load, those columns keep their NewRow defaults.
						if(KjString.isNOZLS(dtype))
						{
							continue;
						}
						// Type names are compared case-sensitively here. A cell whose type is not
						// one of these four gets no line written at all.
						if(dtype.Equals(KjDataSet.TypeStr_String))
						{
							// A CRLF inside a string is written as the four characters \r\n
							// followed by a real line break. For example "a" CRLF "b" becomes the
							// line "String col a\r\n" followed by the line "b", and tableLoad
							// joins the two back together.
							vStr = vStr.Replace("\r\n", "\\r\\n\r\n");
							outLog.writeText_one(dtype + " " + sa[j] + " " + vStr);
						}
						else if(dtype.Equals(KjDataSet.TypeStr_Int32))
						{
							outLog.writeText_one(dtype + " " + sa[j] + " " + vInt);
						}
						else if(dtype.Equals(KjDataSet.TypeStr_UInt32))
						{
							outLog.writeText_one(dtype + " " + sa[j] + " " + vUint);
						}
						else if(dtype.Equals(KjDataSet.TypeStr_Int64))
						{
							outLog.writeText_one(dtype + " " + sa[j] + " " + vLong64);
						}
					}
					// The blank line ends the row. tableLoad commits its pending row when it sees
					// this line.
					outLog.writeText_one("");
				}
				// The KjLog is closed only on the normal path. On an exception, control goes
				// straight to the outer catch.
				outLog.Close();

				object wkObj = null;
				KjMacro.varType wkType = KjMacro.varType.rtt_BadParam;
				vn = rTs.get2ndString_igC("O:dest");
				wkObj = mother.get_varHashkey(vn, out wkType);
				if(wkObj != null)
				{
					mother.setValue_fromString(fname, wkObj, wkType);
				}

				mother.setValue_fromString(Prefix_OK, retv, rt);
				return 0;
			}
			catch(Exception ex)
			{
				eLog(FUNC + ex.ToString());
			}
			return 2;
		}

		/// <returns>0Å`</returns>
		private int comm_dataSet_tableLoad(PellaLin.KjMacro mother, TorveNix.KjString comm)
		{
			string FUNC = "[comm_dataSet_tableLoad]";

			try
			{
				if(read_IdTable(mother.ExecId) == null)
				{
					eLog(FUNC + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				TripleStr rTs = null;
				if(comm != null && comm.useLatter(':'))
				{
					rTs = comm.get_elementValue_bsEsc(true);
				}
				if(rTs == null)
				{
					eLog(FUNC + " ? " + comm.String);
					return 2;
				}

				object retv = null;
				KjMacro.varType rt = KjMacro.varType.rtt_BadParam;
				string vn;
				if((vn = rTs.get2ndString_igC("O:result")) != null)
				{
					retv = mother.get_varHashkey(vn, out rt);
				}

				string fname = mother.get_filenameFullpath(rTs, true);
				if(fname == null)
				{
					vn = "NG: NoFile. " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				string dataSetName = null;
				vn = rTs.get2ndString_igC("dataSetName");
				mother.getStringValue(vn, ref dataSetName);
				if(KjString.isNOZLS(dataSetName))
				{
					dataSetName = "DataSet";
				}
				string tableName = null;
				vn = rTs.get2ndString_igC("tableName");
				mother.getStringValue(vn, ref tableName);
				if(KjString.isNOZLS(tableName))
				{
					tableName = "Table";
				}

				// Rows are appended to an existing table. The DataSet and the table must already
				// exist, for example from comm_dataSet_saveLoad in load mode or from another
				// command.
				System.Data.DataSet ds = this._objTable[dataSetName] as System.Data.DataSet;
				if(ds == null)
				{
					vn = "NG: ? dataSet \"" + dataSetName + "\" NotFound, " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				System.Data.DataTable dt = null;
				try
				{
					dt = ds.Tables[tableName];
				}
				catch{}
				if(dt == null)
				{
					vn = "NG: ? DataTable \"" + tableName + "\" NotFound, " + comm.String;
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				KjLog inpLog = new KjLog(fname, false);
				// ssu holds the file's lines. Each getTop(true) call below takes the next line,
				// and returns null once they are used up.
				StringUtil ssu = inpLog.readFile_flags(KjLog.rMode.IdPrior, 0);

				System.Data.DataRow dtRow = null;

				while(ssu != null)
				{
					vn = ssu.getTop(true);
					if(vn == null)
					{
						break;
					}

					// An empty line commits the pending row and clears it. Repeated empty lines
					// add nothing, because dtRow is null until a data line creates it.
					if(vn.Length == 0)
					{// ì«Ç›çûÇ›íÜÇÃçsÇ™â¸çsÅOç≈èIçsÇæÇØÇ≈Ç†ÇËÇ§ÇÈ
						try
						{
							if(dtRow != null)
							{
								dt.Rows.Add(dtRow);
							}
						}
						catch(Exception ex)
						{
							vn = "NG: Rows.Add() Error, " + ex.ToString();
							mother.uLogError(FUNC + vn);
							mother.setValue_fromString(vn, retv, rt);
							return 0;
						}

						dtRow = null;
						continue;
					}

					// Lines starting with "//", such as the row header written by tableSave, are
					// skipped.
					if(vn.StartsWith("//", StringComparison.OrdinalIgnoreCase))
					{// REMçs
						continue;
					}

					// A limit of 3 keeps everything after the second separator, spaces included,
					// as the value. Lines that don't split into exactly three parts are ignored.
					string[] params1 = vn.Split(KjString.SpChars, 3,
						System.StringSplitOptions.RemoveEmptyEntries);
					if(params1 == null || params1.Length != 3)
					{
						continue;
					}

					// The row is created lazily on its first data line, so only groups that hold
					// at least one cell line become rows.
					if(dtRow == null)
					{
						dtRow = dt.NewRow();
					}

					if(params1[0].Equals(KjDataSet.TypeStr_String,
						StringComparison.OrdinalIgnoreCase))
					{
						// The loop rebuilds multi-line strings. While the value ends with the
						// literal \r\n marker, it drops those 4 characters, appends a real CRLF
						// and takes the next file line as more value. For example, "a\r\n" then
						// "b" gives "a" CRLF "b". At end of file it stops with what it has.
						for(vn="";;)
						{
							if(!params1[2].EndsWith("\\r\\n",
								StringComparison.OrdinalIgnoreCase))
							{
								vn += params1[2];
								break;
							}
							vn += params1[2].Substring(0, params1[2].Length-4) + "\r\n";
							params1[2] = ssu.getTop(true);
							if(params1[2] == null)
							{
								break;
							}
						}
						dtRow[params1[1]] = vn;
						if(DebugNow)
						{
							log(FUNC + " dtRow["+params1[1]+"]=" + vn + ";");
						}
					}
					else if(params1[0].Equals(KjDataSet.TypeStr_Int32,
						StringComparison.OrdinalIgnoreCase))
					{
						int vInt = 0;
						// On a failed parse vInt presumably stays 0, its initial value, so the
						// column gets 0 rather than an error.
						KjString.convertToInt32_strict(params1[2], ref vInt);
						dtRow[params1[1]] = vInt;
						if(DebugNow)
						{
							log(FUNC + " dtRow["+params1[1]+"]=" + vInt + ";");
						}
					}
					else if(params1[0].Equals(KjDataSet.TypeStr_UInt32,
						StringComparison.OrdinalIgnoreCase))
					{
						// UInt32 values are parsed as long and then cast. For example "4294967295"
						// gives uint.MaxValue, while a negative or larger value wraps modulo 2^32.
						long vLong = 0L;
						KjString.convertToInt64(params1[2], ref vLong);
						dtRow[params1[1]] = (uint)vLong;
						if(DebugNow)
						{
							log(FUNC + " dtRow["+params1[1]+"]=" + (uint)vLong + ";");
						}
					}
					else if(params1[0].Equals(KjDataSet.TypeStr_Int64,
						StringComparison.OrdinalIgnoreCase))
					{
						long vLong = 0L;
						KjString.convertToInt64(params1[2], ref vLong);
						dtRow[params1[1]] = vLong;
						if(DebugNow)
						{
							log(FUNC + " dtRow["+params1[1]+"]=" + vLong + ";");
						}
					}
				}// while
				// The file may end without a trailing empty line, so a row still pending after the
				// loop is committed here.
				try
				{
					if(dtRow != null)
					{
						dt.Rows.Add(dtRow);
					}
				}
				catch(Exception ex)
				{
					vn = "NG: Rows.Add() Error, " + ex.ToString();
					mother.uLogError(FUNC + vn);
					mother.setValue_fromString(vn, retv, rt);
					return 0;
				}

				if(this._objTable.Contains(dataSetName))
				{
					this._objTable.Remove(dataSetName);
				}
				this._objTable.Add(dataSetName, ds);

				mother.setValue_fromString(Prefix_OK, retv, rt);
				return 0;
			}
			catch(Exception ex)
			{
				eLog(FUNC + ex.ToString());
			}
			return 2;
		}
		#endregion DataSets

		#region KjMessageBox

		/// <returns>0Å`</returns>
		private int comm_kjMessageBox(PellaLin.KjMacro mother, TorveNix.KjString comm)
		{// $comm(kjMessageBox:toplevel:topmost:alone:dialog:mode=YesNoCancel:title=title:text=tttttttttt:sub.caption=:sub.text=ssssssssss:sub.text.isFile=false:sub.text.wrap=true:button.caption=auto:button.1.offset=0:button.2.offset=0:button.3.offset=0:cBox.text=:cBox.checked=false:helpPage=:width=0:Height=0:waitSec=0)
			// mode : OK | YesNo | YesNoCancel | RetryCancel
			// button.caption : "auto" | "Yes_No_Cancel"
			// sub.text.isFile : true | false
			// width : 0 | ((í∑Ç≥(pixel))+512)*-1
			// height : 0 | ((í∑Ç≥(pixel))+512)*-1
			// waitSec : 0 | éÊÇËè¡Ç∑ïbêî(Å´)Å™ÇÕÇøÇÂÇ§ÇŒÇ§ÇÌ

			string FUNC = "[comm_kjMessageBox][Id=" + mother.ExecId + "]";
			// wkss is reused as a scratch string for each parameter name looked up below.
			string wkss;

			// æOèÄîıisUserBreakNow;éÊÇ¡îOÇ›reset

			string waitId = mother.ExecId + "_" + KjTime.Now.ToString();
			// The waitId is the ExecId joined by "_" to the current time text. It names the wait
			// slot that kjMessageBox_Ev later fills with the user's answer.
			try
			{
				mother.uLog(FUNC + KjString.str_Enter);
				
				// get params
				TorveNix.TripleStr rTs = null;
				if(comm != null && comm.useLatter(':'))
				{
					rTs = comm.get_elementValue_bsEsc(true);
				}
				if(rTs == null)
				{
					eLog(FUNC + " ? " + comm.String);
					return 2;
				}

				if(read_IdTable(mother.ExecId) == null)
				{
					eLog(FUNC + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				// The waitId is handed back through O:waitId so the macro can wait on the same
				// slot. Without this, the answer cannot be matched to this box.
				if((wkss = rTs.get2ndString_igC("O:waitId")) != null)
				{
					object retv = null;
					KjMacro.varType rt = KjMacro.varType.rtt_BadParam;
					retv = mother.get_varHashkey(wkss, out rt);
					mother.setValue_fromString(waitId, retv, rt);
				}

				string mode = null;
				wkss = rTs.get2ndString_igC("mode");
				if(mother.getStringValue(wkss, ref mode) == false)
				{
					mode = "YesNoCancel";
				}

				string titleBar = null;
				wkss = rTs.get2ndString_igC("title");
				// A false return from getStringValue means no usable title. The default is built
				// from parts 1 and 2 of KjFile.get_fInfStrings applied to this._macro, joined by
				// ".".
				if(mother.getStringValue(wkss, ref titleBar) == false)
				{
					string[] wkssa = KjFile.get_fInfStrings(this._macro);
					titleBar = wkssa[1] + "." + wkssa[2];
				}

				string text = null;
				wkss = rTs.get2ndString_igC("text");
				if(mother.getStringValue(wkss, ref text) == false)
				{
					text = "";
				}

				string subCaption = null;
				wkss = rTs.get2ndString_igC("sub.caption");
				mother.getStringValue(wkss, ref subCaption);

				string subText = null;
				wkss = rTs.get2ndString_igC("sub.text");
				mother.getStringValue(wkss, ref subText);

				bool subIsFile = false;
				if(mother.isFlagged(rTs, "sub.text.isFile"))
				{
					subIsFile = true;
				}

				bool subWarp = false;
				if(mother.isFlagged(rTs, "sub.text.wrap"))
				{
					subWarp = true;
				}

				string btnCaption = null;
				wkss = rTs.get2ndString_igC("button.caption");
				mother.getStringValue(wkss, ref btnCaption);

				// Button offsets are read as long with a default of 0 and narrowed to int. They
				// are passed to the KjMessageBox constructor unchanged.
				long pLong = mother.getLongValue(rTs, "button.1.offset", 0L);
				int btn1Offset = (int)pLong;
				pLong = mother.getLongValue(rTs, "button.2.offset", 0L);
				int btn2Offset = (int)pLong;
				pLong = mother.getLongValue(rTs, "button.3.offset", 0L);
				int btn3Offset = (int)pLong;

				//Check
				string cBox_text = null;
				bool cBox_checked = false;
				wkss = rTs.get2ndString_igC("cBox.text");
				mother.getStringValue(wkss, ref cBox_text);
				// An empty checkbox text becomes null, which dlg_kjMessageBox treats as "no
				// checkbox". In that case cBox.checked is not even read.
				if(KjString.isNOZLS(cBox_text))
				{
					cBox_text = null;
				}
				else
				{
					wkss = rTs.get2ndString_igC("cBox.checked");
					mother.readAsBool(wkss, ref cBox_checked);
				}

				long ll = 0L;
				wkss = rTs.get2ndString_igC("width");
				mother.getLongValue(wkss, ref ll);
				int Width = (int)ll;

				wkss = rTs.get2ndString_igC("height");
				ll = 0L;
				mother.getLongValue(wkss, ref ll);
				int Height = (int)ll;

				wkss = rTs.get2ndString_igC("waitSec");
				ll = 0L;
				mother.getLongValue(wkss, ref ll);
				// message_autoClose packs two things into one int. The low 20 bits hold the
				// seconds, and bits 20 to 23 hold the alone, toplevel, topmost and dialog flags.
				// For example, waitSec=5 with dialog and topmost gives 0x00C00005.
				int message_autoClose = (int)ll;
				message_autoClose &= 0x000FFFFF;
				// The four window flags are packed only when waitSec is at least 3. With a smaller
				// waitSec, dialog, topmost, toplevel and alone have no effect.
				if(message_autoClose >= 3)
				{
					if(mother.isFlagged(rTs, "dialog"))
					{
						message_autoClose |= 0x00800000;
					}
					if(mother.isFlagged(rTs, "topmost"))
					{
						message_autoClose |= 0x00400000;
					}
					if(mother.isFlagged(rTs, "toplevel"))
					{
						message_autoClose |= 0x00200000;
					}
					if(mother.isFlagged(rTs, "alone"))
					{
						message_autoClose |= 0x00100000;
					}
				}

				// subHelp
				string subHelp = mother.getStrValue(rTs, "helpPage");

				wkss = mother.getStrValue(rTs, "sub.Font");
				System.Drawing.Font subFont = getFontObject(wkss,
					false);

				// The array's index order is a contract with dlg_kjMessageBox, which unpacks it by
				// position: [0] mother, [1] waitId, through [19] subFont. Adding or moving an
				// entry means changing both methods.
				object[] objx = new object[]{mother, waitId,//[0]
					mode, titleBar, text, subCaption, subText, btnCaption,
					cBox_text, cBox_checked, subIsFile, Width, Height, subWarp,
					message_autoClose, subHelp, btn1Offset, btn2Offset, btn3Offset,//[18]
					subFont};

				DLG_p1 dlg = new DLG_p1(this.dlg_kjMessageBox);
				object[] arg1 = new object[]{objx};
				// The wait slot is registered before BeginInvoke. That way the event handler
				// always finds it, even if the user answers at once.
				int ivkIdx = inpWaitSetStart(waitId);
				// BeginInvoke queues the dialog on the form's UI thread and returns at once. This
				// method returns 0 before the user answers, and the answer arrives later through
				// inpWaitSetResult.
				this._form.BeginInvoke(dlg, arg1);
				mother.uLog(FUNC + " ivkIdx=" + ivkIdx + ", waitId=" + waitId);

				mother.uLog(FUNC + KjString.str_End);
			}
			catch(Exception ex)
			{
				wkss = FUNC + ex.ToString();
				mother.uLogError(wkss);
				// A failure while preparing the box is written into the wait slot as an NG result,
				// so a macro waiting on waitId does not wait forever.
				inpWaitSetResult(waitId, KjString.NG_PREFIX + wkss);
			}
			return 0;
		}

		private void dlg_kjMessageBox(object objx)
		{
			const string FUNC = "[dlg_kjMessageBox]";
			// waitId starts as "*", so a failure before args[1] is read still reports a result,
			// under that key.
			string waitId = "*";
			// ÉãÅ[ÉgéûÇÕÇfÇú(^^;

			try
			{
				log(FUNC + KjString.str_Enter);
				object[] args = objx as object[];
				KjMacro mother = (KjMacro)args[0];
				waitId = @args[1] as string;
				string mode = @args[2] as string;
				string titleBar = @args[3] as string;
				string text = @args[4] as string;
				string subCaption = @args[5] as string;
				string subText = @args[6] as string;
				string btnCaption = @args[7] as string;
				string cBoxText = @args[8] as string;// = null:non
				bool checked1 = (bool)args[9];
				bool subIsFile = (bool)args[10];
				int Width = (int)args[11];
				int Height = (int)args[12];
				bool subWarp = (bool)args[13];

				bool TopMost = false;
				bool TopLevel = false;
				bool show_dialog = false;
				bool show_alone = false;
				int message_autoClose = (int)args[14];
				// The flag bits packed in comm_kjMessageBox are unpacked here. After that, the
				// mask leaves only the seconds.
				if((message_autoClose & 0x00800000) == 0x00800000)
				{// message__SHOW_DIALOG
					show_dialog = true;
				}
				if((message_autoClose & 0x00400000) == 0x00400000)
				{// message__TOP_MOST
					TopMost = true;
				}
				if((message_autoClose & 0x00200000) == 0x00200000)
				{// message__TOP_LEVEL
					TopLevel = true;
				}
				if((message_autoClose & 0x00100000) == 0x00100000)
				{// message__SHOW_ALONE
					show_alone = true;
				}
				if((message_autoClose &= 0xfffff) < 3)
				{
				}
				else
				{
					// Seconds become milliseconds: 5 becomes 5000, which is passed to
					// set_autoClose. Values below 3 stay as they are and turn auto-close off
					// below.
					message_autoClose *= 1000;
				}
				string subHelp = @args[15] as string;

				int btn1Offset = (int)args[16];
				int btn2Offset = (int)args[17];
				int btn3Offset = (int)args[18];

				System.Drawing.Font subFont= args[19] as System.Drawing.Font;

				// The box is placed 10 pixels right of and below the host form's top-left corner.
				KjFormClassNs.KjMessageBox dlg = new KjFormClassNs.KjMessageBox(
					this._form.Left+10, this._form.Top+10, this.Env,
					0, 0, mode, titleBar, text, subCaption, subText,
					subIsFile, btnCaption, btn1Offset, btn2Offset, btn3Offset,
					subFont);

				dlg.addEv_OnMessageConf(new KjFormClassNs.KjMessageBox.MessageConfEventHandler(
					this.kjMessageBox_Ev));
				if(KjString.notNOZLS(cBoxText))
				{
					dlg.use_checkBox1(cBoxText, checked1);
				}

				dlg.TopLevel = true;
				// Storing the original args array as UserObject is how kjMessageBox_Ev gets mother
				// and waitId back when the user answers.
				dlg.UserObject = objx;
				// A width or height below 50, including the default 0, leaves the box at its own
				// size.
				if(Width >= 50)
				{
					dlg.Width = Width;
				}
				if(Height >= 50)
				{
					dlg.Height = Height;
				}
				dlg.WordWrap = subWarp;

				// The loop runs once; each break picks one case. Auto-close wins over a help page.
				// Otherwise the help page is used if it is an http or https address, or if
				// KjFile.Exists accepts it as a file. Exists may update subHelp through ref.
				for(;;)
				{// no while!
					if(message_autoClose >= 3)
					{
						dlg.set_autoClose(message_autoClose);
						break;
					}
					if(KjString.isNOZLS(subHelp))
					{
						break;
					}
					if(subHelp.StartsWith(
						"http://", StringComparison.OrdinalIgnoreCase))
					{// emptyëŒçÙÇ∆ÇªÇÃëºÇÃëŒçÙÇÕà≠ÇÃÇ©ÇΩÇ»Ç≠Ç»Ç¢(^^;
						dlg.HelpFile = subHelp;
						break;
					}
					if(subHelp.StartsWith(
						"https://", StringComparison.OrdinalIgnoreCase))
					{// emptyëŒçÙÇ∆ÇªÇÃëºÇÃëŒçÙÇÕà≠ÇÃÇ©ÇΩÇ»Ç≠Ç»Ç¢(^^;
						dlg.HelpFile = subHelp;
						break;
					}
					if(TorveNix.KjFile.Exists(ref subHelp, true))
					{
						dlg.HelpFile = subHelp;
						break;
					}
					break;
				}

				if(TopLevel)
				{
					dlg.TopLevel = true;
				}
				if(TopMost)
				{
					dlg.TopMost = true;
				}
				// A modal box blocks the UI thread until it closes and is disposed here. A
				// modeless box returns at once and is not disposed in this method. "alone" shows
				// it without the host form as owner.
				if(show_dialog)
				{
					if(show_alone)
					{
						dlg.ShowDialog();
					}
					else
					{
						dlg.ShowDialog(this._form);
					}
					dlg.Dispose();
				}
				else
				{
					if(show_alone)
					{
						dlg.Show();
					}
					else
					{
						dlg.Show(this._form);
					}
				}
				log(FUNC + KjString.str_End);
			}
			catch(Exception ex)
			{
				eLog(FUNC + ex.ToString());
				inpWaitSetResult(waitId, KjString.NG_PREFIX + ex.ToString());
			}
		}

		private void kjMessageBox_Ev(object sender, KjFormClassNs.MessageConfEventArgs ev)
		{
			const string FUNC = "[kjMessageBox_Ev]";
			string waitId = "*";
			string outs;
			try
			{
				log(FUNC + KjString.str_Enter);
				// UserObject is the array built in comm_kjMessageBox. Indexes 0 and 1 hold the
				// KjMacro and the waitId.
				object[] args = ev.UserObject as object[];
				KjMacro mother = (KjMacro)args[0];
				waitId = @args[1] as string;
				// Each answer is written as a code, then the checkbox state, then ':'. The codes
				// are CCL:, NO:, Prefix_OK and YES:. Any other confirm code gives a bare "NG:", so
				// the waiting macro must parse this exact layout.
				if(ev.Result == KjFormClassNs.MessageConfEventArgs.ConfirmCode.waitCheckYesNo)
				{// checkÇiÇaÇnÇ…Ç∑ÇÈÉAÉNÉVÉáÉìëÄçÏÇ™Ç†ÇÈì_Ç™çÏÇËÇ…ç≈Ç‡àµÇ¢Ç◊Ç´ì_
					inpWaitSetResult(waitId, "CCL:" + ev.checkBox1 + ":");
				}
				else if(ev.Result == KjFormClassNs.MessageConfEventArgs.ConfirmCode.waited_NG)
				{
					inpWaitSetResult(waitId, "NO:" + ev.checkBox1 + ":");
				}
				else if(ev.Result == KjFormClassNs.MessageConfEventArgs.ConfirmCode.waited_OK)
				{
					outs = Prefix_OK + ev.checkBox1 + ":";
					log(FUNC + outs);
					inpWaitSetResult(waitId, outs);
				}
				else if(ev.Result == KjFormClassNs.MessageConfEventArgs.ConfirmCode.waited_Yes)
				{
					inpWaitSetResult(waitId, "YES:" + ev.checkBox1 + ":");
				}
				else
				{
					inpWaitSetResult(waitId, "NG:");
				}
				log(FUNC + KjString.str_End);
			}
			catch(Exception ex)
			{
				outs = FUNC + ex.ToString();
				eLog(outs);
				// An exception still fills the wait slot with an NG text, so the waiting macro is
				// released.
				inpWaitSetResult(waitId, KjString.NG_PREFIX + outs);
			}
		}
		#endregion kjMessageBox
	// KjMacroEx
	}
}
