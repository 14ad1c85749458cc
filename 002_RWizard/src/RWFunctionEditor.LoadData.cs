/*
 * Loads a data file into the function editor's grid and column metadata, and builds the R command
 * that loads the same data in a generated script. Results are cached in NamesAndValuesHT by path,
 * so a repeat load of an unchanged file restores the stored grid, lists and filter settings
 * instead of reading the file again. On a cache miss the file extension picks a loader.
 * Shapefiles, Excel workbooks and RData files are read in R, written to a temporary CSV and loaded
 * through a recursive call that takes the .csv path. Every load ends by binding the first matching
 * data argument's textbox to the loaded object's name and storing a new cache entry.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
namespace RWizard
{
	public partial class RWFunctionEditor : System.Windows.Forms.Form
	{
		/// <summary>
		/// DataWithFilter is tried as a cache key before the data file path. WithFilter is set to
		/// true whenever that key is present, even if the entry turns out to be stale.
		/// ApplySavedFilter is only written on a cache hit.
		/// </summary>
		private void LoadDataFile(string DataFileName, bool GeneratePreCommand2, ref bool ApplySavedFilter, string DataWithFilter, 
                                  ref bool WithFilter)
		{
			// The three metadata collections start empty for every load; each branch below either
			// fills them or leaves them empty.
			NewDataGridView();
            DataColumNames = new ArrayList();
            ColumnValues = new List<HashSet<string>>();
            IsNumeric = new List<bool>();
            // Recorded in the cache entry as the argument bound to the data; they stay empty when
            // no textbox matches a data argument.
            string VariableName = "";
            string ValueOfVariable = "";

			ShowWait();

			textBoxDataFile.Text=DataFileName;
            // Any text view from an earlier load is removed before the grid is shown again.
            if (RTBTxtData!=null)
            { 
                RTBTxtData.Hide();
                RTBTxtData.Dispose();
                RTBTxtData=null;
            }

            // Captured before slashes are normalised: its full path and write time go into the
            // cache entry built at the end.
            FileInfo fi1 = new FileInfo(DataFileName);
           
			// Forward slashes let the path be placed inside R string literals, where a backslash
			// would act as an escape. They also keep the cache key uniform, so "C:\d\x.csv" and
			// "C:/d/x.csv" map to the same entry.
			DataFileName=DataFileName.Replace('\\','/');

			bool LoadFromHastTable=false;

			VariableNamesAndValues NamesAndValues2;

            WithFilter=false;

            string HashKey = DataWithFilter;

            // An entry counts as fresh only while the file it was built from has not been written
            // since the stored LastModified time. A newer write time forces a full reload.
            if (NamesAndValuesHT.Contains(HashKey))
            {
                WithFilter = true;
                NamesAndValues2 = (VariableNamesAndValues)NamesAndValuesHT[HashKey];
                FileInfo fi2 = new FileInfo(NamesAndValues2.FileName);
                if (fi2.LastWriteTimeUtc > NamesAndValues2.LastModified)
                    LoadFromHastTable = false;
                else LoadFromHastTable = true;
            }

            // HashKey stays on DataWithFilter only when that entry was fresh; otherwise it falls
            // back to the normalised file path. The block below reads whichever key won.
            if (!LoadFromHastTable)
            {
                HashKey = DataFileName;
                if (NamesAndValuesHT.Contains(HashKey))
                {
                    NamesAndValues2 = (VariableNamesAndValues)NamesAndValuesHT[HashKey];
                    FileInfo fi2 = new FileInfo(NamesAndValues2.FileName);
                    if (fi2.LastWriteTimeUtc > NamesAndValues2.LastModified)
                        LoadFromHastTable = false;
                    else LoadFromHastTable = true;
                }
            }
			if (LoadFromHastTable)
			{
				NamesAndValues2=(VariableNamesAndValues)NamesAndValuesHT[HashKey];
				CurrentVariableNamesAndValues=NamesAndValues2;
                ApplySavedFilter = NamesAndValues2.ApplyFilter;
				
				// Copied item by item, so later edits to the form's lists and sets do not change
				// the cached entry.
				DataColumNames=new ArrayList();
				foreach (string x in NamesAndValues2.DataColumNames)
					DataColumNames.Add(x);
				ColumnValues=new List<HashSet<string>>();
				foreach (HashSet<string> x in NamesAndValues2.ColumnValues)
				{
					HashSet<string> Aux=new HashSet<string>();
					foreach (string x1 in x)
						Aux.Add(x1);
					ColumnValues.Add(Aux);
				} 
				IsNumeric=new List<bool>();
				foreach (bool v in NamesAndValues2.IsNumeric)
					IsNumeric.Add(v);

				FilterDataFile=NamesAndValues2.FilterDataFile;
				FilterSeparator=NamesAndValues2.FilterSeparator;
				FilterDataHeader=NamesAndValues2.FilterDataHeader;
				FilterDataFill=NamesAndValues2.FilterDataFill;
				FilterLatin=NamesAndValues2.FilterLatin ;
                FilterDataTxtIsTab = NamesAndValues2.FilterDataTxtIsTab;
				DATAName=NamesAndValues2.DATAName;
				CVSData=NamesAndValues2.IsCSVData;
				bool VariableNameFound = false;
				// Text boxes tagged with a string are skipped. The rest carry an object array
				// whose first item is an RFunctionArg. Only the first text box that matches the
				// first listed data argument receives the cached value, because both loops break
				// on a match.
				foreach (string s1 in DataArgs)
				{
					foreach (TextBox tb in TextBoxes)
					{
						if (tb.Tag is string) continue;
						object[] os=(object[])tb.Tag;
						RFunctionArg rfa=(RFunctionArg)os[0];
						if (rfa.Name==s1)
						{
							tb.Text=NamesAndValues2.DataValue;
                            AssigneNewValue(rfa.Name, NamesAndValues2.DataValue);
							VariableNameFound=true;
							break;
						}
					}
					if (VariableNameFound) break;
				}
				
				// The cached grid control replaces the current one, so its layout, parent and
				// handlers must be set again. Removing the header-click handler before adding it
				// keeps a single subscription when the same grid is restored more than once.
				dataGridView111.Hide();
				dataGridView111 = NamesAndValues2.DGV;
				dataGridView111.Name = "dataGridView1";
				dataGridView111.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
				dataGridView111.TabIndex = 6;
				dataGridView111.Location = new System.Drawing.Point(8, 38);
				dataGridView111.RowHeadersWidth = 10;
				dataGridView111.CellEndEdit += new DataGridViewCellEventHandler(dataGridView1_CellEndEdit);
				dataGridView111.ColumnHeaderMouseClick -= new DataGridViewCellMouseEventHandler(dataGridView1_ColumnHeaderMouseClick);
				dataGridView111.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(dataGridView1_ColumnHeaderMouseClick);
                dataGridView111.Parent = panelDData;
                dataGridView111.Dock = DockStyle.Fill;

				dataGridView111.Show();
				dataGridView111.BringToFront();
				// A too-large entry with no rows comes from a load that kept only metadata, so the
				// label says nothing is shown. With rows present it says the grid is a partial
				// preview.
				if (NamesAndValues2.TooLarge)
				{
                    if (dataGridView111.Rows.Count == 0)
                    {
                        labelDataIncomplete.Text = "File too large to be displayed, but it has been loaded";
                    }
                    else
                    {
                        labelDataIncomplete.Text = "Data preview (file too large to show completely)";
                    }
                    labelDataIncomplete.Show();
					toolStripButtonSave.Enabled=false;
				}
				else
				{
					labelDataIncomplete.Hide();
					toolStripButtonSave.Enabled=true;
				}
				// The cached pre-command is restored only when the caller asks for one; otherwise
				// CommandPre keeps its current value.
				if (GeneratePreCommand2) CommandPre=NamesAndValues2.PreCommand;
			}
			else
			{
                FileInfo fi = new FileInfo(DataFileName);
                // An extension outside these cases loads nothing, but still reaches the caching
                // step after the switch.
                switch (fi.Extension.ToLowerInvariant())
				{
					case ".shp":
						dataGridView111.Rows.Clear();
						dataGridView111.Columns.Clear();

						string RandomFileName=System.IO.Path.GetRandomFileName()+".csv";
						string OutputFile=ProgramProperties.AppDataPath+"/"+RandomFileName;
						OutputFile = OutputFile.Replace('\\', '/');
						string DataFileName2 = DataFileName;
                        FileInfo fi2 = new FileInfo(DataFileName);
                        // The directory becomes the data source and the file name minus its last
                        // four characters becomes the layer. For example, "C:/maps/roads.shp"
                        // gives dsn "C:/maps" and layer "roads".
                        string ShapeCommand="data<-rgdal::readOGR(\"" + 
                                            fi2.DirectoryName.Replace("\\","/") + 
                                            "\" , layer=\"" + 
                                                fi2.Name.Substring(0,fi2.Name.Length-4) + "\")";
						List<string> ReadResult=RWizard.EvaluateIntern(ShapeCommand);

                        // The attribute table is held as table1. Its dim() result gives rows in
                        // item 0 and columns in item 1. Int32.Parse throws if either is not an
                        // integer, and that exception is not caught here.
                        List<string> TableResult = RWizard.EvaluateIntern("table1 <- data@data");
                        List<string> DimsResult = RWizard.EvaluateIntern("table1_dims <- dim(table1)");

                        string r1 = DimsResult[0];
                        int rows1 = Int32.Parse(r1);
                        string c1 = DimsResult[1];
                        int cols1 = Int32.Parse(c1);
                        // A table over either limit is not put in the grid. Only names, numeric
                        // flags and the distinct values of non-numeric columns are pulled from R.
                        if ((rows1 > ProgramProperties.DataLimitRows) ||
						(cols1 > ProgramProperties.DataLimitColumns))
						{
                            labelDataIncomplete.Text = "File too large to be displayed, but it has been loaded";
                            labelDataIncomplete.Show();
							DataColumNames.Clear();
							IsNumeric.Clear();
							ColumnValues.Clear();
							List<string> c1n=RWizard.EvaluateIntern("names(table1)");
							foreach(string s in c1n)
							{
								DataColumNames.Add(s);
							}
							
							c1n=RWizard.EvaluateIntern("sapply(table1, class)");
							foreach (string s in c1n)
							{
								// Only R classes numeric, double and integer count as numeric.
								// Factors, characters and logicals are treated as categorical and
								// get their value sets below.
								if ((s!="numeric") && (s!="double") && (s!="integer"))
									IsNumeric.Add(false);
								else IsNumeric.Add(true);
							}
									
							System.Console.WriteLine(c1n);
							
							// R columns are 1-based, so IsNumeric[i-1] pairs column i with its
							// class. Numeric columns get an empty set, which keeps ColumnValues
							// aligned with DataColumNames.
							for (int i=1;i<=cols1;i++)
							{	
									if (IsNumeric[i-1]){
										ColumnValues.Add(new HashSet<string>());
										continue;
									}

									c1n=RWizard.EvaluateIntern("columnDD <- as.character(na.exclude(unique(table1[,"+i.ToString()+"])))");
								System.Console.WriteLine(c1n);
								HashSet<string> vals=new HashSet<string>();
								foreach(string s in c1n)
									vals.Add(s);
								ColumnValues.Add(vals);
							}
						}
						else
						{
                            labelDataIncomplete.Hide();
                            // write.csv2 writes ';' separators with ',' decimals to match a comma
                            // decimal setting. The reload detects the separator itself.
                            if (ProgramProperties.DecimalSeparator == ",")
                            {
                                DimsResult = RWizard.EvaluateIntern("write.csv2(data@data , \"" + OutputFile + "\", row.names = FALSE)");
                            }
                            else
                            {
                                DimsResult = RWizard.EvaluateIntern("write.csv(data@data , \"" + OutputFile + "\", row.names = FALSE)");
                            }
							try
							{
								bool bab=true;
								// The recursive call takes the .csv path for the temporary file,
								// fills the grid and caches an entry under the temporary path. The
								// CommandPre it builds is overwritten just below.
								LoadDataFile(OutputFile,true, ref bab,OutputFile,ref WithFilter);
							}
							catch (Exception e2)
							{
								MessageBox.Show("Error loading data file.","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			
								HideWait();
								return;
							}
						}
						// Whichever branch ran above, the pre-command and DATAName refer to the
						// shapefile itself, and the argument is bound to the R object data.
						toolStripButtonSave.Enabled=false;
						dataGridView111.Tag=null;
						CommandPre="";
						textBoxDataFile.Text=DataFileName;
						CVSData=false;
						DATAName=DataFileName2;
						if (GeneratePreCommand2)
						{
							CommandPre=ShapeCommand;
						}
						bool VariableNameFound3=false;
						foreach (string s1 in DataArgs)
						{
							foreach (TextBox tb in TextBoxes)
							{
								if (tb.Tag is string) continue;
								object[] os=(object[])tb.Tag;
								RFunctionArg rfa=(RFunctionArg)os[0];
								if (rfa.Name==s1)
								{
									tb.Text="data";
									AssigneNewValue(s1,"data");
									VariableNameFound3=true;
									VariableName=s1;
									ValueOfVariable="data";
									VariableNameFound3=true;
									break;
								}
							}
							if (VariableNameFound3) break;
						}
						
						// The temporary CSV is only needed for the reload. A failed delete is
						// ignored.
						try
						{
							File.Delete(OutputFile);
						}
						catch(Exception Err1)
						{
							
						}
						toolStripButtonSave.Enabled=false;
						toolStripButtonSaveAs.Enabled=false;
						toolStripButtonFilter.Enabled=true;
						break;
					
					case ".xlsx":
						RWizard.EvaluateIntern2("library(XLConnect)");
						
						List<string> XlsxResult=RWizard.EvaluateIntern("wb <- loadWorkbook(\"" + DataFileName + "\")");

						// The header choice follows AppFn.DataHeader; with no AppFn the sheet is
						// read without a header row.
						bool HeadersFromData;
						if (AppFn != null)
						{
							HeadersFromData=AppFn.DataHeader ;
						}
						else HeadersFromData=false;
						
						if (HeadersFromData)
							XlsxResult=RWizard.EvaluateIntern("sheet <- readWorksheet(wb, sheet = 1,header=TRUE)");
						else  XlsxResult=RWizard.EvaluateIntern("sheet <- readWorksheet(wb, sheet = 1,header=FALSE)");

						string RandomFileName2=System.IO.Path.GetRandomFileName()+".csv";
						string OutputFile2=ProgramProperties.AppDataPath+"/"+RandomFileName2;
						OutputFile2 = OutputFile2.Replace('\\', '/');

						
                        if (ProgramProperties.DecimalSeparator == ",")
                        {
                            XlsxResult = RWizard.EvaluateIntern("write.csv2(sheet, \"" + OutputFile2 + "\", row.names = FALSE)");
                        }
                        else
                        {
                            XlsxResult = RWizard.EvaluateIntern("write.csv(sheet, \"" + OutputFile2 + "\", row.names = FALSE)");
                        }
                        // The grid is only reloaded when R actually produced the CSV; otherwise
                        // the grid and lists keep their earlier state.
                        if (File.Exists(OutputFile2))
						{
							try
							{
								bool fed=true;
								LoadDataFile(OutputFile2,GeneratePreCommand2, ref fed, OutputFile2,ref WithFilter);
							}
							catch (Exception e2)
							{
								MessageBox.Show("Error loading data file.","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			
								HideWait();
								return;
							}
						}
						if (GeneratePreCommand2)
						{
							// The generated script reads the sheet into data, not sheet, so it
							// matches the value bound to the argument below.
							CommandPre="library(XLConnect)"+Environment.NewLine+
									   "wb <- loadWorkbook(\"" + DataFileName + "\")"+Environment.NewLine;
							CommandPre+="data <- readWorksheet(wb, sheet = 1";
							if ((AppFn!=null) && AppFn.DataHeader)
                                CommandPre+=",header=TRUE";
                            else CommandPre+=",header=FALSE";
							CommandPre+=")"+Environment.NewLine;
						}
						bool VariableNameFound2=false;
						foreach (string s1 in DataArgs)
						{
							foreach (TextBox tb in TextBoxes)
							{
								if (tb.Tag is string) continue;
								object[] os=(object[])tb.Tag;
								RFunctionArg rfa=(RFunctionArg)os[0];
								if (rfa.Name==s1)
								{
									tb.Text="data";
									AssigneNewValue(s1,"data");
									VariableNameFound2=true;
									VariableName=s1;
									ValueOfVariable="data";
									break;
								}
							}
							if (VariableNameFound2) break;
						}
						FileModified=false;
						// When no argument takes the data, CreateUsingStatement is raised instead.
						if (!VariableNameFound2) CreateUsingStatement=true;
						break;
					case ".rdata":
						dataGridView111.Rows.Clear();
						dataGridView111.Columns.Clear();

						string RandomFileName3=System.IO.Path.GetRandomFileName()+".csv";
						string OutputFile3=ProgramProperties.AppDataPath+"/"+RandomFileName3;
						OutputFile3 = OutputFile3.Replace('\\', '/');
						string DataFileName3 = DataFileName;

						// R's load() returns the names of the objects it restored. Only the first
						// name is used as the data object and as DATAName.
						List<string> LoadResult=RWizard.EvaluateIntern("load(\"" + DataFileName + "\")");
						string DataObjName=LoadResult[0];
						DATAName=DataObjName;
						List<string> RResult=new List<string>();
						RResult=RWizard.EvaluateIntern("table1_dims <- dim(" + DataObjName + ")");

                        string r2 = RResult[0];
                        int rows2 = Int32.Parse(r2);
                        string c2 = RResult[1];
                        int cols2 = Int32.Parse(c2);
                        
						if ((rows2 > ProgramProperties.DataLimitRows) ||
							(cols2 > ProgramProperties.DataLimitColumns))
						{
                            labelDataIncomplete.Text = "Data preview (file too large to show completely)";
                            labelDataIncomplete.Show();
							toolStripButtonSave.Enabled=false;

							DataColumNames.Clear();
							IsNumeric.Clear();
							ColumnValues.Clear();
							// The preview is capped just under the row limit and at the column
							// limit, each no larger than the object. With DataLimitRows 1000 and
							// 5000 rows, rs is 999; with 500 rows, rs is 500.
							int rs=ProgramProperties.DataLimitRows-1;
							if (rs>rows2) rs=rows2;
							int cs=ProgramProperties.DataLimitColumns;
							if (cs>cols2) cs=cols2;

							// Builds a command such as "dataSubset <- obj[c(1:999),c(1:50)]",
							// which takes a top-left block of the object for display.
							string command=("dataSubset <- "+DataObjName)+
								"[c(1:"+rs.ToString()+"),"+
								"c(1:"+cs.ToString()+
								")]";
							RResult=RWizard.EvaluateIntern(command);
							if (ProgramProperties.DecimalSeparator == ",")
							{
								RResult = RWizard.EvaluateIntern("write.csv2(dataSubset, \"" + OutputFile3 + "\", row.names = FALSE)");
							}
							else
							{
								RResult = RWizard.EvaluateIntern("write.csv(dataSubset, \"" + OutputFile3 + "\", row.names = FALSE)");
							}
							
							try
							{
								bool bab=true;
								LoadDataFile(OutputFile3, GeneratePreCommand2, ref bab, OutputFile3,ref WithFilter);
							}
							catch (Exception e2)
							{
								MessageBox.Show("Error loading data file.","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
								HideWait();
								return;
							}
							// Column metadata is taken from the full object rather than the
							// subset, so names and value sets cover every column and row.
							if (HasVarParameter)
							{
								DataColumNames.Clear();
								IsNumeric.Clear();
								ColumnValues.Clear();
								RResult=RWizard.EvaluateIntern("names(" + DataObjName + ")");
								foreach(string s in RResult)
								{
									DataColumNames.Add(s);
								}
								
								RResult=RWizard.EvaluateIntern("sapply(" + DataObjName + ", class)");
								foreach (string s in RResult)
								{
									if ((s!="numeric") && (s!="double") && (s!="integer"))
										IsNumeric.Add(false);
									else IsNumeric.Add(true);
								}
									
								System.Console.WriteLine(RResult);
							
								for (int i=1;i<=cols2;i++)
								{	
									if (IsNumeric[i-1]){
										ColumnValues.Add(new HashSet<string>());
										continue;
									}
									RResult=RWizard.EvaluateIntern("columnDD <- as.character(na.exclude(unique(" + DataObjName + "[," +
										i.ToString()+"])))");
									
									System.Console.WriteLine(RResult);
									
									HashSet<string> vals=new HashSet<string>();
									foreach(string s in RResult)
										vals.Add(s);
									ColumnValues.Add(vals);
								}
							}
							else
							{
								// Without a variable parameter, the filter source is the original
								// RData path, with ';' as the separator.
								FilterDataFile=DataFileName;
								FilterSeparator=';';
							}
						}
						else
						{
							labelDataIncomplete.Hide();
							if (ProgramProperties.DecimalSeparator == ",")
							{
								RResult = RWizard.EvaluateIntern("write.csv2(" + DataObjName + ", \"" + 
									OutputFile3 + "\", row.names = FALSE)");
							}
							else
							{
								RResult = RWizard.EvaluateIntern("write.csv(" + DataObjName + ", \"" + 
									OutputFile3 + "\", row.names = FALSE)");
							}
							try
							{
								bool fs=true;
								LoadDataFile(OutputFile3,true, ref fs,OutputFile3,ref WithFilter);
							}
							catch (Exception e2)
							{
								MessageBox.Show("Error loading data file.","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			
								HideWait();
								return;
							}
							// The whole object fits, so after reloading the CSV copy, Save is
							// enabled and the grid is not tied to a source file.
							toolStripButtonSave.Enabled=true;
							dataGridView111.Tag=null;
							CommandPre="";
							textBoxDataFile.Text=DataFileName;
						}
						HideWait();

						CVSData=false;
						//look if the argument in the function is there, put the output object there if yes

						if (GeneratePreCommand2)
						{
							CommandPre="load(\"" + DataFileName3 + "\"" ;
							CommandPre+=")";
						}
						bool VariableNameFound4=false;
						foreach (string s1 in DataArgs)
						{
							foreach (TextBox tb in TextBoxes)
							{
								if (tb.Tag is string) continue;
								object[] os=(object[])tb.Tag;
								RFunctionArg rfa=(RFunctionArg)os[0];
								if (rfa.Name==s1)
								{
	
									// The argument receives the loaded object's own name, with
									// "data" used only when that name is blank.
									string valueTxt=DATAName;
									if (string.IsNullOrWhiteSpace(valueTxt)) valueTxt="data";
									tb.Text=valueTxt;
									AssigneNewValue(s1,valueTxt);
									
									VariableNameFound4=true;
									VariableName=s1;
									ValueOfVariable=valueTxt;
									break;
								}
							}
							if (VariableNameFound4) break;
						}
						try
						{
							File.Delete(OutputFile3);
						}
						catch(Exception Err1)
						{
							
						}
						toolStripButtonFilter.Enabled=true;
						textBoxDataFile.Text=DataFileName;
						break;
					
					case ".csv":
						char Sep;
						char DecimalChar;
						int quota ;
						// The separator, decimal character and quoting are detected from the file.
						// The separator is also kept for filtering.
						Helper.DetermineSeparator(DataFileName, "", out Sep, out DecimalChar, out quota);
                        FilterSeparator = Sep;
						int ColumnStart=-1;
						int ColumnEnd=-1;
						if (AppFn!=null)
						{
							ColumnStart=AppFn.StartColumn;
							ColumnEnd=AppFn.EndColumn;
						}
						bool IsReadableFile=true;
						// Files over 250,000,000 bytes skip the grid entirely. IsReadableFile
						// stays true, so they take the metadata path below.
						if (fi1.Length>2.5E+8)
						{
                            labelDataIncomplete.Text = "File too large to show";
						}
                        else
                        {
                            IsReadableFile = Helper.LoadCSVDataFile(dataGridView111, DataFileName, DecimalChar, Sep, 
                                ColumnStart, ColumnEnd, out DataColumNames, out ColumnValues, out IsNumeric);
                            labelDataIncomplete.Text = "Data preview (file too large to show completely)";
                        }
						// A true result here, including the size case above, is handled as a
						// partial preview with Save disabled. False means the grid holds the file,
						// Save is enabled, and the grid's Tag records the path.
						if (IsReadableFile)
						{
							toolStripButtonSaveAs.Enabled=false;
							toolStripButtonSave.Enabled=false;
							labelDataIncomplete.Show();
							string DataLoadCommand2="";
							bool HeaderValue=true;
							if (AppFn!=null)
								HeaderValue=AppFn.DataHeader;
							bool Encoding=true;

							DataColumNames.Clear();
							IsNumeric.Clear();
							ColumnValues.Clear();

							if (HasVarParameter)
							{	
								// A comma separator uses read.csv. Any other separator uses
								// read.csv2, R's ';'-separated, ','-decimal reader.
								if (Sep==',')
									DataLoadCommand2 = "data<-read.csv(\"" + DataFileName + "\",";
								else
									DataLoadCommand2 = "data<-read.csv2(\"" + DataFileName + "\",";
								if (HeaderValue)
									DataLoadCommand2+="header=TRUE";
								else
									DataLoadCommand2+="header=FALSE"	;
								// Encoding is fixed to true, so the latin1 argument is always
								// added.
								if (Encoding)
									DataLoadCommand2+=",encoding=\"latin1\"";

								DataLoadCommand2+=")";
								RWizard.EvaluateIntern2(DataLoadCommand2);
								List<string> roV2=RWizard.EvaluateIntern("table1_dims <- dim(data)");
								string r3 = roV2[0];
								int rows3 = Int32.Parse(r3);
								string c3 = roV2[1];
								int cols3 = Int32.Parse(c3);

								DataColumNames.Clear();
								IsNumeric.Clear();
								ColumnValues.Clear();
								List<string> ov2=RWizard.EvaluateIntern("names(data)");
								foreach(string s in ov2)
								{
									DataColumNames.Add(s);
								}
								
								ov2=RWizard.EvaluateIntern("sapply(data, class)");
								foreach (string s in ov2)
								{
									if ((s!="numeric") && (s!="double") && (s!="integer"))
										IsNumeric.Add(false);
									else IsNumeric.Add(true);
								}
							
								for (int i=1;i<=cols3;i++)
								{
										if (IsNumeric[i-1]){
											ColumnValues.Add(new HashSet<string>());
											continue;
										}
										ov2=RWizard.EvaluateIntern("columnDD <- as.character(na.exclude(unique(data[,"+i.ToString()+"])))");
										System.Console.WriteLine(ov2);
										HashSet<string> vals=new HashSet<string>();
										foreach(string s in ov2)
											vals.Add(s);
										ColumnValues.Add(vals);
								}
							}
							else
							{
								// Without a variable parameter, no R read happens. Only the
								// settings needed to read the file later for filtering are kept.
								FilterDataFile=DataFileName;
								FilterDataHeader=HeaderValue;
								FilterDataFill=true;
								FilterLatin=Encoding;
							}
						}
						else
						{
							labelDataIncomplete.Hide();
							toolStripButtonSave.Enabled=true;
							toolStripButtonSaveAs.Enabled=true;
							dataGridView111.Tag=DataFileName;
						}
						// The pre-command is built on its own, so it is produced even when the
						// grid path above skipped the R read.
						if (GeneratePreCommand2)
						{
							CommandPre="";
							bool HeaderValue=true;
							if (AppFn!=null)
								HeaderValue=AppFn.DataHeader;
							bool Encoding=true;
							if (Sep==','){
								CommandPre = "data<-read.csv(\"" + DataFileName + "\",";
							}
							else
								CommandPre = "data<-read.csv2(\"" + DataFileName + "\",";
							if (HeaderValue)
								CommandPre+="header=TRUE";
							else
								CommandPre+="header=FALSE"	;
							if (Encoding)
								CommandPre+=",encoding=\"latin1\"";

							CommandPre+=")";
						}
						bool VariableNameFound=false;
						foreach (string s1 in DataArgs)
						{
							foreach (TextBox tb in TextBoxes)
							{
								if (tb.Tag is string) continue;
								object[] os=(object[])tb.Tag;
								RFunctionArg rfa=(RFunctionArg)os[0];
								if (rfa.Name==s1)
								{
									tb.Text="data";
									AssigneNewValue(s1,"data");
									VariableNameFound=true;
									VariableName=s1;
									ValueOfVariable="data";
									break;
								}
							}
							if (VariableNameFound) break;
						}
						FileModified=false;
						if (!VariableNameFound) CreateUsingStatement=true;
						toolStripButtonFilter.Enabled=true;
						break;
					case ".txt":
						// Only the first four lines are sampled to guess the layout. With an empty
						// sample, IsTxtOK stays true and the tab path is tried.
						List<string> Lines=Helper.ReadTextFileXLines(DataFileName, 4);
						bool IsTxtOK=true;
						bool IsSpaceSeparated=false;
                        bool IsReadableFile2;
						int colCurrentMode=-1;
						// Tab layout is accepted when every sampled line splits into the same
						// number of fields, with more than one field. For example, "a\tb\tc"
						// followed by "1\t2\t3" gives 3 fields each and passes.
						for (int j=0;j<Lines.Count;j++)
						{	
							List<string> columns=Helper.Split(Lines[j],'\t');
							if (colCurrentMode==-1)  
							{	
								if (columns.Count==1)							
								{
									IsTxtOK=false;
									break;
								}
								colCurrentMode=columns.Count;
							}
							else
							{
								if (columns.Count!=colCurrentMode)
								{
									IsTxtOK=false;
									break;
								}
							}
						}
						if (IsTxtOK)
						{
							IsReadableFile2=Helper.LoadCSVDataFile(dataGridView111, DataFileName, '.', '\t' , 
								-1 , -1, out DataColumNames, out ColumnValues , out IsNumeric);
							if (IsReadableFile2)
							{	
								toolStripButtonSaveAs.Enabled=false;
								toolStripButtonSave.Enabled=false;
								labelDataIncomplete.Text = "Data preview (file too large to show completely)";
								labelDataIncomplete.Show();
								string DataLoadCommand2="";
								bool HeaderFlag=true;
								if (AppFn!=null)
									HeaderFlag=AppFn.DataHeader;
								bool Encoding=true;

								DataColumNames.Clear();
								IsNumeric.Clear();
								ColumnValues.Clear();
								if (HasVarParameter)
								{	
									DataLoadCommand2 = "data<-read.table(\"" + DataFileName + "\",";
									if (HeaderFlag)
										DataLoadCommand2+="header=TRUE";
									else
										DataLoadCommand2+="header=FALSE"	;
									if (Encoding)
										DataLoadCommand2+=",encoding=\"latin1\"";
									// Tab files need an explicit sep; the space-separated read
									// below relies on read.table's default whitespace splitting.
									DataLoadCommand2+=",sep = \"\\t\"";

									DataLoadCommand2+=")";
									RWizard.EvaluateIntern2(DataLoadCommand2);
									List<string> roV=RWizard.EvaluateIntern("table1_dims <- dim(data)");
									string r4 = roV[0];
									int rows4 = Int32.Parse(r4);
									string c4 = roV[1];
									int cols4 = Int32.Parse(c4);

									DataColumNames.Clear();
									IsNumeric.Clear();
									ColumnValues.Clear();
									List<string> ov=RWizard.EvaluateIntern("names(data)");
									foreach(string s in ov)
									{
										DataColumNames.Add(s);
									}
								
									ov=RWizard.EvaluateIntern("sapply(data, class)");
									foreach (string s in ov)
									{
										if ((s!="numeric") && (s!="double") && (s!="integer"))
											IsNumeric.Add(false);
										else IsNumeric.Add(true);
									}
									
									System.Console.WriteLine(ov);
							
									for (int i=1;i<=cols4;i++)
									{								
											if (IsNumeric[i-1]){
												ColumnValues.Add(new HashSet<string>());
												continue;
											}
											ov=RWizard.EvaluateIntern("columnDD <- "+
												"as.character(na.exclude(unique(data[,"+i.ToString()+"])))");
											System.Console.WriteLine(ov);
											HashSet<string> vals=new HashSet<string>();
											foreach(string s in ov)
												vals.Add(s);
											ColumnValues.Add(vals);
									}
								}
								else
								{
										FilterDataFile=DataFileName;
										FilterSeparator=';';
										FilterDataHeader=HeaderFlag;
										FilterDataFill=true;
										FilterLatin=Encoding;
										// Records that the saved filter source is tab-separated;
										// the space-separated branch sets this to false.
										FilterDataTxtIsTab=true;
								}
							}
							else
							{
								labelDataIncomplete.Hide();
								toolStripButtonSave.Enabled=true;
								toolStripButtonSaveAs.Enabled=true;
							}
						}
						
						// When the tab check fails, the same field-count test is run with spaces.
						// If both fail, nothing is loaded, but the argument is still bound to data
						// below.
						if (!IsTxtOK) 
						{
							IsSpaceSeparated=true;
							int ColsFirst=-1;
							for (int j=0;j<Lines.Count;j++)
							{	
								List<string> columns=Helper.Split(Lines[j],' ');
								if (ColsFirst==-1)
								{
									if (columns.Count==1)							
									{
										IsSpaceSeparated=false;
										break;
									}
									ColsFirst=columns.Count;
								}
								else
								{
									if (columns.Count!=ColsFirst)
									{
										IsSpaceSeparated=false;
										break;
									}
								}
							}
						}
						if (IsSpaceSeparated)
						{
							IsReadableFile2=Helper.LoadCSVDataFile(dataGridView111, DataFileName, '.', ' ' , 
								-1, -1, out DataColumNames, out ColumnValues , out IsNumeric);
							if (IsReadableFile2)
							{
								DataColumNames.Clear();
								IsNumeric.Clear();
								ColumnValues.Clear();
								toolStripButtonSaveAs.Enabled=false;
								toolStripButtonSave.Enabled=false;
                                labelDataIncomplete.Text = "Data preview (file too large to show completely)";
                                labelDataIncomplete.Show();
								string DataLoadCommand2="";
								bool HeaderFlag=true;
								if (AppFn!=null)
									HeaderFlag=AppFn.DataHeader;
								bool Encoding=true;
								if (HasVarParameter)
								{	
									DataLoadCommand2 = "data<-read.table(\"" + DataFileName + "\",";
									if (HeaderFlag)
										DataLoadCommand2+="header=TRUE";
									else
										DataLoadCommand2+="header=FALSE"	;
									if (Encoding)
										DataLoadCommand2+=",encoding=\"latin1\"";

									DataLoadCommand2+=")";
									RWizard.EvaluateIntern2(DataLoadCommand2);
									List<string> roV=RWizard.EvaluateIntern("table1_dims <- dim(data)");
									string r5 = roV[0];
									int rows5 = Int32.Parse(r5);
									string c5 = roV[1];
									int cols5 = Int32.Parse(c5);

									DataColumNames.Clear();
									IsNumeric.Clear();
									ColumnValues.Clear();
									List<string> ov=RWizard.EvaluateIntern("names(data)");
									foreach(string s in ov)
									{
										DataColumNames.Add(s);
									}
								
									ov=RWizard.EvaluateIntern("sapply(data, class)");
									foreach (string s in ov)
									{
										if ((s!="numeric") && (s!="double") && (s!="integer"))
											IsNumeric.Add(false);
										else IsNumeric.Add(true);
									}
									
									System.Console.WriteLine(ov);
							
									for (int i=1;i<=cols5;i++)
									{								
											if (IsNumeric[i-1]){
												ColumnValues.Add(new HashSet<string>());
												continue;
											}
											ov=RWizard.EvaluateIntern("columnDD <- as.character(na.exclude(unique(data[,"+i.ToString()+"])))");
											System.Console.WriteLine(ov);
											HashSet<string> vals=new HashSet<string>();
											foreach(string s in ov)
												vals.Add(s);
											ColumnValues.Add(vals);
									}
								}
								else
								{
									FilterDataFile=DataFileName;
									FilterSeparator=';';
									FilterDataHeader=HeaderFlag;
									FilterDataFill=true;
									FilterLatin=Encoding;
                                    FilterDataTxtIsTab = false;
								}
							}
							else
							{
								labelDataIncomplete.Hide();
								toolStripButtonSave.Enabled=true;
								toolStripButtonSaveAs.Enabled=true;
							}
						}

						if (GeneratePreCommand2)
						{
							// header=TRUE is written only when set, since read.table defaults to
							// no header. The tab separator is added only for files that passed the
							// tab check.
							CommandPre="data<-read.table(\"" + DataFileName + "\"";
							if ((AppFn!=null) && AppFn.DataHeader)
								CommandPre+=",header=TRUE";
							if (IsTxtOK)
								CommandPre+=",sep = \"\\t\"";
							CommandPre+=")";
						}
						bool VariableNameFound5=false;
						foreach (string s1 in DataArgs)
						{
							foreach (TextBox tb in TextBoxes)
							{
								if (tb.Tag is string) continue;
								object[] os=(object[])tb.Tag;
								RFunctionArg rfa=(RFunctionArg)os[0];
								if (rfa.Name==s1)
								{
									tb.Text="data";
									AssigneNewValue(s1,"data");
									VariableNameFound5=true;
									VariableName=s1;
									ValueOfVariable="data";
									break;
								}
							}
							if (VariableNameFound5) break;
						}
						FileModified=false;
						if (!VariableNameFound5) CreateUsingStatement=true;
						toolStripButtonFilter.Enabled=true;
						break;
					
					case ".asc":
						dataGridView111.Rows.Clear();
						dataGridView111.Columns.Clear();

						DataFileName=DataFileName.Replace('\\','/');
						// The previous DATAName is kept so it can be compared once LoadASCDataFile
						// has run. A differing value raises GeneratePreCommandDataLoad.
						string DATAName2=DATAName;
						try
						{
							LoadASCDataFile(DataFileName,GeneratePreCommand2);
						}
						catch (Exception err1)
						{
							MessageBox.Show("Error loading data file.","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			
							HideWait();
							return;
						}
						if (DataFileName!=DATAName2)
							GeneratePreCommandDataLoad=true;
						// For raster files, argument binding happens only when a pre-command is
						// requested.
						if (GeneratePreCommand2) 
						{
							CommandPre="data<-raster(\""+DataFileName+ "\")";
							bool VariableNameFound6=false;
							// Unlike the other branches there is no break, so every text box
							// matching any data argument is set to data.
							foreach (string s1 in DataArgs)
							{
								foreach (TextBox tb in TextBoxes)
								{
									if (tb.Tag is string) continue;
									object[] os=(object[])tb.Tag;
									RFunctionArg rfa=(RFunctionArg)os[0];
									if (rfa.Name==s1)
									{
										tb.Text="data";
										AssigneNewValue(s1,"data");
										VariableNameFound6=true;
										VariableName=s1;
										ValueOfVariable="data";
									}
								}
							}
							FileModified=false;
							if (!VariableNameFound6) CreateUsingStatement=true;
						}
						
						textBoxDataFile.Text=DataFileName;
						// Filtering is disabled for raster data.
						toolStripButtonFilter.Enabled=false;
						break;
				}

				// The entry stores the full path and the write time captured at the start; later
				// lookups compare these against the file to decide freshness. The lists and grid
				// are passed as the current objects.
				VariableNamesAndValues NamesAndValues1 = new VariableNamesAndValues(
					
					fi1.FullName,
					DataColumNames, ColumnValues, IsNumeric, 
					dataGridView111, 
					VariableName, ValueOfVariable,
					FilterDataFile, FilterSeparator, FilterDataHeader, FilterDataFill, FilterLatin, 
                    FilterDataTxtIsTab, CommandPre, fi1.LastWriteTimeUtc, DATAName, CVSData);
				// Whether the label is showing marks the entry as too large. This is what a later
				// cache hit uses to choose its label text and to disable Save.
				if (labelDataIncomplete.Visible)
					NamesAndValues1.TooLarge=true;

				// Keyed by the normalised path, so loading the same unchanged file again takes the
				// cache path above. Recursive loads add their own entries under their temporary
				// paths.
				NamesAndValuesHT[DataFileName]=NamesAndValues1;
				CurrentVariableNamesAndValues=NamesAndValues1;
			}
			// Also reached at the end of each recursive load, so the wait indicator can be hidden
			// before the outer call finishes.
			HideWait();
		}

	}
}
