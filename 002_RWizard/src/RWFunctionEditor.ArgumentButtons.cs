/*
 * Handles the small picture buttons beside each argument box in the function editor, the function
 * help tree, and the text of the R call being built. Each button's Tag is an object[]: element 0
 * is the RFunctionArg, element 2 the TextBox to fill, and element 5 a value that depends on the
 * button. DataArg_Click turns a chosen data file into an R read expression, Map_Click turns
 * checked regions into a string vector, and FnArg_Click opens a nested editor whose output fills
 * the box. Values are stored through AssigneNewValue. CurrentCommand and ShowCurrentCommand then
 * rebuild the call from the current variant, leaving out arguments that still have their default
 * value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RWizard
{
    public partial class RWFunctionEditor : Form
    {
        #region Button Methods

        /// <summary>
        /// Picks an R expression by file extension: .asc gives raster(), .txt gives read.table(),
        /// .csv gives read.csv() or read.csv2(), and .rdata and .shp go through a feature or region
        /// selection. Any other extension leaves Command empty, and that empty text is still
        /// written to the box and assigned. Exceptions are shown in a message box, and the wait
        /// display is always hidden in finally.
        /// </summary>
        private void DataArg_Click(object sender, EventArgs e)
        {
            try
            {
                PictureBox but = (PictureBox)sender;
                object[] Tag = (object[])but.Tag;

                // Name of another argument that receives the chosen feature or column name; blank
                // means no such argument.
                string TargetFocused = Tag[5].ToString();

                OpenFileDialog f = new OpenFileDialog();
                f.Filter = "*.csv|*.csv|*.rdata|*.rdata|*.txt|*.txt|*.asc|*.asc|*.shp|*.shp";

                string m_pathRWorkingFolder = ProgramProperties.Workfolder;
                // The folder setting may use '/', which is changed to the platform separator for
                // the dialog. R string literals need forward slashes, so each command below
                // replaces backslashes in FI.FullName.
                m_pathRWorkingFolder = m_pathRWorkingFolder.Replace('/', Path.DirectorySeparatorChar);
                f.InitialDirectory = m_pathRWorkingFolder;

                DialogResult Result = f.ShowDialog();
                if (Result == DialogResult.Cancel) return;
                string FileName = f.FileName;
                FileInfo FI = new FileInfo(FileName);

                DataColumNames.Clear();
                FileName = FileName.Replace('\\', '/');
                string Command = "";
                RFunctionArg Args;
                TextBox textBox;
                switch (FI.Extension.ToLowerInvariant())
                {
                    case ".asc":
                        Command = "raster(\"" + FI.FullName.Replace('\\', '/') + "\")";
                        break;
                    case ".rdata":
                        Command = "load(\"" + FI.FullName.Replace('\\', '/') + "\")";
                        
                        // R's load() returns the names of the objects it restored. The first name
                        // becomes Command, so the argument refers to that object by name.
                        List<string> ListVals = this.RWizard.EvaluateIntern(Command);
                        string readVal = ListVals[0];
                        Command = readVal;

                        string comm = "class(" + readVal + ")";

                        List<string> lV = this.RWizard.EvaluateIntern(comm);
                        // Only a SpatialPolygonsDataFrame opens the feature dialog. Any other
                        // loaded object is used by name as it is.
                        if (lV[0] == "SpatialPolygonsDataFrame")
                        {
                            ShowWait();

                            Hashtable db = new Hashtable();
                            List<string> names = this.RWizard.EvaluateIntern("names(" + readVal + ")");
                            for (int n = 0; n < names.Count; n++)
                            {
                                // Asks R for the distinct non-NA values of column n + 1, since R
                                // columns are 1-based. db maps each column name to those values,
                                // for example "NAME" to [A, B], which the list row shows as "A;B".
                                List<string> list = this.RWizard.EvaluateIntern(" columnDD <- as.character(na.exclude(unique(" + readVal + "@data [," + (n + 1) + "]    )  )   )  ");
                                db[names[n]] = list;
                            }

                            FeatureChooseDialog2 fdg = new FeatureChooseDialog2();

                            foreach (DictionaryEntry var in db)
                            {
                                List<string> Vals = (List<string>)var.Value;
                                string All = "";
                                for (int i = 0; i < Vals.Count; i++)
                                {
                                    if (i != 0) All += ";";
                                    All += Vals[i];
                                }
                                ListViewItem li2 = new ListViewItem(new string[] { var.Key.ToString(), All });
                                fdg.listView1.Items.Add(li2);
                            }
                            // The first row is preselected so that SelectedItems[0] exists when
                            // the user just presses OK.
                            fdg.listView1.Items[0].Selected = true;
                            DialogResult DR = fdg.ShowDialog();

                            // Radio button 1 means only the column choice is needed. The column
                            // name is then assigned to TargetFocused, and Command stays the object
                            // name.
                            bool JustFeatures = fdg.radioButton1.Checked;
                            if (DR == DialogResult.Cancel) return;

                            string DBVariable = fdg.listView1.SelectedItems[0].SubItems[0].Text;

                            if (JustFeatures)
                            {
                                if (!string.IsNullOrWhiteSpace(TargetFocused))
                                {
                                    AssigneNewValue(TargetFocused, "\"" + DBVariable + "\"");
                                }
                            }
                            else
                            {
                                // Otherwise the object is written as a shapefile to a fresh
                                // temporary folder so that AddShapefile can import it. For
                                // "world.rdata" the layer is "world" and the file is
                                // <temp>/world.shp.
                                string path = System.IO.Path.GetTempPath();
                                string uniqueName = System.IO.Path.GetRandomFileName();

                                path = path + "/" + uniqueName;

                                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                                path = path.Replace('\\', '/');
                                string shapeNAme = FI.Name;
                                shapeNAme = shapeNAme.Substring(0, shapeNAme.Length - FI.Extension.Length);

                                string shapePath = path + "/" + shapeNAme + ".shp";

                                string Command2 = "rgdal::writeOGR(obj=" + readVal + ", dsn=\"" + path + "\", layer=\"" + shapeNAme + "\", driver=\"ESRI Shapefile\")";
                                List<string> Vals = this.RWizard.EvaluateIntern(Command2);

                                // A second temporary folder holds the Shapes.bd database that
                                // AddSelectionsPWForm builds from the import.
                                string tempDir = System.IO.Path.GetTempPath();
                                string TmpPaht = System.IO.Path.GetRandomFileName();

                                tempDir = Path.Combine(tempDir, TmpPaht) + Path.DirectorySeparatorChar;

                                string TmpSelNamedDB = tempDir + "TmpDB";

                                if (!Directory.Exists(TmpSelNamedDB)) Directory.CreateDirectory(TmpSelNamedDB);
                                TmpSelNamedDB = Path.Combine(TmpSelNamedDB, "Shapes.bd");

                                AddSelectionsPWForm ImportShapeFileForm = new AddSelectionsPWForm(TmpSelNamedDB, "", this.RWizard);

                                ImportShapeFileForm.Text = "Please select countries or regions";

                                bool NothingSelected = false;
                                TorleNo.MRSelectionNode node;
                                // Returns the ids of temporary entries created by the import and
                                // sets node to their parent. If NothingSelected comes back true,
                                // both temporary folders are deleted and the method returns
                                // without changing the argument.
                                List<long> listID = ImportShapeFileForm.AddShapefile(shapePath, out node, ref JustFeatures, null, fdg, ref NothingSelected);
                                

                                if (NothingSelected)
                                {
                                    TorleNo.SystemUtils.DeleteTmpFolder(path);
                                    TorleNo.SystemUtils.DeleteTmpFolder(tempDir);
                                    HideWait();
                                    return;
                                }

                                // The result puts the object expression first, followed by the
                                // short names of the checked regions. For example, object wd with
                                // X and Y checked gives c(wd, "X", "Y"). With nothing checked it
                                // is just wd.
                                string newCommand = "";
                                string left = Command;
                                newCommand = "c(" + left;


                                if (JustFeatures)
                                {
                                    newCommand = left;
                                }
                                else
                                {
                                    DialogResult result = ImportShapeFileForm.ShowDialog();
                                    if (result == DialogResult.Cancel)
                                    {
                                        TorleNo.SystemUtils.DeleteTmpFolder(path);
                                        TorleNo.SystemUtils.DeleteTmpFolder(tempDir);
                                        return;
                                    }

                                    // The import's temporary entries are removed before the
                                    // checked nodes are read.
                                    foreach (long id in listID)
                                    {
                                        ImportShapeFileForm.DeleteTmp(node, id);
                                    }
                                    int cc = 0;
                                    List<TorleNo.MRSelectionNode> ls = ImportShapeFileForm.CheckedSelectionNodes2(ref cc);

                                    if (ls.Count == 0)
                                    {
                                        newCommand = left;
                                    }
                                    else
                                    {
                                        if (ls.Count > 0) newCommand += ", ";
                                        ImportShapeFileForm.Text = "Please select countries or regions";

                                        for (int i = 0; i < ls.Count; i++)
                                        {
                                            if (i != 0) newCommand += ", ";
                                            TorleNo.MRSelectionNode nod = (TorleNo.MRSelectionNode)ls[i];
                                            string name = nod.GetRWShortName(ProgramProperties.AdWorldSeparator.ToString());

                                            newCommand += "\"" + name + "\"";
                                        }
                                        newCommand += ")";
                                    }
                                }
                                // Whatever the branch, the feature the import form settled on is
                                // assigned to the target argument, if one was given.
                                if (!string.IsNullOrWhiteSpace(TargetFocused))
                                {
                                    AssigneNewValue(TargetFocused, "\"" + ImportShapeFileForm.SelectedFeature + "\"");
                                }

                                Command = newCommand;
                                // Both temporary folders are removed on success, as on each early
                                // return above.
                                TorleNo.SystemUtils.DeleteTmpFolder(path);
                                TorleNo.SystemUtils.DeleteTmpFolder(tempDir);

                            }

                            HideWait();

                            try
                            {
                                // The preselection temp file may not exist, and any exception from
                                // deleting it is ignored.
                                System.IO.File.Delete(ProgramProperties.ModestRPreSelectionsPathTMP);
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        break;

                    case ".txt":
                        Command = "read.table(\"" + FI.FullName.Replace('\\', '/') + "\")";
                        break;
                    case ".shp":

                        // Same selection flow as for .rdata, but the shapefile is imported
                        // directly and no column dialog is shown (null is passed for it).
                        ShowWait();

                        string tempDir2 = System.IO.Path.GetTempPath();
                        string TmpPath2 = System.IO.Path.GetRandomFileName();

                        tempDir2 = Path.Combine(tempDir2, TmpPath2) + Path.DirectorySeparatorChar;

                        string TmpSelNamedDB2 = tempDir2 + "TmpDB";

                        if (!Directory.Exists(TmpSelNamedDB2)) Directory.CreateDirectory(TmpSelNamedDB2);
                        TmpSelNamedDB2 = Path.Combine(TmpSelNamedDB2, "Shapes.bd");

                        AddSelectionsPWForm ImportShapeFileForm2 = new AddSelectionsPWForm(TmpSelNamedDB2, "", this.RWizard);
                        ImportShapeFileForm2.Text = "Please select countries or regions";


                        TorleNo.MRSelectionNode node2;
                        bool JustFeatures2 = false;

                        bool NothingSelected2 = false;
                        List<long> listID2 = ImportShapeFileForm2.AddShapefile(FI.FullName, out node2, ref JustFeatures2, null, null, ref NothingSelected2);

                      
                        if (NothingSelected2)
                        {
                            TorleNo.SystemUtils.DeleteTmpFolder(tempDir2);
                            HideWait();
                            return;
                        }

                        string newCommand2 = "";
                        // For example, C:\maps\world.shp gives rgdal::readOGR("C:/maps" ,
                        // layer="world"). The last 4 characters are dropped because this case is
                        // reached only for a ".shp" extension.
                        string left2 = "rgdal::readOGR(\"" + FI.DirectoryName.Replace("\\", "/") + "\" , layer=\"" + FI.Name.Substring(0, FI.Name.Length - 4) + "\")";
    

                        newCommand2 = "c(" + left2;


                        if (JustFeatures2)
                        {
                            newCommand2 = left2;
                        }
                        else
                        {
                            DialogResult result = ImportShapeFileForm2.ShowDialog();
                            if (result == DialogResult.Cancel)
                            {
                                TorleNo.SystemUtils.DeleteTmpFolder(tempDir2);
                                return;
                            }

                            foreach (long id in listID2)
                            {
                                ImportShapeFileForm2.DeleteTmp(node2, id);
                            }
                            int cc = 0;
                            List<TorleNo.MRSelectionNode> ls = ImportShapeFileForm2.CheckedSelectionNodes2(ref cc);

                            if (ls.Count == 0)
                            {
                                newCommand2 = left2;
                            }
                            else
                            {
                                if (ls.Count > 0) newCommand2 += ", ";
                                ImportShapeFileForm2.Text = "Please select countries or regions";

                                for (int i = 0; i < ls.Count; i++)
                                {
                                    if (i != 0) newCommand2 += ", ";
                                    TorleNo.MRSelectionNode nod = (TorleNo.MRSelectionNode)ls[i];
                                    string name = nod.GetRWShortName(ProgramProperties.AdWorldSeparator.ToString());

                                    newCommand2 += "\"" + name + "\"";
                                }
                                newCommand2 += ")";
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(TargetFocused))
                        {
                            AssigneNewValue(TargetFocused, "\"" + ImportShapeFileForm2.SelectedFeature + "\"");
                        }

                        Command = newCommand2;
                        TorleNo.SystemUtils.DeleteTmpFolder(tempDir2);
                        
                        
            
                        HideWait();

                        try
                        {
                            System.IO.File.Delete(ProgramProperties.ModestRPreSelectionsPathTMP);
                        }
                        catch (Exception ex)
                        {
                        }

                        break;

                    case ".csv":
                      
                        // Guesses the layout from the first line read. Format 0 means the line has
                        // ';' and no '.'. Format 1 means it has ',' and no ';'. For example,
                        // "a;b;1,5" gives 0, "a,b,1.5" gives 1, and "a;b;1.5" gives -1, which
                        // falls back to the program's DecimalSeparator setting.
                        bool ValidData = false;
                        List<string> FileContent = Helper.ReadTextFile2(FI.FullName, ProgramProperties.DataLimitRows,ref ValidData);
                        string line = FileContent[0];
                        int format = -1;

                        if (line.Contains(";"))
                        {
                            if (!line.Contains(".")) // exclude US format numbers
                            {
                                format = 0;    // semicolon separated, comma decimals
                            }
                        }
                        if (line.Contains(","))
                        {
                            if (!line.Contains(";"))
                            {
                                string[] split = line.Split(','); // check if more than 1
                                if (split.Length > 1) format = 1; // standard
                            }
                        }
                        char sep;
                        char decimalsep;

                        string[] labels = new string[] { };
                        switch (format)
                        {
                            case -1:
                                // auto format
                                if (ProgramProperties.DecimalSeparator == ",")
                                {
                                    sep = ';';
                                    decimalsep = ',';
                                }
                                else
                                {
                                    sep = ',';
                                    decimalsep = '.';
                                }
                                break;
                            case 0:
                                // German format
                                sep = ';';
                                decimalsep = ',';
                                break;
                            default:
                                // US format
                                sep = ',';
                                decimalsep = '.';
                                break;
                        }

                        // Only the decimal separator decides the call. read.csv2 expects ';'
                        // fields with ',' decimals and is told the file is latin1; read.csv
                        // expects ',' fields with '.' decimals.
                        if (decimalsep == ',') Command = "read.csv2(\"" + FI.FullName.Replace('\\', '/') + "\", header=TRUE" + ", encoding=\"latin1\")";
                        else Command = "read.csv(\"" + FI.FullName.Replace('\\', '/') + "\", header=TRUE" + ")";
                        
                        break;
                    default:
                        
                        break;
                }
                
                // Reached only when no branch returned early, so a cancel or an empty selection
                // leaves the box and the stored value unchanged.
                Args = (RFunctionArg)Tag[0];
                textBox = (TextBox)Tag[2];

                textBox.Text = Command;
                AssigneNewValue(Args.Name, Command);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                HideWait();
            }
        }

        /// <summary>
        /// Lets the user check regions in the preselection database, asking for the database file
        /// if the configured path is empty or missing. The short names are written straight into
        /// the target box.
        /// </summary>
        private void Map_Click(object sender, EventArgs e)
        {
            ShowWait();
            PictureBox but = (PictureBox)sender;
            object[] Tag = (object[])but.Tag;

            RWizardApplicationGenericArgument Arg = (RWizardApplicationGenericArgument)Tag[5];

            TextBox target = (TextBox)Tag[2];

            string WorldFile = ProgramProperties.ModestRPreSelectionsPath;


            if (WorldFile == "" || !File.Exists(WorldFile))
            {
                OpenFileDialog fd = new OpenFileDialog();
                fd.Title = "Please specifie ModestRPreSelections.BD location";
                DialogResult Result = fd.ShowDialog();
                if (Result == DialogResult.Cancel)
                {
                    HideWait();
                    return;
                }
                WorldFile = fd.FileName;
            }

            AddSelectionsPWForm DBM = new AddSelectionsPWForm(WorldFile,
                ProgramProperties.ModestRPreSelectionsPath2, this.RWizard);

            DBM.Text = "Please select countries or regions";

            DialogResult result = DBM.ShowDialog();
            if (result == DialogResult.Cancel)
            {
                HideWait();
                return;
            }

            int cc = 0;
            List<TorleNo.MRSelectionNode> ls = DBM.CheckedSelectionNodes2(ref cc);
            string command = "";
            // One region gives "A", several give c("A", "B"), and none leaves the box empty.
            if (ls.Count > 1) command += "c(";


            HashSet<string> hs = new HashSet<string>();

            for (int i = 0; i < ls.Count; i++)
            {
                // The EndsWith check keeps separators from doubling, and the TrimEnd below removes
                // any trailing ", ".
                if (i != 0) if (!command.EndsWith(", ")) command += ", ";
                TorleNo.MRSelectionNode nod = (TorleNo.MRSelectionNode)ls[i];
                command += "\"" + nod.GetRWShortName(ProgramProperties.AdWorldSeparator.ToString()) + "\"";
            }
            command = command.TrimEnd(' ', ',');
            if (ls.Count > 1) command += ")";
            target.Text = command;

            HideWait();
        }

        /// <summary>
        /// Element 5 of the Tag names a function and variant, which are looked up in the command
        /// reference. A nested editor is then opened to build that function call as this argument's
        /// value.
        /// </summary>
        private void FnArg_Click(object sender, EventArgs e)
        {
            PictureBox but = (PictureBox)sender;
            object[] Tag = (object[])but.Tag;

            CurrentFnArgTextBox = (TextBox)Tag[2];

            RWizardApplicationsFunction argFn = (RWizardApplicationsFunction)Tag[5];
            ArrayList matches = new ArrayList();
            RFunctionMan Rf = rCommandReference1.SearchCommand2(argFn.Name, argFn.Variant, ref matches);
            if (Rf == null)
                MessageBox.Show(argFn.Name + " not found",
                    "Error", MessageBoxButtons.OK);
            else
            {
                Hashtable VariantArgs = new Hashtable();

                // An empty box (shorter than 3 characters) or "NULL" starts from the function's
                // preset ArgumentsToSet.
                if (CurrentFnArgTextBox.Text == "NULL" || CurrentFnArgTextBox.Text.Length < 3)
                {
                    foreach (KeyValuePair<string, string> V in argFn.ArgumentsToSet)
                    {
                        VariantArgs[V.Key] = V.Value;
                    }
                }
                else
                {
                    string str = CurrentFnArgTextBox.Text;
                    // Otherwise the text is taken to be a c(...) call, and the first two
                    // characters and the last one are dropped. For example, c("a = 1", "b = 2")
                    // becomes "a = 1", "b = 2".
                    str = str.Substring(2, str.Length - 3);
                    List<string> CommandList = Helper.SplitAndRemove(str, ',', '\"');

                    foreach (string command in CommandList)
                    {
                        // Each piece must split into exactly two parts on '='. Pieces with no '='
                        // or with more than one are skipped.
                        string[] Assignment = command.Split('=');
                        if (Assignment.Length != 2)
                        {
                            continue;
                        }
                        string ArgName = Assignment[0].Trim();
                        string ArgValue = Assignment[1].Trim();
                        VariantArgs[ArgName] = ArgValue;
                    }
                }

                string vari = "";
                if (argFn.Variant != null) vari = argFn.Variant;
                // Opened with VectorVersion true, so the nested editor produces c("name = value",
                // ...), the same layout that is parsed above when the button is clicked again.
                RWFunctionEditor fe =
                    new RWFunctionEditor(Rf, new List<string>(), VariantArgs,
                        vari,
                        rCommandReference1,
                        new List<string>(),
                        argFn, "", true, new List<string>(), new List<string>(), new List<string>(), rData1, false);
                fe.ShowData = false;
                fe.RWizard = this.RWizard;
                fe.VectorVersion = true;
                // Captured in a local so that the callback keeps filling this box even if
                // CurrentFnArgTextBox later points to another one.
                TextBox targetBox = CurrentFnArgTextBox;
                fe.CommandCreated += new CommandCreatedEventHandler((s, cmd) => targetBox.Text = cmd[3]);
                fe.HelpRequested += new HelpRequestedEventHandler(funcEditor_HelpRequested);
                fe.Show();
                fe.WindowState = FormWindowState.Maximized;
            }
        }

        private void funcEditor_HelpRequested(object sender, string[] Command)
        {
            onHelpRequested(sender, Command);
        }

        #endregion Button Methods

        private void tabControl1_Selected(object sender, TabControlEventArgs e)
        {
            TabControl tc = (TabControl)sender;
            TabPage tp = tc.SelectedTab;
            // Each tab's Tag is a function variant. Selecting a tab makes that variant current and
            // redraws the command preview.
            RFunctionVariant rfv = (RFunctionVariant)tp.Tag;
            CurrentFn = rfv;
            ShowCurrentCommand();
        }

        /// <summary>
        /// Builds the help tree. Section nodes carry their text in Tag, and argument nodes carry
        /// their RFunctionArg, which treeViewFunction_AfterSelect tells apart by type.
        /// </summary>
        public void ShowFunctionHelp()
        {
            TreeNode Maintn = new TreeNode(Rfunction.NameSection);

            TreeNode tn = new TreeNode("Description");

            tn.Tag = Rfunction.DescriptionSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("Usage");
            tn.Tag = Rfunction.UsageSection;
            Maintn.Nodes.Add(tn);

            // With one variant, an Arguments node is added only for function documents that have
            // arguments. With several variants the Arguments node is always added, holding one
            // child for each variant that has arguments.
            if (Rfunction.FunctionVariants.Count == 1)
            {
                if (Rfunction.Doctype == RfuncDocType.function)
                {
                    if (Rfunction.FunctionVariants[0].Arguments.Count > 0)
                    {
                        TreeNode argtn = new TreeNode("Arguments");
                        Maintn.Nodes.Add(argtn);
                        foreach (RFunctionArg arg in Rfunction.FunctionVariants[0].AllArgsSorted)
                        {
                            tn = new TreeNode(arg.Name);
                            tn.Tag = arg;
                            argtn.Nodes.Add(tn);
                        }
                    }
                }
            }
            else
            {
                TreeNode argtn = new TreeNode("Arguments");
                foreach (RFunctionVariant rfv in Rfunction.FunctionVariants)
                {
                    TreeNode argOftn = new TreeNode(rfv.Name);
                    if (Rfunction.Doctype == RfuncDocType.function)
                    {
                        if (rfv.Arguments.Count > 0)
                        {
                            argtn.Nodes.Add(argOftn);
                            foreach (RFunctionArg arg in rfv.AllArgsSorted)
                            {
                                tn = new TreeNode(arg.Name);
                                tn.Tag = arg;
                                argOftn.Nodes.Add(tn);
                            }
                        }
                    }
                }
                Maintn.Nodes.Add(argtn);
            }

            tn = new TreeNode("Return Value");
            tn.Tag = Rfunction.ValueSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("Details");
            tn.Tag = Rfunction.DetailsSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("Examples");
            tn.Tag = Rfunction.ExamplesSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("References");
            tn.Tag = Rfunction.RefSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("Author");
            tn.Tag = Rfunction.AuthorSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("Alias");
            tn.Tag = Rfunction.AliasSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("Title");
            tn.Tag = Rfunction.TitleSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("Keywords");
            tn.Tag = Rfunction.KeywordSection;
            Maintn.Nodes.Add(tn);

            tn = new TreeNode("SeeAlso");
            tn.Tag = Rfunction.SeealsoSection;
            Maintn.Nodes.Add(tn);

            // Each note section gets its own "Note" node.
            foreach (string noteSection in Rfunction.NoteSections)
            {
                tn = new TreeNode("Note");
                tn.Tag = noteSection;
                Maintn.Nodes.Add(tn);
            }
            treeViewFunction.Nodes.Clear();
            treeViewFunction.Nodes.Add(Maintn);
            Maintn.Expand();
        }

        private void treeViewFunction_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Default values are appended to argument help only when the manual extension is
            // "_default".
            string ManualLanguageextension = ProgramProperties.CurrentManualExtension;
            
            string help = "";

            if (treeViewFunction.SelectedNode != null)
            {
                if (treeViewFunction.SelectedNode.Tag != null)
                {
                    if (treeViewFunction.SelectedNode.Tag is string)
                    {
                        help = (string)treeViewFunction.SelectedNode.Tag;
                    }
                    if (treeViewFunction.SelectedNode.Tag is RFunctionArg)
                    {
                        // this is an argument

                        RFunctionArg Arg = (RFunctionArg)treeViewFunction.SelectedNode.Tag;

                        RFunctionEntry tempKey = new RFunctionEntry();

                        tempKey.Package = Rfunction.Package.Name;
                        tempKey.Function = Rfunction.NameSection;
                        tempKey.FunctionVariant = CurrentFn.Name;
                        tempKey.Argument = Arg.Name;

                        // Descriptions are looked up under "package-function-variant-argument". If
                        // there is no entry, the argument's "_default" description is used.
                        object obj2 = RCommandReference.ArgumentDescriptions[tempKey.Package + "-" + tempKey.Function + "-" + tempKey.FunctionVariant + "-" + tempKey.Argument];
                        if (obj2 == null)
                            help = Arg.GetDescription("_default");
                        else
                        {
                            help = obj2.ToString();
                            help = help.Replace("\n", "\r\n");
                        }

                        if (ManualLanguageextension == "_default")
                        {
                            if (Arg.DefaultValue != "")
                            {
                                if (help != "") help += Environment.NewLine;
                                help = help + "Default Value: " + Arg.DefaultValue;
                            }
                        }
                    }
                }
            }

            if (help == "") help = "No description for this section";

            List<LatexElement> LL = new List<LatexElement>();

            // \dontrun is removed before conversion to RTF.
            help = help.Replace("\\dontrun", "");
            // convert to RTF
            richTextBoxNodeHelp.Rtf = Helper.LatexToRtf(help, ref LL);

            // add Links
            int offset = 0;
            // Each link's StartPosition is counted without the link texts inserted before it, so
            // offset adds them back. For example, links at 5 and 12 with a first link text of
            // "foo" place the second link at 15.
            foreach (LatexElement le in LL)
            {
                switch (le.Type)
                {
                    case "link":
                        richTextBoxNodeHelp.AddLink(le.LinkText, le.StartPosition + offset);
                        offset += le.LinkText.Length;
                        break;
                }
            }
        }

        #region Helper Methods

        /// <summary>
        /// Builds the R call text from the current variant. For example, argument values x = "a"
        /// and n = 3 give f(x = "a" , n = 3), with any " , " left at the end trimmed off. With
        /// VectorVersion the whole prefix becomes "c(" and each argument becomes a quoted "name =
        /// value" string with double quotes turned into single ones: c("x = 'a'" , "n = 3").
        /// </summary>
        public string CurrentCommand(bool VectorVersion)
        {
            richTextBoxCurrentCommand.ReadOnly = false;

            if (CurrentFn.UseWithoutParentesis)
            {
                richTextBoxCurrentCommand.Text = CurrentFn.Name;
                return CurrentFn.Name;
            }

            string Command = RFunctionMan.ExtractFuncionVariantName3(CurrentFn.Name) + "(";

            // When data or a with() is already present, the with(data, {...}) wrapper is not
            // added.
            if (HadData) CreateUsingStatement = false;
            if (HasWith) CreateUsingStatement = false;

            string DataFrame = "data";
            if (!CVSData) DataFrame = DATAName;

            if (CreateUsingStatement)
            {
                Command = "with(" + DataFrame + ", {" + Environment.NewLine + Command;
            }

            if (VectorVersion) Command = "c(";

            ArrayList newlist = new ArrayList();
            ArrayList argumentNameList = new ArrayList();
            foreach (RFunctionArg arg in CurrentFn.GetRegularAndIncludedArguments())
            {
                newlist.Add(arg);
            }
            foreach (string arg in CurrentFn.UnknownArguments)
            {
                newlist.Add(arg);
            }

            int id = -1;
            // Reorders the arguments to follow ArgumentOrder. An entry without '=' takes the next
            // remaining argument, and a named entry pulls out the argument of that name. For
            // example, order ["y = 2", "q"] with arguments [x, y, z] gives [y, x, z], and whatever
            // is left keeps its original order at the end.
            foreach (string val in ArgumentOrder)
            {
                id++;
                if (!val.Contains('='))
                {
                    if (newlist.Count != 0)
                    {
                        argumentNameList.Add(newlist[0]);
                        newlist.RemoveAt(0);
                    }
                    continue;
                }
                string[] Assignment = val.Split('=');
                string ArgName = Assignment[0].Trim();

                for (int i = newlist.Count - 1; i >= 0; i--)
                {
                    object Args = newlist[i];
                    if (Args is RFunctionArg)
                    {
                        RFunctionArg arg = (RFunctionArg)Args;
                        if (arg.Name == ArgName)
                        {
                            argumentNameList.Add(arg);
                            newlist.RemoveAt(i);
                        }
                    }
                    else
                    {
                        string arg = (string)Args;
                        if (arg == ArgName)
                        {
                            argumentNameList.Add(arg);
                            newlist.RemoveAt(i);
                        }
                    }
                }
            }

            foreach (object pair in newlist)
            {
                argumentNameList.Add(pair);
            }
            foreach (object pair in argumentNameList)
            {
                if (pair is RFunctionArg)
                {
                    RFunctionArg rArg = (RFunctionArg)pair;
                    string val = rArg.DefaultValue;
                    if (HasAssignedValue(rArg.Name)) val = GetAssignedValue(rArg.Name).ToString();

                    string defV = rArg.DefaultValue;
                    // Logical defaults are compared case-insensitively, so a default TRUE with an
                    // assigned "true" counts as unchanged and is left out. Empty values are left
                    // out too.
                    if (defV.ToUpperInvariant() == "TRUE")
                    {
                        defV = defV.ToUpperInvariant();
                        string v2 = val.ToUpperInvariant();
                        if (v2 == "TRUE" || v2 == "FALSE") val = v2;
                    }
                    if (defV.ToUpperInvariant() == "FALSE")
                    {
                        defV = defV.ToUpperInvariant();
                        string v2 = val.ToUpperInvariant();
                        if (v2 == "TRUE" || v2 == "FALSE") val = v2;
                    }

                    if (val != defV && val != "")
                    {
                        if (!VectorVersion)
                        {
                            if (ArgumentsWithNewLineStart.Contains(rArg.Name)) Command += Environment.NewLine;
                            // "...", "\dots", obj and the test argument of ifelse are written
                            // without a name, that is, positionally.
                            if (rArg.Name != "\\dots" && rArg.Name != "...")
                            {
                                if (CurrentFn.Name == "ifelse" && rArg.Name == "test")
                                {
                                    Command += val;
                                }
                                else
                                if (rArg.Name != "obj")
                                {
                                    Command += rArg.Name + " = " + val;
                                }
                                else
                                {
                                    Command += val;
                                }
                            }
                            else Command += val;

                            if (ArgumentsWithNewLineEnd.Contains(rArg.Name)) Command += Environment.NewLine;
                            Command += " , ";
                        }
                        else
                        {
                            if (rArg.Name != "\\dots" && rArg.Name != "...")
                            {
                                if (rArg.Name != "obj")
                                {
                                    Command += "\"" + rArg.Name + " = " + val.Replace('\"', '\'') + "\" , ";
                                }
                                else
                                {
                                    Command += "\"" + val.Replace('\"', '\'') + "\" , ";
                                }
                            }
                            else Command += "\"" + val.Replace('\"', '\'') + "\" , ";
                        }
                    }
                }
                else
                {
                    // Unknown arguments are plain strings. Those whose name starts with
                    // "__Unknown" are written by value only.
                    string argName = (string)pair;

                    string val = GetAssignedValue(argName).ToString();


                    if (!VectorVersion)
                    {
                        if (argName.StartsWith("__Unknown")) Command += val + " , ";
                        else
                            Command += argName + " = " + val + " , ";
                    }
                    else
                    {
                        if (argName.StartsWith("__Unknown")) Command += val.Replace('\"', '\'') + " , ";
                        else
                            Command += "\"" + argName + " = " + val.Replace('\"', '\'') + "\" , ";
                    }
                }
            }

            // remove last , 
            Command = Command.TrimEnd(' ', ',');

            Command += ")";

            if (CreateUsingStatement)
            {
                Command += Environment.NewLine + "})" + Environment.NewLine;
            }

            richTextBoxCurrentCommand.ReadOnly = true;
            richTextBoxCurrentCommand.BackColor = System.Drawing.Color.White;

            return Command;
        }

        /// <summary>
        /// Rebuilds the coloured preview: the function name is bold, and each argument that differs
        /// from its default gets one of four colours in turn. Unlike CurrentCommand it does not
        /// reorder the arguments, add a with() wrapper or produce the vector form.
        /// </summary>
        public string ShowCurrentCommand()
        {
            richTextBoxCurrentCommand.ReadOnly = false;

            Color[] Colors = { Color.DarkBlue, Color.DarkRed, Color.DarkGreen, Color.DarkSlateBlue };

    

            richTextBoxCurrentCommand.Clear();

            if (CurrentFn.UseWithoutParentesis)
            {
                richTextBoxCurrentCommand.Text = CurrentFn.Name;
                return CurrentFn.Name;
            }

            string Command = RFunctionMan.ExtractFuncionVariantName3(CurrentFn.Name) + "( ";

            richTextBoxCurrentCommand.Text = Command;
            richTextBoxCurrentCommand.Select(0, richTextBoxCurrentCommand.Text.Length);
            richTextBoxCurrentCommand.SelectionFont = new Font(richTextBoxCurrentCommand.Font,
                                            FontStyle.Bold);


            int c = 0;
            int index = 0;
            foreach (RFunctionArg arg in CurrentFn.GetRegularAndIncludedArguments())
            {
                string val = arg.DefaultValue;
                if (HasAssignedValue(arg.Name)) val = GetAssignedValue(arg.Name).ToString();

                string defV = arg.DefaultValue;
                if (defV.ToUpperInvariant() == "TRUE")
                {
                    defV = defV.ToUpperInvariant();
                    string v2 = val.ToUpperInvariant();
                    if (v2 == "TRUE" || v2 == "FALSE") val = v2;
                }
                if (defV.ToUpperInvariant() == "FALSE")
                {
                    defV = defV.ToUpperInvariant();
                    string v2 = val.ToUpperInvariant();
                    if (v2 == "TRUE" || v2 == "FALSE") val = v2;
                }
                if (val != defV && val != "")
                {
                    // The colour selection starts one character before the appended text, so it
                    // also covers the preceding space.
                    int offset = richTextBoxCurrentCommand.Text.Length - 1;
                    if (arg.Name != "\\dots" && arg.Name != "...")
                    {
                        if (arg.Name != "obj")
                        {
                            Command = (arg.Name + " = " + val);
                        }
                        else
                        {
                            Command = (val);
                        }
                    }
                    else Command = (val);



                    richTextBoxCurrentCommand.AppendText(Command);
                    richTextBoxCurrentCommand.Select(offset, richTextBoxCurrentCommand.Text.Length);
                    richTextBoxCurrentCommand.SelectionColor = Colors[index];


                    richTextBoxCurrentCommand.AppendText(" , ");

                    index++;
                    if (index >= Colors.Length) index = 0;
                    c++;
                }
            }


            if (CurrentFn.UnknownArguments != null)
            {
                foreach (string arg in CurrentFn.UnknownArguments)
                {
                    string val = GetAssignedValue(arg).ToString();

                    int offset = richTextBoxCurrentCommand.Text.Length - 1;

                    if (arg.StartsWith("__Unknown")) richTextBoxCurrentCommand.AppendText(val);
                    else
                        richTextBoxCurrentCommand.AppendText(arg + " = " + val);
                    richTextBoxCurrentCommand.Select(offset, richTextBoxCurrentCommand.Text.Length);
                    richTextBoxCurrentCommand.SelectionColor = Colors[index];


                    richTextBoxCurrentCommand.AppendText(" , ");

                    index++;
                    if (index >= Colors.Length) index = 0;
                    c++;
                }
            }
            // Removes ", " from the last " , " separator before the closing " )" is added. For
            // example, "f( a = 1 , " ends as "f( a = 1  )".
            if (c > 0)
            {
                richTextBoxCurrentCommand.Select(richTextBoxCurrentCommand.Text.Length - 2, 2);
                richTextBoxCurrentCommand.SelectedText = "";
            }


            richTextBoxCurrentCommand.AppendText(" )");
            richTextBoxCurrentCommand.Select(richTextBoxCurrentCommand.Text.Length - 2, 2);
            richTextBoxCurrentCommand.SelectionColor = Color.Black;
            richTextBoxCurrentCommand.SelectionFont = new Font(richTextBoxCurrentCommand.Font,
                                            FontStyle.Bold);

            richTextBoxCurrentCommand.ReadOnly = true;
            richTextBoxCurrentCommand.BackColor = System.Drawing.Color.White;


            return richTextBoxCurrentCommand.Text;
        }

        #endregion Helper Methods

        /// <summary>
        /// When a box's Tag holds an RFunctionArg, the typed text is stored, the other boxes are
        /// refreshed and the preview is redrawn. Any exception is dropped without a message.
        /// </summary>
        private void ArgumentChanged(object sender, EventArgs e)
        {
            try {
                if (sender is TextBox)
                {

                    TextBox ArgSel = (TextBox)sender;
                    object[] tag = (object[])ArgSel.Tag;

                    if (tag == null) return;

                    if (tag[0] is RFunctionArg)
                    {
                        RFunctionArg argument = (RFunctionArg)tag[0];

                        string text = ArgSel.Text;

                        AssigneNewValue(argument.Name, text);

                        UpdateTextBoxValues();


                        ShowCurrentCommand();

                    }
                }
            }
            catch(Exception ex2)
            {

            }
        }
    }
}
