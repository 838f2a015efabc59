/*
 * Shows one table of a DataSet in a read-only grid, and shows the clicked cell's value, its column
 * label and the row's key value in the text boxes below the grid. bind_fromTh stores the DataSet,
 * table name and caption in fields, then passes dlg_Bind to _f1.execDlg_p1. dlg_Bind calls bind,
 * which builds the grid from the column list and the style file, then shows the form. Clicks on
 * the grid reach showCellContents only after bind has created dataGrid1. _clmData maps each column
 * name to a type string, which convertToString uses to turn cell values into text.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;
using DalteNo.Forms;

namespace RenvoTix
{
	/// <summary>
	/// Form17_dataSetView の概要説明です。
	/// </summary>
	public class Form17_dataSetView : System.Windows.Forms.Form
	{
		Form1				_f1;
		System.Windows.Forms.Form _baseForm;
	
		private KjDataGrid dataGrid1;
		private System.Windows.Forms.DataGridTableStyle dataGridTableStyle1;
		private Hashtable _clmData;
		private TorveNix.StringUtil _clmName;
		private string _styleFile;

		TorveNix.DbgLog _log;
		int _Left;
		int _Top;

		System.Data.DataSet _dSet;
		string _tbName;
		string _caption;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.TextBox textBox3;

		/// <summary>
		/// Writes nothing when the owner form supplied no log; eLog does the same but marks the
		/// line with "[!]" as an error.
		/// </summary>
		private void log( string str )
		{
			if( _log == null ) return;
			_log.wLog( "[Form17]" + str );	
		}

		private void eLog( string str )
		{
			if( _log == null ) return;
			_log.wLog( "[!][Form17]" + str );	
		}
		
		/// <summary>
		/// Last clicked cell. Both start at -1, so the first cell click always refreshes the text
		/// boxes.
		/// </summary>
		private int dGrid1_row = -1;
		private int dGrid1_col = -1;
				
		/// <summary>
		/// Form17_dataSetView の新しいインスタンスを初期化します。
		/// </summary>
		public Form17_dataSetView( Form1 f1, System.Windows.Forms.Form baseForm,
			int w, int h, Hashtable clmData, TorveNix.StringUtil columns, string styleFile )
		{
			// Each value is stored before InitializeComponent runs, because the grid is built
			// later in bind from _clmName, _clmData and _styleFile.
			_f1			= f1;
			_baseForm	= baseForm;
			_log		= f1.Log;
			_clmData	= clmData;
			_clmName	= columns;
			_styleFile	= styleFile;
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			// Places the form 10 pixels right of and below the base form; Load applies this only
			// when both values are non-negative.
			_Left		= baseForm.Left + 10;
			_Top		= baseForm.Top + 10;

			// The size can only grow beyond the designer size, never shrink below it.
			if( w > this.Width )		this.Width = w;
			if( h > this.Height )	this.Height = h;
		}

		protected override void WndProc(ref Message m)
		{
			try
			{
				// Any exception raised while a message is handled is logged and not rethrown, so
				// it does not end the message loop.
				base.WndProc (ref m);
			}
			catch( Exception ex )
			{
				eLog( "[WndProc]" + ex.ToString() );
			}
		}

		private void Form15_dataSetView_Load(object sender, System.EventArgs e)
		{
			// ロケーション調整
			if( _Left >= 0 && _Top >= 0 )
				DesktopLocation = new Point( _Left, _Top ) ;
		}

		private string InitializeComponent_dGrid( string tbName, string caption  )
		{
			string r;
			try
			{
				// ---------------------------------------
				// style設定

				//	tableのスタイルをカスタマイズする
				// ---------------------------------------
				KjLog		log1		= new KjLog( _styleFile, false );
				// Reads the style file as lines, skipping empty lines and comment lines. Each
				// remaining line is expected to start with a column name followed by a space.
				StringUtil	log1Lines	= log1.readFile_flags( KjLog.rMode.showMsg |
					KjLog.rMode.ignoreEmptyStrings |
					KjLog.rMode.ignoreCommentLines, 0 );

				dataGrid1				= new KjDataGrid();
				dataGridTableStyle1		= new System.Windows.Forms.DataGridTableStyle();
				
				// Creates one text column per name in _clmName, in the same order, so column index
				// i matches the i-th name taken below.
				DataGridTextBoxColumn[] dataGridColumns =
					new DataGridTextBoxColumn[_clmName.Length] ;

				for( int i = 0 ; i < dataGridColumns.Length ; i++ )
					dataGridColumns[i] = new DataGridTextBoxColumn() ;

				((System.ComponentModel.ISupportInitialize)(dataGrid1)).BeginInit();
				this.SuspendLayout();
				
				// 
				// dataGrid1
				// 
				dataGrid1.AllowDrop = false;
				dataGrid1.AllowSorting = true;
				dataGrid1.AlternatingBackColor = System.Drawing.Color.White;
				dataGrid1.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right | AnchorStyles.Top;
				dataGrid1.BackColor = System.Drawing.Color.Silver;
				dataGrid1.BackgroundColor = System.Drawing.Color.LightBlue;
				dataGrid1.CaptionBackColor = System.Drawing.Color.White;
				dataGrid1.CaptionForeColor = System.Drawing.Color.Black;
				dataGrid1.CaptionText = caption;
				dataGrid1.DataMember = "";
				dataGrid1.ForeColor = System.Drawing.Color.Black;
				dataGrid1.GridLineColor = System.Drawing.Color.White;
				dataGrid1.HeaderBackColor = System.Drawing.Color.White;
				dataGrid1.HeaderForeColor = System.Drawing.Color.Black;
				dataGrid1.Location = new System.Drawing.Point(0, 0);
				dataGrid1.Name = "dataGrid1";
				dataGrid1.ParentRowsBackColor = System.Drawing.Color.White;
				dataGrid1.ParentRowsForeColor = System.Drawing.Color.Black;
				dataGrid1.ReadOnly = true;
				dataGrid1.RowHeaderWidth = 15;
				dataGrid1.SelectionBackColor = System.Drawing.Color.Navy;
				dataGrid1.SelectionForeColor = System.Drawing.Color.White;
				// Leaves 130 pixels under the grid for the text boxes and buttons. With the
				// designer client size of 442x357, the grid is 441x227.
				dataGrid1.Size = new System.Drawing.Size( this.ClientRectangle.Width - 1,
					this.ClientRectangle.Height - 130 );
				dataGrid1.TabIndex = 1;
				dataGrid1.TabStop = false;
				// 

				dataGrid1.TableStyles.AddRange(new DataGridTableStyle[] {
																  this.dataGridTableStyle1} );
				dataGrid1.MouseDown +=
					new System.Windows.Forms.MouseEventHandler(this.dataGrid1_MouseDown);

				// 
				// dataGridTableStyle1
				// 
				dataGridTableStyle1.AllowSorting = true;
				dataGridTableStyle1.AlternatingBackColor = System.Drawing.Color.WhiteSmoke;
				dataGridTableStyle1.BackColor = System.Drawing.Color.White;
				dataGridTableStyle1.DataGrid = (System.Windows.Forms.DataGrid)dataGrid1;
				dataGridTableStyle1.ForeColor = System.Drawing.Color.Black;
				dataGridTableStyle1.GridColumnStyles.AddRange(
					(System.Windows.Forms.DataGridColumnStyle[])dataGridColumns );
				dataGridTableStyle1.HeaderBackColor = System.Drawing.Color.LightSteelBlue;
				dataGridTableStyle1.HeaderForeColor = System.Drawing.Color.Black;
				dataGridTableStyle1.MappingName = tbName;
				dataGridTableStyle1.ReadOnly = true;
				dataGridTableStyle1.RowHeaderWidth = 1;

				// Names are taken one by one from this duplicate with getTop(true).
				// showCellContents later reads the first name of _clmName with getTop(false) to
				// find the key column.
				StringUtil	clmNameSU	= _clmName.duplicate();
				
				for( int i = 0 ; i < dataGridColumns.Length ; i++ )
				{
					// mappingNameはtableのサイズ、columnのサイズに合わせた配列のインデクス順
					//	以外には使えない？
					string clmName	= clmNameSU.getTop( true );
					TripleStr styleConf = null; // horizontalAlignment, headerText, mappingName, format, nullText, width;

					// The trailing space keeps a style line for column "ID" from matching column
					// "IDX".
					string conf			= log1Lines.get_startsWith( clmName + " ", true );
					if( conf != null )
					{
						KjString kjStr = new KjString( conf );
						// Drops the leading column name and keeps the rest of the line, which is
						// parsed into key/value settings.
						if( kjStr.Divide( " ", null ) ) kjStr.useLatter();
						kjStr.Trim( null, KjString.SpChars );
						styleConf = kjStr.get_elementValue_bsEsc( false );
					}

					// format
					string format = "";
					if( styleConf != null )
					{
						string tmp = styleConf.get2ndString_igC( "Format" );
						if( KjString.notNOZLS( tmp ) )
							format = tmp;
					}
					// Each setting below keeps its default when there is no style line or the
					// value is empty. The defaults are no format, the column name as header, empty
					// NullText, width 35 and centred text.
					dataGridColumns[i].Format		= format;
					dataGridColumns[i].FormatInfo	= null;

					string headerText = clmName;
					if( styleConf != null )
					{
						string tmp = styleConf.get2ndString_igC( "HeaderText" );
						if( KjString.notNOZLS( tmp ) )
							headerText = tmp;
					}
					dataGridColumns[i].HeaderText	= headerText;

					dataGridColumns[i].MappingName	= clmName;

					// NullText (dBのnull値が表示されるときのテキスト)
					string nullText = "";
					if( styleConf != null )
					{
						string tmp = styleConf.get2ndString_igC( "NullText" );
						if( KjString.notNOZLS( tmp ) )
							nullText = tmp;
					}
					dataGridColumns[i].NullText	= nullText;
					//--
					
					int width = 35;
					if( styleConf != null )
					{
						string tmp = styleConf.get2ndString_igC( "Width" );
						KjString.convertToInt32_strict( tmp, ref width );
					}
					// A negative width from the style file falls back to 35. For example, Width -5
					// gives 35.
					if( width < 0 ) width = 35;
					dataGridColumns[i].Width		= width;

					//--
					if( styleConf == null )
					{
						dataGridColumns[i].Alignment = HorizontalAlignment.Center;
					}
					else
					{
						string strAgnmt =
							styleConf.get2ndString_igC( "HorizontalAlignment" );
						// An empty or missing value is centred, and so is any word other than
						// Right or Left, compared without case.
						if( KjString.isNOZLS( strAgnmt ) )
						{
							//	ヌル値は、特にここでは弾かない。実用的には、センタリングが
							//	されるから、問題にしない
							dataGridColumns[i].Alignment = HorizontalAlignment.Center;
						}
						else
						{
							if( strAgnmt.Equals( "Right", StringComparison.OrdinalIgnoreCase ) )
								dataGridColumns[i].Alignment = HorizontalAlignment.Right;
							else
							if( strAgnmt.Equals( "Left", StringComparison.OrdinalIgnoreCase ) )
								dataGridColumns[i].Alignment = HorizontalAlignment.Left;
							else
							if( strAgnmt.Equals( "Center", StringComparison.OrdinalIgnoreCase ) )
								dataGridColumns[i].Alignment = HorizontalAlignment.Center;
							else
								dataGridColumns[i].Alignment = HorizontalAlignment.Center;
						}
					}
					//--
					dataGridColumns[i].TextBox.KeyDown +=
						new System.Windows.Forms.KeyEventHandler(this.dataGrid1_ColumnKeyDown);
				}

				// 
				// Form1
				//
				this.Controls.Add(this.dataGrid1);

				((System.ComponentModel.ISupportInitialize)(dataGrid1)).EndInit();
				this.ResumeLayout(false);
				// The result string starts with "OK:" or with "NG:" plus the exception text; bind
				// checks for the "NG:" prefix.
				r = "OK:";
			}
			catch( Exception ex )
			{
				r = "NG:" + ex.ToString();
			}
			return r;
		}

		/// <summary>
		/// (スレッド用)
		/// </summary>
		/// <param name="dSet"></param>
		/// <param name="tbName"></param>
		public void bind_fromTh( System.Data.DataSet dSet, string tbName,
			string caption, int showMode )
		{
			string kbn = "[bind_fromTh][" + tbName + "]";
			try
			{
				log( kbn + KjString.str_Enter );
				// The arguments are stored in fields because dlg_Bind takes only the show mode as
				// its object argument and reads the rest from these fields.
				_dSet		= dSet;
				_tbName		= tbName;
				_caption	= caption;

				_f1.execDlg_p1( new Form1.DLG_p1( dlg_Bind ), showMode );
				log( kbn + KjString.str_End );

			}
			catch( Exception ex )
			{
				eLog( kbn + ex.ToString() );
			}
		}

		/// <summary>
		/// Qt taskの転送先 
		/// </summary>
		/// <param name="show_mode"></param>
		private void dlg_Bind( object show_mode )
		{
			string kbn = "[dlg_Bind]";
			try
			{
				log( kbn + KjString.str_Enter );

				// A show_mode that is not a boxed int throws here, and the exception is only
				// logged.
				int showMode = (int)show_mode;
				bind( _dSet, _tbName, _caption );

				// 2 shows the form owned by the base form, 1 shows it without an owner, and any
				// other value binds the table without showing the form.
				if( showMode==2 )
					Show( _baseForm );
				else
				if( showMode==1 )
					this.Show();
									
				log( kbn + KjString.str_End );
			}
			catch( Exception ex )
			{
				eLog( kbn + ex.ToString() );
			}
		}


		public string bind( System.Data.DataSet dSet, string tbName, string caption )
		{
			string kbn = "[bind]";
			string r;
			try
			{
				log( kbn + KjString.str_Enter );

				// 各カラムのスタイルは、_styleFileで読み込む
				r = InitializeComponent_dGrid( tbName, caption );
				if( r.StartsWith( "NG:" ) )
				{
					eLog( kbn + r );
					return r;
				}
				// Binding happens after the table style has been added, so the style whose
				// MappingName matches tbName formats the columns.
				dataGrid1.DataSource = dSet.Tables[tbName];
				log( kbn + KjString.str_End );
				r = "OK:";
			}
			catch( Exception ex )
			{
				eLog( kbn + ex.ToString() );
				r = "NG:" + ex.ToString();
			}

			return r;
		}

		// ------------------------
		// データグリッドイベント
		// ------------------------
		private void dataGrid1_MouseDown(
			object sender, System.Windows.Forms.MouseEventArgs e)
		{
			string kbn = "[dataGrid1_MouseDown]";
			KjDataGrid	grid		= sender as KjDataGrid;
			DataGrid.HitTestInfo hti = grid.HitTest( e.X, e.Y ); ///	KjDataGridに関する話！
			DataGrid.HitTestType t = hti.Type;
	
			switch( t )
			{
			case DataGrid.HitTestType.None:
				log( kbn + " バックグランド" );
				break;

			case DataGrid.HitTestType.Cell:
				log( kbn + " Row(行)=" + hti.Row + " Col(列)=" + hti.Column + "のセル" );

				// Clicking the same cell again does not refresh the text boxes. The position is
				// recorded either way.
				if( hti.Row != dGrid1_row || hti.Column != dGrid1_col )
				{
					showCellContents( grid, hti ); ///KjDataGridに関する話！
				}
				dGrid1_row = hti.Row;
				dGrid1_col = hti.Column;
				break;

			case DataGrid.HitTestType.ColumnHeader:
				log( kbn + " Colヘッダ " + hti.Column );
				break;

			case DataGrid.HitTestType.RowHeader:
				log( kbn + " Rowヘッダ " + hti.Row );
				break;

			case DataGrid.HitTestType.ColumnResize:
				log( kbn + " 列" + hti.Column + "の境界線" );
				break;

			case DataGrid.HitTestType.RowResize:
				log( kbn + " 行" + hti.Row + "の境界線" );
				break;

			case DataGrid.HitTestType.Caption:
				log( kbn + " キャプション" );
				break;

			case DataGrid.HitTestType.ParentRows:
				log( kbn + " 親行セクション" );
				break;

			default:
				break;
			}
		}

		private void showCellContents( KjDataGrid grid, System.Windows.Forms.DataGrid.HitTestInfo hti )
		{
			string kbn = "[showCellContents]";
			try
			{
				log( kbn + KjString.str_Enter );
				// in KjDataGridClass.cs		
				object v = grid[hti.Row, hti.Column ];
				// A null cell leaves the text boxes showing the previous cell.
				if( v == null ) return; // nullは何もなしね！

				dataGridWrapper obj1 = new dataGridWrapper( grid, _tbName );
				string name = obj1.getColumnMappingName( hti.Column );
				string label = obj1.getColumnHeaderText( hti.Column );
				// Looks up the column type by the column's mapping name. A name missing from
				// _clmData gives a null type, and convertToString returns "" for it.
				string type = _clmData[name] as string;
				log( kbn + " name=" + name + " type=" + type );
				textBox1.Text = convertToString( v, type );
				// Shows the header label with the mapping name in brackets, for example "Price
				// (price)".
				textBox3.Text = label + " (" + name + ")";


				// Treats the first column name as the key column and shows that column's value
				// from the clicked row in textBox2.
				string keyName	= _clmName.getTop( false );
				int    idx		= obj1.getColumnIndex( keyName ); // primary key
				v 				= grid[hti.Row, idx ];
				textBox2.Text	= convertToString( v, _clmData[keyName] as string );
				log( kbn + KjString.str_End );
			}
			catch
			{
			}
		}

		private string convertToString( object v, string type )
		{
			try
			{
				if( v == null ) return "";
				// Only the string, Int32 and Int64 type names produce text. Any other type, or a
				// value whose boxed type does not match its type name (such as a long in an Int32
				// column), gives "".
				if( type.Equals( KjDataSet.TypeStr_String, StringComparison.OrdinalIgnoreCase ) )
				{
					string x = v as string;
					if( x == null ) 	return "";
					return x;
				}
				else
				if( type.Equals( KjDataSet.TypeStr_Int32, StringComparison.OrdinalIgnoreCase ) )
				{
					int x = 0;
					try
					{
						x = (int)v;
					}
					catch
					{
						return "";
					}
					return x.ToString();
				}
				else
				if( type.Equals( KjDataSet.TypeStr_Int64, StringComparison.OrdinalIgnoreCase ) )
				{
					long x = 0;
					try
					{
						x = (long)v;
					}
					catch
					{
						return "";
					}
					return x.ToString();
				}
				else
					return "";
			}
			catch
			{
			}
				return "";
		}

		private void dataGrid1_ColumnKeyDown(
			object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			// Both the CLOSE and Cancel buttons are wired to this handler.
			this.Close();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the designer's components, which include the tooltip.
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.textBox3 = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBox1.BackColor = System.Drawing.Color.Azure;
			this.textBox1.Location = new System.Drawing.Point(3, 262);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBox1.Size = new System.Drawing.Size(364, 93);
			this.textBox1.TabIndex = 11;
			this.toolTip1.SetToolTip(this.textBox1, "Cell Value: 選択されたセルの値");
			// 
			// textBox2
			// 
			this.textBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBox2.BackColor = System.Drawing.Color.Honeydew;
			this.textBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox2.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.textBox2.Location = new System.Drawing.Point(3, 225);
			this.textBox2.Name = "textBox2";
			this.textBox2.ReadOnly = true;
			this.textBox2.Size = new System.Drawing.Size(436, 13);
			this.textBox2.TabIndex = 10;
			this.textBox2.TabStop = false;
			this.toolTip1.SetToolTip(this.textBox2, "プライマリキーの値");
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.Location = new System.Drawing.Point(370, 319);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(70, 37);
			this.button1.TabIndex = 21;
			this.button1.Text = "CLOSE";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button2_Click);
			// 
			// button2
			// 
			this.button2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button2.BackColor = System.Drawing.Color.MistyRose;
			this.button2.Location = new System.Drawing.Point(370, 292);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(70, 23);
			this.button2.TabIndex = 20;
			this.button2.Text = "Cancel";
			this.button2.UseVisualStyleBackColor = false;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// textBox3
			// 
			this.textBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBox3.BackColor = System.Drawing.Color.Azure;
			this.textBox3.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox3.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.textBox3.Location = new System.Drawing.Point(4, 246);
			this.textBox3.Name = "textBox3";
			this.textBox3.ReadOnly = true;
			this.textBox3.Size = new System.Drawing.Size(360, 13);
			this.textBox3.TabIndex = 22;
			this.textBox3.TabStop = false;
			this.toolTip1.SetToolTip(this.textBox3, "プライマリキーの値");
			// 
			// Form17_dataSetView
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Honeydew;
			this.ClientSize = new System.Drawing.Size(442, 357);
			this.Controls.Add(this.textBox3);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.textBox1);
			this.Name = "Form17_dataSetView";
			this.Text = "Form15_dataSetView";
			this.Load += new System.EventHandler(this.Form15_dataSetView_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
