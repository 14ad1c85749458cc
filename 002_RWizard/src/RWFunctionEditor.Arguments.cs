/*
 * Drives the argument side of the function editor, including help-text copying, sortable grid
 * columns, PDF help launching, help-link navigation and timed loading of the data argument.
 * ArgValues, a Hashtable keyed by argument name, is the shared state: WriteArgs and
 * AssigneNewValue fill it, and UpdateTextBoxValues copies it into TextBoxes and RadioButtons.
 * Argument textboxes carry either a string tag used as the key, or an object array whose first
 * element is the RFunctionArg. Picker PictureBoxes carry an object array whose third element is
 * the TextBox they write into. DataTimer_Tick restores cached data state from NamesAndValuesHT or
 * produces it through R, and ColumnValues and DataColumNames then feed the variable pickers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using RDotNet;
using TorleNo;
using System.Linq;

namespace RWizard
{
    public partial class RWFunctionEditor : Form
    {
        /// <summary>
        /// Only a right click opens CM2, placed at the pointer position relative to the help box.
        /// </summary>
        private void richTextBoxNodeHelp_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            CM2.Show(richTextBoxNodeHelp, e.Location);
        }

        /// <summary>
        /// Any clipboard failure is ignored, including the exception Clipboard.SetText raises for
        /// an empty selection, so copying nothing simply does nothing.
        /// </summary>
        private void MICopy_Click(object sender, EventArgs e)
        {
            try
            {
                Clipboard.SetText(richTextBoxNodeHelp.SelectedText, TextDataFormat.Text);
            }
            catch
            { }
        }

        /// <summary>
        /// Clicking toggles the sort direction: a column marked ascending becomes descending, and
        /// any other state becomes ascending. Other columns lose their glyph, so only the clicked
        /// column shows one, and rows are ordered by RowComparer for that column.
        /// </summary>
        private void dataGridView1_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            SortOrder order = SortOrder.Ascending;
            if (dataGridView111.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection == SortOrder.Ascending)
            {
                order = SortOrder.Descending;
            }
            foreach (DataGridViewColumn col in dataGridView111.Columns)
            {
                col.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            dataGridView111.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection = order;
            dataGridView111.Sort(new RowComparer(e.ColumnIndex, order));
        }

        /// <summary>
        /// Reads the default value of HKLM\Software\Classes\acrobat\shell\open\command and returns
        /// it up to and including the second double quote, which is the quoted executable without
        /// its arguments. Example: "\"C:\\Tools\\reader.exe\" /u \"%1\"" yields
        /// "\"C:\\Tools\\reader.exe\"". With fewer than two quotes, the whole value is returned.
        /// </summary>
        public string GetAcrobatPath()
        {
            string output = "";
            if (output == "")
            {
                try
                {
                    // OpenSubKey returns null for a missing key, so a missing intermediate key
                    // makes the chained call throw; the catch turns that into an empty result.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Classes")
                    .OpenSubKey("acrobat").OpenSubKey("shell").OpenSubKey("open").OpenSubKey("command");
                    if (key != null)
                    {
                        string path = key.GetValue("").ToString();
                        int quotes = 0;
                        for (int i = 0; i < path.Length; i++)
                        {
                            char c = path[i];
                            if (c == '"') quotes++;
                            output += c.ToString();
                            if (quotes == 2) return output;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return output;
        }

        /// <summary>
        /// The button's Tag names a file in the PDF folder under the startup path, optionally
        /// followed by "$page". With a page and an Acrobat path, Acrobat gets /A "page=N" before
        /// the file; otherwise the PDF is started directly and any page part is ignored. Errors are
        /// swallowed.
        /// </summary>
        private void buttonPDFHelp_Click(object sender, EventArgs e)
        {
            try
            {
                //  // if ($ in the file name -> get page)

                Button but = (Button)sender;
                string tagg = but.Tag.ToString();

                string acrobat = GetAcrobatPath();

                if (tagg.Contains('$'))
                {
                    if (acrobat != "")
                    {
                        string[] tt = tagg.Split('$');

                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(acrobat,
                        "/A \"page=" + tt[1] + "\" " + Path.Combine(Application.StartupPath, "PDF", tt[0]));
                        // ErrorDialog asks Windows to show its own error dialog when the process
                        // cannot be started, since the catch below displays nothing.
                        psi.ErrorDialog = true;
                        System.Diagnostics.Process.Start(psi);
                    }
                    else
                    {
                        string[] tt = tagg.Split('$');


                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Application.StartupPath, "PDF", tt[0]), "");
                        psi.ErrorDialog = true;
                        System.Diagnostics.Process.Start(psi);

                    }
                }
                else
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Application.StartupPath, "PDF", tagg), "");
                    psi.ErrorDialog = true;
                    System.Diagnostics.Process.Start(psi);
                }

            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Turns a clicked help link into a help request for a package and function pair. Example:
        /// when a package named raster is listed, "raster.extent" requests {"raster", "extent"};
        /// otherwise the whole link text is looked up in the current function's package.
        /// </summary>
        private void richTextBoxNodeHelp_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            string ss = e.LinkText;
            string toRet = RFunctionMan.ExtractFuncionVariantNameLinks(ss);

            // a dot parts package and function only where the first part names a package (as.data.frame is one function)
            if (toRet.Contains('.') && rCommandReference1 != null && rCommandReference1.listBoxRCorePackages.Items.Cast<RPackage>().Concat(rCommandReference1.listBoxExtensionPackages.Items.Cast<RPackage>()).Any(p => p.Name == toRet.Substring(0, toRet.IndexOf('.'))))
            {
                string pname = toRet.Substring(0, toRet.IndexOf('.'));
                string fname = toRet.Substring(toRet.IndexOf('.') + 1);
                string[] t = toRet.Split('.');
                onHelpRequested(this, new string[] { pname, fname });
            }
            else
            {

                onHelpRequested(this, new string[] { Rfunction.Package.Name, toRet });
            }
        }

        /// <summary>
        /// Sets CreateVIF from whether the argument's text, with surrounding double quotes
        /// stripped, equals the generic argument's Condition. Example: Condition TRUE and text
        /// "TRUE" give true. Only the viewer "VIF" is handled; tags with fewer than three elements
        /// return early.
        /// </summary>
        private void textboxArg_TextChanged(object sender, EventArgs e)
        {
            var tb = (TextBox)sender;
            var valor = tb.Text;
            valor = valor.Trim('"');
            var tagor = (object[])tb.Tag;
            if (tagor.Length < 3) return;
            RWizardApplicationGenericArgument ga = (RWizardApplicationGenericArgument)tagor[2];

            string checkfo = ga.Condition;
            if (valor == checkfo)
            {
                switch (ga.Viewer)
                {
                    case "VIF":
                        CreateVIF = true;
                        break;
                }
            }
            else
            {
                switch (ga.Viewer)
                {
                    case "VIF":
                        CreateVIF = false;
                        break;
                }
            }
        }

        #region data

        /// <summary>
        /// Stops its own timer, so each start loads the data in DataTmp once. A file path is loaded
        /// directly, or chosen in a CSV dialog when it does not exist. A data(...) expression
        /// either restores a cached VariableNamesAndValues or is exported through R to a temporary
        /// CSV and loaded. A filter is applied last, and only when AlreadyDefined ends true.
        /// </summary>
        private void DataTimer_Tick(object sender, EventArgs e)
        {
            ShowWait();
            bool Cancelled = false;
            bool AlreadyDefined = true;
            DataTimer.Stop();
            string tocheck = DataTmp;
            // DataTmp may end with "|filter": "C:/d/a.csv|x > 3" gives tocheck "C:/d/a.csv" and
            // Filter "x > 3". Anything after a second pipe is ignored, and without a pipe Filter
            // keeps its previous value.
            if (DataTmp.Contains("|"))
            {
                string[] vv = tocheck.Split('|');
                tocheck = vv[0];
                if (vv.Length > 1) Filter = vv[1];
            }
            // The prefix test is case-insensitive, so "Data(iris)" also takes the R dataset route.
            if (!tocheck.ToLowerInvariant().StartsWith("data("))
            {
                if (File.Exists(tocheck))
                {
                    try
                    {
                        // The full DataTmp, filter included, is passed as the reference; a
                        // Cancelled result ends the method before any filter is applied.
                        LoadDataFile(tocheck, false, ref AlreadyDefined, DataTmp, ref Cancelled);
                        if (Cancelled)
                        {
                            HideWait();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        HideWait();
                        return;
                    }
                }
                else
                {
                    // For a missing file the dialog proposes the same name, starting in the work
                    // folder with its separators converted to the platform's.
                    OpenFileDialog of = new OpenFileDialog();
                    of.Filter = "*.csv|*.csv";
                    string dinit = ProgramProperties.Workfolder.Replace('/', Path.DirectorySeparatorChar);
                    of.InitialDirectory = dinit;
                    of.FileName = tocheck;
                    DialogResult rr = of.ShowDialog();
                    if (rr == System.Windows.Forms.DialogResult.Cancel)
                    {
                        HideWait();
                        return;
                    }
                    string theFile = of.FileName;
                    // The chosen path is loaded with forward slashes and is also passed as its own
                    // reference, so no filter suffix comes along with it.
                    theFile = theFile.Replace('\\', '/');
                    try
                    {
                        LoadDataFile(theFile, false, ref AlreadyDefined, theFile, ref Cancelled);
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        HideWait();
                        return;
                    }
                }
            }
            else
            {
                // The cache is looked up with the full DataTmp, filter included, first and with
                // the bare expression second. Cancelled is set when the full key is cached, which
                // makes the restore path return before the filter step.
                bool NeedLoad = false;
                string toTry = DataTmp;
                if (NamesAndValuesHT.Contains(DataTmp))
                {
                    Cancelled = true;
                    VariableNamesAndValues vNaV = (VariableNamesAndValues)NamesAndValuesHT[DataTmp];
                    FileInfo fi = new FileInfo(vNaV.FileName);
                    // NeedLoad true means the cached entry is reused, which happens only when the
                    // file's last write is not later than the recorded LastModified. Example:
                    // recorded at 10:00 and written at 09:59 means reuse; written at 10:05 means
                    // regeneration through R.
                    if (fi.LastWriteTimeUtc > vNaV.LastModified)
                        NeedLoad = false;
                    else
                        NeedLoad = true;
                }
                if (!NeedLoad)
                {
                    toTry = tocheck;
                    if (NamesAndValuesHT.Contains(toTry))
                    {
                        VariableNamesAndValues vNaV = (VariableNamesAndValues)NamesAndValuesHT[toTry];
                        FileInfo fi = new FileInfo(vNaV.FileName);
                        if (fi.LastWriteTimeUtc > vNaV.LastModified)
                            NeedLoad = false;
                        else
                            NeedLoad = true;
                    }
                }
                if (NeedLoad)
                {
                    // toTry holds whichever key matched, full or bare.
                    VariableNamesAndValues vNaV1 = (VariableNamesAndValues)NamesAndValuesHT[toTry];
                    CurrentVariableNamesAndValues = vNaV1;

                    AlreadyDefined = vNaV1.ApplyFilter;
                    textBoxDataFile.Text = vNaV1.FileName;
                    // Column names, value sets and numeric flags are copied element by element, so
                    // later edits to the form's lists leave the cached entry unchanged.
                    DataColumNames = new ArrayList();
                    foreach (string cnn in vNaV1.DataColumNames)
                        DataColumNames.Add(cnn);
                    ColumnValues = new List<HashSet<string>>();
                    foreach (HashSet<string> hsrr in vNaV1.ColumnValues)
                    {
                        HashSet<string> nvv = new HashSet<string>();
                        foreach (string stt in hsrr) nvv.Add(stt);
                        ColumnValues.Add(nvv);
                    }
                    IsNumeric = new List<bool>();
                    foreach (bool bb in vNaV1.IsNumeric)
                        IsNumeric.Add(bb);
                    FilterDataFile = vNaV1.FilterDataFile;
                    FilterSeparator = vNaV1.FilterSeparator;
                    FilterDataHeader = vNaV1.FilterDataHeader;
                    FilterDataFill = vNaV1.FilterDataFill;
                    FilterLatin = vNaV1.FilterLatin;
                    FilterDataTxtIsTab = vNaV1.FilterDataTxtIsTab;

                    bool assigned = false;
                    // Only the first DataArgs name that matches an argument textbox receives the
                    // cached data value; string-tagged boxes are skipped. The value is recorded
                    // under the cached DataField key.
                    foreach (string dtst in DataArgs)
                    {
                        foreach (TextBox dtc in TextBoxes)
                        {

                            if (dtc.Tag is string) continue;
                            object[] ttag = (object[])dtc.Tag;
                            RFunctionArg tag = (RFunctionArg)(ttag[0]);
                            if (tag.Name == dtst)
                            {
                                dtc.Text = vNaV1.DataValue;
                                AssigneNewValue(vNaV1.DataField, vNaV1.DataValue);
                                assigned = true;
                                break;
                            }
                        }
                        if (assigned) break;
                    }
                    DATAName = vNaV1.DATAName;
                    CVSData = vNaV1.IsCSVData;
                    // The cached grid takes the place of the current one. The header-click handler
                    // is removed before it is added, so a grid restored more than once keeps a
                    // single subscription.
                    dataGridView111.Hide();
                    dataGridView111 = vNaV1.DGV;
                    dataGridView111.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                    dataGridView111.Location = new System.Drawing.Point(8, 38);
                    dataGridView111.Name = "dataGridView1";
                    dataGridView111.RowHeadersWidth = 10;
                    dataGridView111.Size = new System.Drawing.Size(146, 230);
                    dataGridView111.TabIndex = 6;
                    dataGridView111.CellEndEdit += new DataGridViewCellEventHandler(dataGridView1_CellEndEdit);
                    dataGridView111.ColumnHeaderMouseClick -= new DataGridViewCellMouseEventHandler(dataGridView1_ColumnHeaderMouseClick);
                    dataGridView111.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(dataGridView1_ColumnHeaderMouseClick);
                    dataGridView111.Parent = panelDData;
                    dataGridView111.Dock = DockStyle.Fill;
                    dataGridView111.Show();
                    dataGridView111.BringToFront();
                    // Save stays off while a too-large file is only partly shown; the label text
                    // depends on whether any preview rows exist.
                    if (vNaV1.TooLarge)
                    {
                        if (dataGridView111.Rows.Count == 0)
                        {
                            this.labelDataIncomplete.Text = "File too large to be displayed, but it has been loaded";
                        }
                        else
                        {
                            this.labelDataIncomplete.Text = "Data preview (file too large to show completely)";
                        }
                        this.labelDataIncomplete.Show();
                        this.toolStripButtonSave.Enabled = false;
                    }
                    else
                    {
                        this.labelDataIncomplete.Hide();
                        this.toolStripButtonSave.Enabled = true;
                    }
                    if (Cancelled)
                    {
                        HideWait();
                        return;
                    }
                }
                else
                {
                    // The temporary CSV gets a random name under AppDataPath, with forward slashes
                    // for the R string literal.
                    string fileNameTEMP = Path.GetRandomFileName() + ".csv";
                    string fileName = ProgramProperties.AppDataPath + "/" + fileNameTEMP;
                    fileName = fileName.Replace('\\', '/');
                    // The dataset name is the text inside the parentheses: "data(iris)" gives
                    // "iris".
                    string data = tocheck.Substring(5, tocheck.Length - 6);
                    // data(...) is evaluated first so the dataset exists in R, then written with
                    // write.csv2 for comma decimals or write.csv otherwise. Row names are left
                    // out, so the CSV uses the separator GenerateColumnValues expects.
                    List<string> ev = RWizard.EvaluateIntern(tocheck);
                    if (ProgramProperties.DecimalSeparator == ",")
                    {
                        ev = RWizard.EvaluateIntern("write.csv2(" + data + ", \"" + fileName + "\", row.names = FALSE)");
                    }
                    else
                    {
                        ev = RWizard.EvaluateIntern("write.csv(" + data + ", \"" + fileName + "\", row.names = FALSE)");
                    }
                    try
                    {
                        LoadDataFile(fileName, true, ref AlreadyDefined, fileName, ref Cancelled);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        HideWait();
                        return;
                    }
                    // A dataset loaded this way has no file to save to or reload from: Save is
                    // disabled, the grid tag is cleared, and the data argument receives the
                    // dataset name rather than the temporary path.
                    this.toolStripButtonSave.Enabled = false;
                    dataGridView111.Tag = null;
                    CommandPre = "";
                    textBoxDataFile.Text = tocheck;
                    CVSData = false;
                    DATAName = data;
                    HideWait();
                    bool assigned = false;
                    foreach (string dtst in DataArgs)
                    {
                        foreach (TextBox dtc in TextBoxes)
                        {
                            if (dtc.Tag is string) continue;
                            object[] ttag = (object[])dtc.Tag;
                            RFunctionArg tag1 = (RFunctionArg)(ttag[0]);
                            if (tag1.Name == dtst)
                            {
                                dtc.Text = data;
                                AssigneNewValue(dtst, data);
                                assigned = true;
                                break;
                            }
                        }
                        if (assigned) break;
                    }
                    // The temporary CSV is removed once loaded; a failed delete is ignored.
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            HideWait();
            // AlreadyDefined comes from LoadDataFile, or from the cached entry's ApplyFilter on
            // the restore path.
            if (Filter != "")
            {
                if (AlreadyDefined) ApplyFilter(Filter, true);
            }
        }
        #endregion

        /// <summary>
        /// Maps a parsed call onto Var's arguments in ArgValues. Positional candidates are the
        /// variant's arguments in order, minus the named ones and stopping at the first "..." or
        /// "\dots", since R requires later arguments to be named. Example: with arguments (x, na.rm
        /// with default FALSE, ...) and positional ["a", "TRUE", "b"], x gets "a", na.rm gets
        /// "TRUE" and "..." gets "b".
        /// </summary>
        private void WriteArgs(RFunctionVariant Var, List<string> UnassignedArgs, Hashtable AssignedArgs)
        {
            List<RFunctionArg> PossibleUnassignedArgs = new List<RFunctionArg>();
            int ElipsyIndex = -1;
            int index = -1;
            foreach (RFunctionArg rfa1 in Var.Arguments)
            {
                index++;
                bool Assigned = false;
                foreach (DictionaryEntry item in AssignedArgs)
                {
                    string key = item.Key.ToString();
                    if (rfa1.Name == key)
                    {
                        Assigned = true;
                        break;
                    }
                }
                if (Assigned) continue;
                if (rfa1.Name == "\\dots" || rfa1.Name == "...")
                {
                    ElipsyIndex = index;
                    break;
                }

                PossibleUnassignedArgs.Add(rfa1);
            }
            for (int i = 0; i < UnassignedArgs.Count; i++)
            {
                string ua = UnassignedArgs[i];
                // A value containing "~" goes to the formula argument when there is one, otherwise
                // to the dots argument, and is stored under "__Unknown" plus its position as a
                // last resort.
                if (ua.Contains('~'))
                {
                    bool FoundFormula = false;
                    foreach (RFunctionArg rfa1 in Var.Arguments)
                    {
                        if (rfa1.Name == "formula")
                        {
                            ArgValues["formula"] = ua;
                            FoundFormula = true;
                            break;
                        }
                    }
                    if (!FoundFormula)
                    {
                        foreach (RFunctionArg rfa1 in Var.Arguments)
                        {
                            if (rfa1.Name == "\\dots")
                            {
                                ArgValues["\\dots"] = ua;
                                FoundFormula = true;
                                break;
                            }
                            if (rfa1.Name == "...")
                            {
                                ArgValues["..."] = ua;
                                FoundFormula = true;
                                break;
                            }
                        }
                    }
                    if (!FoundFormula)
                    {
                        ArgValues["__Unknown" + i.ToString()] = ua;
                    }
                }
                else
                {
                    // i counts every positional value, formulas included, so a formula at position
                    // 0 still uses up candidate 0 and the next value maps to candidate 1.
                    if (i < PossibleUnassignedArgs.Count)
                    {
                        RFunctionArg rfa = PossibleUnassignedArgs[i];
                        // An argument whose default is TRUE or FALSE accepts only TRUE, FALSE, T
                        // or F; any other value, for example "5", is stored as "__Unknown" plus
                        // its position.
                        if (rfa.DefaultValue == "TRUE" || rfa.DefaultValue == "FALSE")
                        {
                            if (ua == "TRUE" || ua == "FALSE" || ua == "T" || ua == "F")
                            {
                                ArgValues[rfa.Name] = ua;
                            }
                            else
                            {
                                ArgValues["__Unknown" + i.ToString()] = ua;
                            }
                        }
                        else
                        {
                            ArgValues[rfa.Name] = ua;
                        }
                    }
                    else
                    {
                        // Surplus positional values are appended to the dots argument, separated
                        // by commas: "b" then "c" gives "b, c". Without a dots argument, each is
                        // stored as "__Unknown" plus its position.
                        if (ElipsyIndex != -1)
                        {
                            foreach (RFunctionArg rfa in Var.Arguments)
                            {
                                if (rfa.Name == "\\dots")
                                {
                                    string ts = "";
                                    if (ArgValues.Contains("\\dots"))
                                        ts = ArgValues["\\dots"].ToString();
                                    if (String.IsNullOrWhiteSpace(ts)) ts = ua; else ts = ts + ", " + ua;
                                    ArgValues["\\dots"] = ts;
                                }
                                if (rfa.Name == "...")
                                {
                                    string ts = "";
                                    if (ArgValues.Contains("..."))
                                        ts = ArgValues["..."].ToString();
                                    if (String.IsNullOrWhiteSpace(ts)) ts = ua; else ts = ts + ", " + ua;
                                    ArgValues["..."] = ts;
                                }
                            }
                        }
                        else
                            ArgValues["__Unknown" + i.ToString()] = ua;
                    }
                }
            }
            // Named values are matched exactly first, then by prefix, and otherwise stored under
            // their own key.
            foreach (DictionaryEntry item in AssignedArgs)
            {
                string key = (string)item.Key;
                string val = (string)item.Value;
                bool Assigned = false;
                foreach (RFunctionArg rfa1 in Var.Arguments)
                {
                    if (rfa1.Name == key)
                    {
                        Assigned = true;
                        ArgValues[key] = val;
                    }
                }
                if (!Assigned)
                {
                    foreach (RFunctionArg rfa1 in Var.Arguments)
                    {
                        // The prefix match follows declaration order, so the key "na" with
                        // arguments (x, na.rm) sets "na.rm".
                        if (rfa1.Name.StartsWith(key))
                        {
                            Assigned = true;
                            ArgValues[rfa1.Name] = val;
                            break;
                        }
                    }
                }
                if (!Assigned)
                {
                    ArgValues[key] = val;
                }
            }
        }
        /// <summary>
        /// Copies ArgValues into the controls; a control whose key has no value keeps its current
        /// text or state. Radio buttons pair by position with RadioButtons2: only the exact value
        /// "TRUE" checks the first, so "T" checks its partner.
        /// </summary>
        private void UpdateTextBoxValues()
        {
            foreach (TextBox t in TextBoxes)
            {
                if (t.Tag is string)
                {
                    string aux = (string)t.Tag;
                    if (HasAssignedValue(aux))
                    {
                        t.Text = GetAssignedValue(aux).ToString();
                    }
                    continue;
                }

                object[] tg = (object[])t.Tag;
                RFunctionArg rfa = (RFunctionArg)tg[0];

                if (HasAssignedValue(rfa.Name))
                {
                    t.Text = GetAssignedValue(rfa.Name).ToString();
                }
            }
            int ag = 0;
            foreach (RadioButton r in RadioButtons)
            {
                string rt = (string)r.Tag;
                if (HasAssignedValue(rt))
                {
                    string vv = GetAssignedValue(rt).ToString();
                    if (vv == "TRUE") r.Checked = true;
                    else
                    {
                        r.Checked = false;
                        RadioButton r2 = RadioButtons2[ag];
                        r2.Checked = true;
                    }
                }
                ag++;
            }
        }
        /// <summary>
        /// Compares each key as a string and returns true on the first equal one.
        /// </summary>
        private bool HasAssignedValue(string ArgName)
        {
            foreach (DictionaryEntry item in ArgValues)
            {
                string key = (string)item.Key;
                if (key == ArgName) return true;
            }
            return false;
        }
        /// <summary>
        /// Looks in ArgValues first and then in ArgumentValues2, so a key present in both returns
        /// the ArgValues entry. Null means the key is absent or its stored value is null.
        /// </summary>
        private object GetVariableValue(string ArgName)
        {
            foreach (DictionaryEntry item in ArgValues)
            {
                string key = (string)item.Key;
                if (key == ArgName) return item.Value;
            }
            foreach (DictionaryEntry item in ArgumentValues2)
            {
                string key = (string)item.Key;
                if (key == ArgName) return item.Value;
            }
            return null;
        }
        /// <summary>
        /// Null means the key is absent or its stored value is null; callers such as
        /// UpdateTextBoxValues call HasAssignedValue first to tell these apart.
        /// </summary>
        private object GetAssignedValue(string ArgName)
        {
            foreach (DictionaryEntry item in ArgValues)
            {
                string key = (string)item.Key;
                if (key == ArgName) return item.Value;
            }
            return null;
        }
        /// <summary>
        /// Overwrites any earlier value for the same argument name.
        /// </summary>
        private void AssigneNewValue(string ArgName, string NewVal)
        {
            ArgValues[ArgName] = NewVal;
        }
        /// <summary>
        /// Runs each reset button's own click handler, in list order.
        /// </summary>
        private void bResetAll_Click(object sender, EventArgs e)
        {
            foreach (Button b in ResetButtons)
            {
                b.PerformClick();
            }
        }
        /// <summary>
        /// Tag layout: element 1 holds the allowed values (a null means nothing happens), 2 the
        /// target TextBox, 3 whether several values may be chosen, and 4 the flag passed as
        /// SelectValueDialog's second argument. Current values are preselected; text starting with
        /// "c(" is split on quotes and commas. Example: c("a","b") gives pieces "c(", "a", "", "",
        /// "b" and ")", so a and b match.
        /// </summary>
        private void PB_Click(object sender, EventArgs e)
        {
            var pb = (PictureBox)sender;
            object[] tb = (object[])pb.Tag;
            if (tb[1] != null)
            {
                ArrayList theValues = (ArrayList)tb[1];
                TextBox TB = (TextBox)tb[2];
                bool multiple = (bool)tb[3];
                bool missing = (bool)tb[4];
                SelectValueDialog svd = new SelectValueDialog(multiple, missing, false);
                string cont = TB.Text;
                string[] ts = new string[] { cont };
                if (cont.StartsWith("c("))
                {
                    string nc = cont.Substring(2, cont.Length - 3);
                    ts = cont.Split(new char[] { '"', ',' });
                }
                foreach (string val in theValues)
                {
                    if (multiple)
                    {
                        int ii = svd.checkedListBoxValues.Items.Add(val);
                        if (ts.Contains(val)) svd.checkedListBoxValues.SetItemChecked(ii, true);
                    }
                    else
                    {
                        int ii = svd.listBox1.Items.Add(val);
                        if (ts.Contains(val)) svd.listBox1.SetSelected(ii, true);
                    }
                }
                svd.comboBoxVectorFormula.SelectedIndex = 0;
                DialogResult dr = svd.ShowDialog();
                if (dr == DialogResult.Cancel) return;
                TB.Text = svd.GetValues();
            }
        }

        /// <summary>
        /// Formats the chosen colours as an R value: none gives an empty text that clears the box,
        /// one gives "red" in quotes, and several give c("red", "blue"). Tag element 3 selects
        /// single or multiple choice.
        /// </summary>
        private void PB_ColorPicker_Click(object sender, EventArgs e)
        {
            var pb = (PictureBox)sender;
            object[] tb = (object[])pb.Tag;
            bool multiple = (bool)tb[3];
            RColorDialog2 rc = new RColorDialog2(multiple);
            DialogResult dr = rc.ShowDialog();
            if (dr == DialogResult.Cancel) return;
            List<string> scolores = rc.GetSelectedColors();
            string res = "";
            if(scolores.Count == 0)
            {

            }
            else if (scolores.Count == 1)
            {
                res = "\"" + scolores[0] + "\"";
            }
            else
            {
                res = "c(";
                for(int iih=0;iih<scolores.Count;iih++)
                {
                    if (iih != 0) res += ", ";
                    res = res += "\"" + scolores[iih] + "\"";
                }
                res += ")";
            }
                TextBox TB = (TextBox)tb[2];
                TB.Text = res;

        }
        /// <summary>
        /// Writes the first selected font name in double quotes; cancelling or leaving the list
        /// unselected changes nothing.
        /// </summary>
        private void PB_FontDialog_Click(object sender, EventArgs e)
        {
            var pb = (PictureBox)sender;
            object[] tb = (object[])pb.Tag;
            RFontDialog fd = new RFontDialog(rCommandReference1.RWizardEngine);
            DialogResult dr = fd.ShowDialog();
            if (dr == DialogResult.Cancel) return;
            if (fd.listViewFonts.SelectedItems.Count == 0) return;
            var vv = fd.listViewFonts.SelectedItems[0];
            string nfff = vv.Text;
            TextBox TB = (TextBox)tb[2];
            TB.Text = "\"" + nfff + "\"";
        }

        /// <summary>
        /// Offers DataColumNames rather than the tag's value list, which here only has to be
        /// non-null. The current text is stripped of a c( prefix and the final character, split on
        /// , ~ + and *, and trimmed of spaces and quotes to preselect names.
        /// </summary>
        private void DataVariable_Click(object sender, EventArgs e)
        {
            var pb = (PictureBox)sender;
            object[] tb = (object[])pb.Tag;
            if (tb[1] != null)
            {
                ArrayList theValues = DataColumNames;
                bool multiple = (bool)tb[3];
                bool missing = (bool)tb[4];
                List<string> sels = new List<string>();
                TextBox TB = (TextBox)tb[2];
                string content = TB.Text;
                bool isformula = false;
                if(content.StartsWith("c("))
                {
                    isformula = true;
                    content = content.Substring(2, content.Length - 3); 
                }
                string[] contentsplit = content.Split(new char[] { ',', '~','+','*' });
                // isformula ends true for a c(...) vector or a single name. Only otherwise, for
                // example "y ~ a + b", does the dialog switch to entry 1 and receive the text
                // through SetFormula.
                if (contentsplit.Length == 1) isformula = true;
                foreach (string s in contentsplit) sels.Add(s.Trim(new char[] { ' ', '"' }));
                SelectValueDialog svd = new SelectValueDialog(multiple, missing, true);
                foreach (string val in theValues)
                {
                    if (multiple)
                    {
                        bool chec = sels.Contains(val);
                        svd.checkedListBoxValues.Items.Add(val, chec);
                    }
                    else
                    {
                        bool chec = sels.Contains(val);
                        int ii = svd.listBox1.Items.Add(val);
                        if (chec) svd.listBox1.SetSelected(ii, true);
                    }
                }
                if (!isformula)
                {
                    svd.comboBoxVectorFormula.SelectedIndex = 1;
                    svd.SetFormula(TB.Text);
                }
                DialogResult dr = svd.ShowDialog();
                if (dr == DialogResult.Cancel) return;
                TB = (TextBox)tb[2];
                TB.Text = svd.GetValues();
            }
        }
        /// <summary>
        /// Tag layout: 2 is the target TextBox, 3 the multiple-choice flag, 4 an optional
        /// RWizardApplicationGenericArgument, 5 the flag passed as SelectVariableDialog's fifth
        /// argument. When the generic argument names a SecondValueField ("-", "" and " " count as
        /// none), that argument must already have a value, whose pieces become firstvalues.
        /// Example: c("sp1","sp2") gives sp1 and sp2.
        /// </summary>
        private void DataVariable2_Click(object sender, EventArgs e)
        {
            var pb = (PictureBox)sender;
            object[] tb = (object[])pb.Tag;
            RWizardApplicationGenericArgument rwag = (RWizardApplicationGenericArgument)tb[4];
            string SecondValueField = "";
            if (rwag != null)
            {
                SecondValueField = rwag.SecondValueField;
            }

            List<string> firstvalues = new List<string>();
            if (SecondValueField != "-" && SecondValueField != "" && SecondValueField != " ")
            {
                object rvv = GetAssignedValue(SecondValueField);
                if (rvv == null)
                {
                    MessageBox.Show("Please select first value for " + SecondValueField);
                    return;
                }
                string ggv = (string)rvv;
                if (ggv.StartsWith("c("))
                {
                    ggv = ggv.Substring(2, ggv.Length - 3);
                }
                string[] contenttt = ggv.Split(new char[] { ',', '~','+','*' });
                foreach (string dds in contenttt)
                    firstvalues.Add(dds.Replace('"', ' ').Trim());
            }
            if (tb[1] != null)
            {
                ArrayList theValues = DataColumNames;
                bool multiple = (bool)tb[3];
                bool missing = (bool)tb[5];
                // Column values are built from the file path stored in the grid's Tag before the
                // dialog opens. With no path, the method returns without a message;
                // GenerateColumnValues clears the flag, so this happens once per load.
                if (NotAllDataLoades)
                {
                    string currDataFile = "";
                    if (dataGridView111.Tag != null)
                        currDataFile = dataGridView111.Tag.ToString();
                    if (currDataFile == "") return;
                    GenerateColumnValues(currDataFile);
                }
                SelectVariableDialog svd = new SelectVariableDialog(DataColumNames, ColumnValues, firstvalues, multiple, missing);
                DialogResult dr = svd.ShowDialog();
                if (dr == DialogResult.Cancel) return;
                TextBox TB = (TextBox)tb[2];
                TB.Text = svd.GetSelection();
            }
        }

        /// <summary>
        /// Needs a data file in textBoxDataFile; a name ending in .csv, in any case, passes false
        /// as the third argument and any other name passes true. Tag element 6 is the
        /// multiple-choice flag. The first selected string goes to this box, and the second goes to
        /// the argument named by tag element 5, both in its textbox and in ArgValues.
        /// </summary>
        private void Taxtree_Click(object sender, EventArgs e)
        {
            var pb = (PictureBox)sender;
            object[] tb = (object[])pb.Tag;
            bool multiple = (bool)tb[6];
            if (textBoxDataFile.Text == "")
            {
                MessageBox.Show("Please select input data first");
                return;
            }
            string currDataFile = textBoxDataFile.Text;
            TaxTreeViewer ttv = null;
            if (currDataFile.ToLowerInvariant().EndsWith(".csv"))
            {
                ttv = new TaxTreeViewer(currDataFile, multiple, false, RWizard);
            }
            else
            {
                ttv = new TaxTreeViewer(currDataFile, multiple, true, RWizard);
            }
            DialogResult dr = ttv.ShowDialog();
            if (dr == DialogResult.Cancel) return;
            string[] val = ttv.GetSelection();
            TextBox TB = (TextBox)tb[2];
            TB.Text = val[0];
            string Ignore = (string)tb[5];
            foreach (TextBox t in TextBoxes)
            {
                if (t.Tag is string) continue;
                object[] tg = (object[])t.Tag;
                RFunctionArg rfa = (RFunctionArg)tg[0];
                if (rfa.Name == Ignore)
                {
                    t.Text = val[1];
                    AssigneNewValue(Ignore, val[1]);
                }
            }
        }
        /// <summary>
        /// Linear search by Clave that returns the first matching node, or null when none matches.
        /// </summary>
        private MRSelectionNode FindNode(ref List<MRSelectionNode> AllNodes, long ID)
        {
            foreach (MRSelectionNode RSN in AllNodes)
                if (RSN.Clave == ID) return RSN;
            return null;
        }
    }
}
