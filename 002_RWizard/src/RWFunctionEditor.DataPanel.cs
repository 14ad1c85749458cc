/*
 * Holds the data-handling event handlers of the function editor form. Every load path (file
 * dialog, the default-data button, fetching the current data) goes through LoadDataFile, then
 * compares the resulting DATAName with the earlier one to decide whether a data-loading
 * pre-command must be regenerated. Filtering works on two levels: ApplyFilter hides non-matching
 * grid rows and writes an R subset() call into CommandPre2, while the filter button first makes
 * sure column names, numeric flags and distinct values exist, querying R for them if needed.
 * Filtered states are cached in NamesAndValuesHT as VariableNamesAndValues entries keyed by the
 * data source and filter. Saving reads the visible grid rows, so a filtered grid saves only
 * matching rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RDotNet;

namespace RWizard
{
    public partial class RWFunctionEditor : Form
    {
        /// <summary>
        /// Lets the user pick a data file and loads it into the grid and editor. The Save and Save
        /// As buttons become enabled once a file has been chosen, even before loading succeeds.
        /// </summary>
        private void buttonLoadData_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            // Each pair in the filter string is a display text and a pattern, so the dialog offers
            // one entry per extension.
            openFileDialog1.Filter = "*.csv|*.csv|*.rdata|*.rdata|*.txt|*.txt|*.asc|*.asc|*.shp|*.shp|" +
                           "*.xlsx|*.xlsx";
            // The work folder is stored with forward slashes, but the Windows dialog expects
            // backslashes.
            string initialDatafolder = ProgramProperties.Workfolder.Replace('/', Path.DirectorySeparatorChar);
            openFileDialog1.InitialDirectory = initialDatafolder;
            DialogResult result = openFileDialog1.ShowDialog();
            if (result == DialogResult.Cancel)
                return;
            toolStripButtonSave.Enabled = true;
            toolStripButtonSaveAs.Enabled = true;
            // Column names from earlier data are cleared so that LoadDataFile rebuilds them from
            // the new file.
            DataColumNames.Clear();
            string DataFileName = openFileDialog1.FileName;
            // R accepts forward slashes in paths, and a backslash would act as an escape inside
            // the R string literals built from this name.
            DataFileName = DataFileName.Replace('\\', '/');
            string old = this.DATAName;
            try
            {
                bool b = true;
                bool IsCSVData = false;
                // Both the source and the display name are the chosen path. The two ref flags
                // start as true and false, and their outgoing values are not read here.
                LoadDataFile(DataFileName, true, ref b, DataFileName, ref IsCSVData);
            }
            catch (Exception)
            {
                MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The wait panel may still be showing when loading fails, so it is hidden before
                // leaving.
                HideWait();
                return;
            }
            // A pre-command that reloads the data is needed only when the chosen path differs from
            // the DATAName held before the load.
            if (DataFileName != old)
                this.GeneratePreCommandDataLoad = true;
        }

        /// <summary>
        /// Keeps the collapsed-panel strips 20 pixels wide and centres the toggle buttons
        /// vertically. It also runs after splitter moves.
        /// </summary>
        private void splitContainer2_Resize(object sender, EventArgs e)
        {
            // splitContainer4 and splitContainer3 leave 20 pixels on the right, and
            // splitContainer5 keeps 20 pixels on the left. These strips hold the show and hide
            // buttons.
            this.splitContainer4.SplitterDistance = this.splitContainer4.Width - 20;
            this.splitContainer5.SplitterDistance = 20;
            this.splitContainer3.SplitterDistance = this.splitContainer3.Width - 20;

            // Vertical centring: with a container height of 400 and a button height of 30, the
            // button's top is at 400/2 - 30/2 = 185.
            buttonHideFunctionDocumentation.Location = new Point(0, splitContainer4.Height / 2 - buttonHideFunctionDocumentation.Height / 2);
            buttonShowFunctionDocumentation.Location = new Point(0, splitContainer5.Height / 2 - buttonShowFunctionDocumentation.Height / 2);
            buttonHideDataV2.Location = new Point(0, splitContainer4.Height / 2 - buttonHideDataV2.Height / 2);
        }

        private void buttonShowDoc_Click(object sender, EventArgs e)
        {
        }

        private void panel6_Resize(object sender, EventArgs e)
        {
        }

        private void panelDData_Resize(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Limits the left panel to 588 pixels when the form is resized. The SplitterMoved handler
        /// applies the same limit after a drag.
        /// </summary>
        private void splitContainer1_Resize(object sender, EventArgs e)
        {
            if (this.splitContainer1.Panel1.Width > 588)
                this.splitContainer1.SplitterDistance = 588;
        }

        /// <summary>
        /// Pulls the splitter back to 588 pixels when the user drags the left panel wider.
        /// </summary>
        private void splitContainer1_SplitterMoved(object sender, SplitterEventArgs e)
        {
            if (this.splitContainer1.Panel1.Width > 588)
                this.splitContainer1.SplitterDistance = 588;
        }

        private void splitContainer2_SplitterMoved(object sender, SplitterEventArgs e)
        {
            // Moving this splitter changes the sizes of the nested containers, so the same strip
            // and button layout is reapplied.
            this.splitContainer2_Resize(sender, (EventArgs)e);
        }

        private void buttonHideData_Click(object sender, EventArgs e)
        {
        }

        private void buttonHideDoc_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shows the wait panel over the whole form while a long operation runs on the UI thread.
        /// </summary>
        public void ShowWait()
        {
            this.panelWait.Parent = this;
            // Setting the form as parent lifts the panel out of any nested container. It is
            // centred horizontally and placed so that its bottom edge sits at the form's vertical
            // middle.
            this.panelWait.Location = new Point(this.Width / 2 - this.panelWait.Width / 2, this.Height / 2 - this.panelWait.Height);
            this.panelWait.Show();
            this.panelWait.BringToFront();
            // DoEvents lets the panel paint before the blocking work that follows.
            Application.DoEvents();
        }
        /// <summary>
        /// Hides the wait panel and clears its status text, so the next ShowWait starts with an
        /// empty label.
        /// </summary>
        public void HideWait()
        {
            this.panelWait.Hide();
            this.labelWaitInfo.Text = "";
            Application.DoEvents();
        }

        /// <summary>
        /// Updates the wait label and pumps messages so the new text appears while the caller keeps
        /// the UI thread busy.
        /// </summary>
        public void SetWaitInfo(string Text)
        {
            this.labelWaitInfo.Text = Text;
            Application.DoEvents();
        }

        /// <summary>
        /// Loads the default data stored in the button's Tag. A tag containing '(' is treated as an
        /// R expression. Any other tag is treated as a file path, with a CSV file dialog as a
        /// fallback when the file is missing.
        /// </summary>
        private void toolStripButtonDefaultData_Click(object sender, EventArgs e)
        {
            bool Replaced = false;
            this.DataColumNames.Clear();

            string tag = (string)this.toolStripButtonDefaultData.Tag;
            tag = tag.Replace('\\', '/');
            DateTime DataDT = new DateTime();

            // An R expression is exported to a temporary CSV file through R, loaded like a file,
            // and then deleted.
            if (tag.Contains('('))
            {
                Replaced = true;
                // The random name keeps the temporary export from clashing with other files in the
                // application data folder.
                string fileName = Path.GetRandomFileName() + ".csv";
                string Filename = ProgramProperties.AppDataPath + "/" + fileName;
                Filename = Filename.Replace('\\', '/');
                // The tag's first five characters and its last character are dropped. For example,
                // "data(iris)" gives "iris", which is used as the object name in the write call.
                string innerexpr = tag.Substring(5, tag.Length - 6); // first work with data.frame or matrix objects, then directly with CSV files or other
                // The full tag is evaluated first so the object exists in the R session before it
                // is written out. The list returned here is replaced by the write call's result.
                List<string> res = RWizard.EvaluateIntern(tag);
                // write.csv2 uses a semicolon between fields and a comma as the decimal mark. This
                // matches the separator chosen for the cache entry below.
                if (ProgramProperties.DecimalSeparator == ",")
                {
                    res = RWizard.EvaluateIntern("write.csv2(" + innerexpr + ", \"" + Filename + "\", row.names = FALSE)");
                }
                else
                {
                    res = RWizard.EvaluateIntern("write.csv(" + innerexpr + ", \"" + Filename + "\", row.names = FALSE)");
                }

                // The CSV file exists only if R wrote it. Otherwise the expression produced
                // nothing that could be exported, and an error is shown.
                if (File.Exists(Filename))
                {
                    FileInfo fiinner = new FileInfo(Filename);
                    DataDT = fiinner.LastWriteTimeUtc;
                    string old = this.DATAName;
                    try
                    {
                        bool b = true;
                        bool IsCSVData = false;
                        LoadDataFile(Filename, true, ref b, Filename, ref IsCSVData);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        HideWait();
                        return;
                    }
                    // The display name becomes the R object name instead of the temporary file
                    // path. Comparing it with the old name decides whether a new load pre-command
                    // is needed.
                    DATAName = innerexpr;
                    if (this.DATAName != old)
                        this.GeneratePreCommandDataLoad = true;
                    else
                        GeneratePreCommandDataLoad = false;
                    // The data comes from an expression and not from a file, so Save is disabled.
                    // Clearing the grid's Tag makes a later Save fall through to Save As.
                    this.toolStripButtonSave.Enabled = false;
                    this.dataGridView111.Tag = null;
                    CommandPre = tag;
                    CVSData = false;
                    DATAName = innerexpr;
                    textBoxDataFile.Text = tag;
                    string argname = "";
                    string argvalue = "";
                    bool Ended = false;
                    // Binds the object name to the first function argument that is listed in
                    // DataArgs and has a matching text box. The search stops at the first match.
                    foreach (string item in DataArgs)
                    {
                        foreach (TextBox tb in TextBoxes)
                        {
                            // Text boxes whose Tag is a string are skipped. The others carry an
                            // object array whose first element is the RFunctionArg they edit.
                            if (tb.Tag is string)
                                continue;
                            object[] tagitem = (object[])tb.Tag;
                            var rfa = (RFunctionArg)tagitem[0];
                            if (rfa.Name == item)
                            {
                                tb.Text = innerexpr;
                                AssigneNewValue(item, innerexpr);
                                Ended = true;
                                argname = item;
                                argvalue = innerexpr;
                                break;
                            }
                        }
                        if (Ended)
                        {
                            break;
                        }
                    }
                    // Field separator recorded in the cache entry so that the data can be re-read
                    // with the same settings (";" for read.csv2 when the decimal mark is a comma).
                    char sep = ',';
                    if (ProgramProperties.DecimalSeparator == ",")
                        sep = ';';
                    if (Replaced)
                    {
                        FilterDataFile = tag;
                        // The cache entry is keyed by the tag. It records DateTime.MaxValue as its
                        // modification time because no source file remains once the temporary CSV
                        // is deleted.
                        VariableNamesAndValues var0 = new VariableNamesAndValues(tag, DataColumNames, ColumnValues, IsNumeric, this.dataGridView111, argname, argvalue, Filename, sep, FilterDataHeader, FilterDataFill, FilterLatin, FilterDataTxtIsTab, this.CommandPre, DateTime.MaxValue, this.DATAName, this.CVSData);
                        if (labelDataIncomplete.Visible)
                            var0.TooLarge = true;
                        NamesAndValuesHT[tag] = var0;
                        CurrentVariableNamesAndValues = var0;
                    }
                    else
                    {
                        VariableNamesAndValues var = new VariableNamesAndValues(Filename, DataColumNames, ColumnValues, IsNumeric, this.dataGridView111, argname, argvalue, Filename, sep, FilterDataHeader, FilterDataFill, FilterLatin, FilterDataTxtIsTab, this.CommandPre, DataDT, this.DATAName, this.CVSData);
                        if (labelDataIncomplete.Visible)
                            var.TooLarge = true;
                        NamesAndValuesHT[tag] = var;
                        CurrentVariableNamesAndValues = var;
                    }
                    // When no argument accepted the object name, a using statement is requested
                    // instead.
                    if (Ended == false)
                        CreateUsingStatement = true;
                    // The temporary CSV is deleted once loaded. Failure to delete it is ignored,
                    // so it never blocks the load.
                    try
                    {
                        File.Delete(Filename);
                    }
                    catch (Exception)
                    { }
                }
                else
                {
                    MessageBox.Show(tag + " not found.", "Error", MessageBoxButtons.OK,
                                                               MessageBoxIcon.Error);
                }
                HideWait();
            }
            else
            {

                // A plain path tag is loaded directly when the file exists.
                if (File.Exists(tag))
                {
                    FileInfo fi2 = new FileInfo(tag);
                    DataDT = fi2.LastWriteTimeUtc;
                    string old = this.DATAName;
                    try
                    {
                        bool b = true;
                        bool IsCSVData = false;
                        LoadDataFile(tag, true, ref b, tag, ref IsCSVData);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // The first load (empty old name) also needs a load pre-command.
                    if (this.DATAName != old || old == "")
                        this.GeneratePreCommandDataLoad = true;
                }
                else
                {
                    // When the stored path is missing, the user is asked for a CSV file, with the
                    // stored name prefilled.
                    OpenFileDialog of = new OpenFileDialog();
                    of.Filter = "*.csv|*.csv"; 

                    string initialDatafolder = ProgramProperties.Workfolder.Replace('/', Path.DirectorySeparatorChar);
                    of.InitialDirectory = initialDatafolder;

                    of.FileName = tag;
                    DialogResult result = of.ShowDialog();
                    if (result == DialogResult.Cancel)
                        return;

                    FileInfo fi = new FileInfo(of.FileName);
                    DataDT = fi.LastWriteTimeUtc;

                    string DataFileName = of.FileName;
                    DataFileName = DataFileName.Replace('\\', '/');
                    string old = this.DATAName;
                    try
                    {
                        bool b = true;
                        bool IsCSVData = false;
                        LoadDataFile(DataFileName, true, ref b, DataFileName, ref IsCSVData);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // Unlike the file-exists branch, this branch also resets the flag when the
                    // same data is loaded again.
                    if (this.DATAName != old || old == "")
                        this.GeneratePreCommandDataLoad = true;
                    else
                        this.GeneratePreCommandDataLoad = false;
                }
            }
        }

        /// <summary>
        /// Writes the visible grid rows to Filename. A name ending in .csv is written as text
        /// directly. Any other name is converted to an RData file through a temporary CSV that R
        /// reads and saves.
        /// </summary>
        private void SaveCSV(string Filename)
        {
            CultureInfo ci = CultureInfo.GetCultureInfo("en-US");
            NumberFormatInfo nfi = (NumberFormatInfo)ci.NumberFormat.Clone();
            nfi.NumberGroupSeparator = "";
            nfi.NumberDecimalDigits = 12;

            // A semicolon separates fields when the decimal mark is a comma; otherwise a comma is
            // used. Either way a space follows each separator.
            char sep = ';';
            if (ProgramProperties.DecimalSeparator == ",")
            {
                sep = ';';
                ci = CultureInfo.GetCultureInfo("es-es");
            }
            else
            {
                sep = ','; 
            }

            StringBuilder sb = new StringBuilder();
            int j = 0;
            // The header line comes from the grid column headers, trimmed, in display order.
            foreach (DataGridViewColumn dataGridViewColumn in this.dataGridView111.Columns)
            {
                if (j != 0)
                {
                    sb.Append(sep + " " + dataGridViewColumn.HeaderText.ToString().Trim());
                }
                else
                    sb.Append(dataGridViewColumn.HeaderText.ToString().Trim());
                j++;
            }
            sb.Append(Environment.NewLine);
            // Rows hidden by ApplyFilter are skipped, so a filtered grid saves only its matching
            // rows.
            foreach (DataGridViewRow dataGridViewRow in (IEnumerable)this.dataGridView111.Rows)
            {
                if (!dataGridViewRow.Visible)
                    continue;
                int k = 0;
                foreach (DataGridViewCell dataGridViewCell in dataGridViewRow.Cells)
                {
                    if (dataGridViewCell.Value != null)
                    {
                        object oo = dataGridViewCell.Value;
                        string s = oo.ToString().Trim();
                        // Cells that CellEndEdit set to NaN are written as empty fields.
                        if (s == double.NaN.ToString())
                            s = "";
                        if (k != 0)
                        {
                            sb.Append(sep + " " + s);
                        }
                        else
                            sb.Append(s);
                    }
                    k++;
                }
                sb.Append(Environment.NewLine);
            }
            // The extension alone decides the format. For example, "out.csv" is written as text,
            // while "out.RData" goes through R.
            if (Filename.ToLowerInvariant().EndsWith(".csv"))
            {
                Helper.WriteToTextFile(Filename, sb.ToString());
            }
            else
            {
                // Random base name shared by the temporary CSV and the intermediate RData path
                // built from it.
                string rand2 = Path.GetRandomFileName(); // http://msdn.microsoft.com/en-us/library/System.IO.Path.GetRandomFileName.aspx
                string fnan = ProgramProperties.AppDataPath + "/" + rand2 + ".csv";
                fnan = fnan.Replace('\\', '/');
                Helper.WriteToTextFile(fnan, sb.ToString());

                string fn = ProgramProperties.AppDataPath + "/" + rand2 + ".RData";
                fn = fn.Replace('\\', '/');
                string Command = "";

                // The CSV is always read back as latin1.
                bool useencoding = true;

                if (sep == ';')
                {
                    Command = Command + "data<-read.csv2(\"" + fnan + "\"";
                    if (useencoding)
                        Command += ",encoding=\"latin1\"";
                    Command += ")";
                }
                else
                {
                    Command = Command + "data<-read.csv(\"" + fnan + "\"";
                    if (useencoding)
                        Command += ",encoding=\"latin1\"";
                    Command += ")";
                }
                Command += Environment.NewLine;
                // The object is saved as "data", so loading the RData file later recreates a
                // variable named data.
                Command = Command + "save(data, file=\"" + Filename.Replace('\\', '/') + "\")" + Environment.NewLine;
                // The whole two-line script runs in one call, so the read completes before save
                // uses "data".
                RWizard.ExecuteScriptIntern(Command);
            }
            // Resetting the flag also disables the Save button through the FileModified setter.
            FileModified = false;
        }

        /// <summary>
        /// Asks for a target file and saves to it, then shows the new path in the data file box.
        /// Text data is saved from the rich text box; grid data is saved as CSV or RData.
        /// </summary>
        private void toolStripButtonSaveAs_Click(object sender, EventArgs e)
        {
            string Filename = this.textBoxDataFile.Text;
            // A .txt source is saved as the raw text shown in RTBTxtData, not rebuilt from the
            // grid.
            if (Filename.ToLowerInvariant().EndsWith(".txt"))
            {
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                saveFileDialog1.Filter = "*.txt|*.txt";
                FileInfo fi = new FileInfo(Filename);
                saveFileDialog1.FileName = fi.Name;
                string initialResultsfolder = ProgramProperties.Workfolder.Replace('/', Path.DirectorySeparatorChar);
                saveFileDialog1.InitialDirectory = initialResultsfolder;
                DialogResult result = saveFileDialog1.ShowDialog();
                if (result == DialogResult.Cancel)
                    return;
                try
                {
                    // Errors from the write, including the inner exception, are shown in a message
                    // box and leave the displayed path unchanged.
                    Helper.WriteToTextFile(saveFileDialog1.FileName, this.RTBTxtData.Text);
                    textBoxDataFile.Text = saveFileDialog1.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + Environment.NewLine + ex.InnerException);
                }
            }
            else
            {
                // The filter index the user picks only sets the extension; SaveCSV then chooses
                // CSV or RData output from that extension.
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                saveFileDialog1.Filter = "*.csv|*.csv|*.RData|*.RData";
                string initialResultsfolder = ProgramProperties.Workfolder.Replace('/', Path.DirectorySeparatorChar);
                saveFileDialog1.InitialDirectory = initialResultsfolder;
                DialogResult result = saveFileDialog1.ShowDialog();
                if (result == DialogResult.Cancel)
                    return;
                try
                {
                    SaveCSV(saveFileDialog1.FileName);
                    textBoxDataFile.Text = saveFileDialog1.FileName;
                    dataGridView111.Tag = saveFileDialog1.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + Environment.NewLine + ex.InnerException);
                }
            }
        }

        /// <summary>
        /// Unsaved-edit flag. Its setter keeps the Save button's enabled state in line with it.
        /// </summary>
        private bool FileModified
        {
            get
            {
                return this._FileModified;
            }
            set
            {
                this._FileModified = value;
                // Save is enabled only while there are unsaved edits.
                if (this._FileModified)
                {
                    this.toolStripButtonSave.Enabled = true;
                }
                else
                {
                    this.toolStripButtonSave.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Converts an edited cell in a numeric column to a double and marks the data as modified.
        /// Text that cannot be parsed becomes NaN.
        /// </summary>
        private void dataGridView1_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DataGridViewCell cell = dataGridView111[e.ColumnIndex, e.RowIndex];

            // IsNumeric is indexed by column position and must stay aligned with the grid columns.
            bool IsNumeric = this.IsNumeric[e.ColumnIndex];

            if (IsNumeric)
            {
                try
                {
                    // double.Parse uses the current culture's decimal mark. A cell left empty has
                    // a null Value, so ToString throws and the cell becomes NaN.
                    double newvalue = double.Parse(cell.Value.ToString());
                    cell.Value = newvalue;
                }
                catch (Exception)
                {
                    // NaN marks an invalid number. SaveCSV writes it as an empty field.
                    cell.Value = double.NaN;
                }
            }

            // Any edit, valid or not, enables Save.
            FileModified = true;
        }
        /// <summary>
        /// Shows the grid's Tag, which is the path Save writes to, or "null" when Save would fall
        /// through to Save As.
        /// </summary>
        private void toolStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (dataGridView111.Tag == null)
                MessageBox.Show("null");
            else
                MessageBox.Show(dataGridView111.Tag.ToString());
        }

        /// <summary>
        /// Filters the data. Expr uses the filter dialog's syntax: bracketed column names, single
        /// quotes, AND/OR. It is kept in Filter and translated into an R subset() command in
        /// CommandPre2. When ApplyToTable is true, each grid row is also evaluated and hidden if it
        /// does not match.
        /// </summary>
        private void ApplyFilter(string Expr, bool ApplyToTable)
        {
            this.ShowWait();
            // An empty expression clears the filter: all rows become visible again.
            if (string.IsNullOrEmpty(Expr))
            {
                if (ApplyToTable)
                {
                    foreach (DataGridViewRow dataGridViewRow in (IEnumerable)this.dataGridView111.Rows)
                    {
                        dataGridViewRow.Visible = true;
                    }
                }
                // CSV data is read into an R variable called data; other sources use their own
                // object name.
                string DataCrossVar0 = "data";
                if (!textBoxDataFile.Text.ToLowerInvariant().EndsWith(".csv"))
                    DataCrossVar0 = DATAName;
                // Only when a filter was active is a subset call with the DELETE_FILTER marker
                // written, telling later command generation that the earlier filter is removed.
                if (Filter != "")
                    CommandPre2 = DataCrossVar0 + "<-subset(" + DataCrossVar0 + ",DELETE_FILTER)" + Environment.NewLine;
                // Filter is updated after the previous value was checked, because that check
                // depends on the old value.
                Filter = Expr;
                HideWait();
                return;
            }

            this.Filter = Expr;

            // Translation to R: brackets around names are removed and single quotes become double
            // quotes.
            string Expr2 = Expr;
            Expr2 = Expr2.Replace("[", "");
            Expr2 = Expr2.Replace("]", "");
            Expr2 = Expr2.Replace("'", "\"");

            // The loop copies all but the last three characters, because the lookahead reads up to
            // four characters. The last three are appended after the loop.
            string r = "";
            bool inquote = false;
            for (int i = 0; i < Expr2.Length - 3; i++)
            {
                char c = Expr2[i];
                if (c == '\"')
                    inquote = !inquote;
                // AND and OR are translated only outside quoted strings, so a value such as "SALT
                // AND PEPPER" is kept as it is.
                if (!inquote)
                {
                    if (Expr2.Substring(i, 4) == "AND ")
                    {
                        r = r + "&";
                        // Together with the loop's own increment, this skips "AN" and "D" and
                        // keeps the trailing space. For example, [a]==1 AND [b]='x' becomes a==1 &
                        // b=="x".
                        i = i + 2;
                        continue;
                    }
                    // The OR case works the same way, skipping one extra character.
                    if (Expr2.Substring(i, 3) == "OR ")
                    {
                        r = r + "|";
                        i = i + 1;
                        continue;
                    }
                }
                r = r + c;
            }
            char c1 = Expr2[Expr2.Length - 3];
            char c2 = Expr2[Expr2.Length - 2];
            char c3 = Expr2[Expr2.Length - 1];
            r = r + c1 + c2 + c3;
            Expr2 = r;
            // The subset call reassigns the same variable the data was loaded into, for example
            // data<-subset(data,a==1 & b=="x").
            string DataCrossVar = "data";
            if (!textBoxDataFile.Text.ToLowerInvariant().EndsWith(".csv"))
                DataCrossVar = DATAName;
            CommandPre2 = DataCrossVar + "<-subset(" + DataCrossVar + "," + Expr2 + ")" + Environment.NewLine;

        // The grid evaluator receives the original bracketed expression, with "==" collapsed to
        // "=".
        Expr = Expr.Replace("==", "=");
            try
            {
                if (ApplyToTable)
                {
                    foreach (DataGridViewRow dataGridViewRow in (IEnumerable)this.dataGridView111.Rows)
                    {
                        // Each row becomes a dictionary from column name to cell value. It relies
                        // on the first DataColumNames.Count cells lining up with those names.
                        Dictionary<string, object> dictionary = new Dictionary<string, object>();
                        for (int index = 0; index < this.DataColumNames.Count; ++index)
                        {
                            DataGridViewCell cell = dataGridViewRow.Cells[index];
                            string key = (string)this.DataColumNames[index];
                            object debugValue = (object)cell.Value;
                            dictionary[key] = debugValue;
                        }
                        // Rows are shown or hidden in place, one at a time.
                        bool flag = EvalExpression.EvaluateAsBool(Expr, dictionary);
                        if (flag)
                            dataGridViewRow.Visible = true;
                        else
                            dataGridViewRow.Visible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // An evaluation error stops the pass: rows already processed keep their new
                // visibility, the rest keep their old one, and the error is only written to the
                // console.
                Console.WriteLine(ex.Message);
            }
            this.HideWait();
        }

        /// <summary>
        /// Opens the filter dialog. When no column information is loaded, it first reads
        /// FilterDataFile into R to get column names, numeric flags and distinct values. It then
        /// applies the chosen expression and caches the filtered state.
        /// </summary>
        private void toolStripButtonFilter_Click(object sender, EventArgs e)
        {
            string Prev = this.Filter;
            // Column information is fetched from R only when it is missing, for example after
            // loading from a path the grid did not parse.
            if (DataColumNames.Count == 0)
            {
                ShowWait();
                if (FilterDataFile.ToLower().EndsWith(".rdata"))
                {
                    // load() returns the names of the objects it restored. The first one is used
                    // as the data object.
                    List<string> obj = RWizard.EvaluateIntern("load(\"" + FilterDataFile + "\")");
                    // This local DATAName shadows the form's field, so the field is not changed by
                    // this lookup.
                    string DATAName = obj[0];
                    // dim returns two values: obj[0] is the row count and obj[1] the column count.
                    obj = RWizard.EvaluateIntern("table1_dims <- dim(" + DATAName + ")");
                    string s = obj[0];
                    int rows = int.Parse(s);
                    string s2 = obj[1];
                    int cols = int.Parse(s2);
                    this.DataColumNames.Clear();
                    this.IsNumeric.Clear();
                    this.ColumnValues.Clear();
                    obj = RWizard.EvaluateIntern("names(" + DATAName + ")");
                    foreach (string item in obj)
                    {
                        DataColumNames.Add(item);
                    }
                    // The R classes numeric, double and integer count as numeric. Any other class,
                    // such as factor, character or logical, is offered as a set of discrete
                    // values.
                    obj = RWizard.EvaluateIntern("sapply(" + DATAName + ", class)");
                    foreach (string item in obj)
                    {
                        if (item != "numeric" && item != "double" && item != "integer")
                            IsNumeric.Add(false);
                        else
                            IsNumeric.Add(true);
                    }
                    Console.WriteLine(obj);
                    // Builds one ColumnValues entry per column, so it stays index-aligned with
                    // DataColumNames and IsNumeric. Numeric columns get an empty set.
                    for (int i = 1; i <= cols; i++)
                    {
                        if (IsNumeric[i - 1])
                        {
                            ColumnValues.Add(new HashSet<string>());
                        }
                        else
                        {
                            // R columns are 1-based, hence i starts at 1 while IsNumeric uses i -
                            // 1. Missing values are dropped and the unique values are converted to
                            // text.
                            obj = RWizard.EvaluateIntern("columnDD <- as.character(na.exclude(unique(" + DATAName + "[," + i.ToString() + "])))");
                            Console.WriteLine(obj);
                            HashSet<string> st = new HashSet<string>();
                            foreach (string item in obj)
                                st.Add(item);

                            ColumnValues.Add(st);
                        }
                    }
                }
                else
                {
                    if (FilterDataFile.ToLower().EndsWith(".csv"))
                    {
                        string Command = "";
                        // The separator, header, fill and latin1 options repeat the reading
                        // settings stored with the data.
                        if (FilterSeparator == ';')
                        {
                            Command = "data<-read.csv2(\"" + FilterDataFile + "\",";
                            if (FilterDataHeader)
                                Command += "header=TRUE";
                            else
                                Command += "header=FALSE";
                            if (FilterDataFill == false)
                                Command += ",fill=FALSE";
                            if (FilterLatin)
                                Command += ",encoding=\"latin1\"";
                            Command += ")";
                        }
                        else
                        {
                            Command = "data<-read.csv(\"" + FilterDataFile + "\",";
                            if (FilterDataHeader)
                                Command += "header=TRUE";
                            else
                                Command += "header=FALSE";
                            if (FilterDataFill == false)
                                Command += ",fill=FALSE";
                            if (FilterLatin)
                                Command += ",encoding=\"latin1\"";
                            Command += ")";
                        }
                        // The read result is not inspected; the dim query below reads the new data
                        // variable.
                        RWizard.EvaluateIntern2(Command);

                        List<string> obj = RWizard.EvaluateIntern("table1_dims <- dim(data)");
                        string s = obj[0];
                        int rows = int.Parse(s);
                        string s2 = obj[1];
                        int cols = int.Parse(s2);
                        this.DataColumNames.Clear();
                        this.IsNumeric.Clear();
                        this.ColumnValues.Clear();
                        obj = RWizard.EvaluateIntern("names(data)");
                        foreach (string item in obj)
                        {
                            DataColumNames.Add(item);
                        }
                        obj = RWizard.EvaluateIntern("sapply(data, class)");
                        foreach (string item in obj)
                        {
                            if (item != "numeric" && item != "double" && item != "integer")
                                IsNumeric.Add(false);
                            else
                                IsNumeric.Add(true);
                        }
                        Console.WriteLine(obj);
                        for (int i = 1; i <= cols; i++)
                        {
                            if (IsNumeric[i - 1])
                            {
                                ColumnValues.Add(new HashSet<string>());
                            }
                            else
                            {
                                obj = RWizard.EvaluateIntern("columnDD <- as.character(na.exclude(unique(data[," + i.ToString() + "])))");
                                Console.WriteLine(obj);
                                HashSet<string> st = new HashSet<string>();
                                foreach (string item in obj)
                                    st.Add(item);

                                ColumnValues.Add(st);
                            }
                        }
                    }
                    else
                    {
                        // Text files are read with read.table. Tab separation is added only when
                        // the stored option asks for it.
                        if (FilterDataFile.ToLower().EndsWith(".txt"))
                        {
                            string Command = "";
                            Command = "data<-read.table(\"" + FilterDataFile + "\",";
                            if (FilterDataHeader)
                                Command += "header=TRUE";
                            else
                                Command += "header=FALSE";
                            if (FilterDataFill == false)
                                Command += ",fill=FALSE";
                            if (FilterLatin)
                                Command += ",encoding=\"latin1\"";
                            // The backslash is doubled so that R receives the escape sequence for
                            // a tab.
                            if (FilterDataTxtIsTab)
                                Command += ",sep = \"\\t\"";
                            Command += ")";

                            RWizard.EvaluateIntern2(Command);
                            List<string> obj = RWizard.EvaluateIntern("table1_dims <- dim(data)");
                            string s = obj[0];
                            int rows = int.Parse(s);
                            string s2 = obj[1];
                            int cols = int.Parse(s2);
                            this.DataColumNames.Clear();
                            this.IsNumeric.Clear();
                            this.ColumnValues.Clear();
                            obj = RWizard.EvaluateIntern("names(data)");
                            foreach (string item in obj)
                            {
                                DataColumNames.Add(item);
                            }
                            obj = RWizard.EvaluateIntern("sapply(data, class)");
                            foreach (string item in obj)
                            {
                                if (item != "numeric" && item != "double" && item != "integer")
                                    IsNumeric.Add(false);
                                else
                                    IsNumeric.Add(true);
                            }
                            Console.WriteLine(obj);
                            for (int i = 1; i <= cols; i++)
                            {
                                if (IsNumeric[i - 1])
                                {
                                    ColumnValues.Add(new HashSet<string>());
                                }
                                else
                                {
                                    obj = RWizard.EvaluateIntern("columnDD <- as.character(na.exclude(unique(data[," + i.ToString() + "])))");
                                    Console.WriteLine(obj);
                                    HashSet<string> st = new HashSet<string>();
                                    foreach (string item in obj)
                                        st.Add(item);

                                    ColumnValues.Add(st);
                                }
                            }
                        }
                    }
                }
                HideWait();
            }

            // The dialog starts from the current Filter so the user edits the existing expression.
            DataFilter DataF = new DataFilter(this.DataColumNames, this.IsNumeric, this.ColumnValues, Filter);
            DialogResult result = DataF.ShowDialog();
            // Cancel leaves the filter and grid unchanged.
            if (result == DialogResult.Cancel)
                return;
            string filter = DataF.GetExpression();
            // OK filters the grid rows too. Any other non-cancel result updates only the filter
            // and the R subset command.
            if (result == DialogResult.OK)
            {
                ApplyFilter(filter, true);
                if (CurrentVariableNamesAndValues != null)
                    CurrentVariableNamesAndValues.ApplyFilter = true;
            }
            else
            {
                ApplyFilter(filter, false);
                if (CurrentVariableNamesAndValues != null)
                    CurrentVariableNamesAndValues.ApplyFilter = false;
            }
            // save data in cache
            if (Prev != Filter)
            {
                // A changed filter requires the filter pre-command to be regenerated.
                this.GeneratePreCommandFilter = true;
                // The cache key is the data file text, plus "|" and the filter when one is set.
                // For example, a filter a==1 on "d.csv" gives "d.csv|a==1".
                string key = this.textBoxDataFile.Text;
                if (Filter != "")
                {
                    key = key + "|" + Filter;
                }
                if (Prev != Filter)
                {
                    if (CurrentVariableNamesAndValues != null)
                    {
                        VariableNamesAndValues old = CurrentVariableNamesAndValues;
                        // Snapshot of the current entry's settings, bound to the grid, stored
                        // under the filter-specific key. The current entry itself is left in
                        // place.
                        VariableNamesAndValues var = new VariableNamesAndValues(old.FileName, old.DataColumNames, old.ColumnValues, old.IsNumeric, dataGridView111, old.DataField, old.DataValue, old.FilterDataFile, old.FilterSeparator, old.FilterDataHeader, old.FilterDataFill, old.FilterLatin, old.FilterDataTxtIsTab, old.PreCommand, old.LastModified, old.DATAName, old.IsCSVData);
                        var.TooLarge = old.TooLarge;
                        NamesAndValuesHT[key] = var;
                    }
                }
            }
        }

        /// <summary>
        /// Saves to the path held in the grid's Tag, and falls back to Save As when there is none.
        /// </summary>
        private void toolStripButtonSave_Click(object sender, EventArgs e)
        {
            if (dataGridView111.Tag == null)
            {
                toolStripButtonSaveAs_Click(sender, e);
                return;
            }

            string file = dataGridView111.Tag.ToString();
            // A .txt source still shows a save dialog, prefilled with the current file name, and
            // writes the text box contents.
            if (file.ToLowerInvariant().EndsWith(".txt"))
            {
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                saveFileDialog1.Filter = "*.txt|*.txt";
                FileInfo fi = new FileInfo(file);
                saveFileDialog1.FileName = fi.Name;
                string initialResultsfolder = ProgramProperties.Workfolder.Replace('/', Path.DirectorySeparatorChar);
                saveFileDialog1.InitialDirectory = initialResultsfolder;
                DialogResult result = saveFileDialog1.ShowDialog();
                if (result == DialogResult.Cancel)
                    return;
                try
                {
                    Helper.WriteToTextFile(saveFileDialog1.FileName, this.RTBTxtData.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + Environment.NewLine + ex.InnerException);
                }
            }
            else
            {
                // Other paths are rewritten as CSV or RData, depending on their extension.
                try
                {
                    SaveCSV(file);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + Environment.NewLine + ex.InnerException);
                }
            }
        }

        /// <summary>
        /// Reloads the data currently held by rData1 and reapplies its filter expression.
        /// </summary>
        private void toolStripButtonFetchData_Click(object sender, EventArgs e)
        {
            bool b = true;
            try
            {
                bool IsCSVData = false;
                // The flag b is passed by reference, so LoadDataFile can clear it to prevent the
                // filter from being reapplied.
                LoadDataFile(rData1.CurrentCSV, true, ref b, rData1.CurrentCSV, ref IsCSVData);
            }
            catch (Exception)
            {
                MessageBox.Show("Error loading data file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The filter is reapplied to the grid only when there is an expression and the flag is
            // still true after loading.
            if (rData1.FilterExpression != "")
            {
                if (b)
                    ApplyFilter(rData1.FilterExpression, true);
            }
        }

        private void buttonPDFHelp_Click_1(object sender, EventArgs e)
        {

        }

        private void toolStrip1_ItemClicked_1(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        /// <summary>
        /// restore expand: hideshowv3 -> normalv1
        ///                 hideshowv1 => normalv1
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonHideDataV2_Click(object sender, EventArgs e)
        {
            // Collapses the data panel and makes sure the function and argument panels are
            // visible.
            splitContainer2.Panel2Collapsed = true;
            splitContainer2.Panel1Collapsed = false;
            splitContainer3.Panel2Collapsed = false;
            // Setting the text to ">" makes the next click on that button take its show-data
            // branch.
            buttonHideFunctionDocumentation.Text = ">";
            toolTip1.SetToolTip(buttonHideFunctionDocumentation, "show data");
        }

        /// <summary>
        /// restore expand: hideshowv2 -> normalv1
        ///                 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonShowFunctionDocumentation_Click(object sender, EventArgs e)
        {
            // Reverses the hide-documentation branch: the argument panel returns, and
            // splitContainer5's button strip collapses again.
            splitContainer2.Panel1Collapsed = false;
            splitContainer3.Panel2Collapsed = false;
            splitContainer5.Panel1Collapsed = true;
            splitContainer4.Panel2Collapsed = false;
        }

        /// <summary>
        /// hide doc: normalv1 -> hideshowv2, with data, with arguments
        /// show data: hideshowv2->hideshowv3, with data, without arguments
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonHideFunctionDocumentation_Click(object sender, EventArgs e)
        {
            // The button text holds the state: ">" means the data panel is collapsed and should be
            // reopened, and otherwise the documentation side is hidden.
            if (this.buttonHideFunctionDocumentation.Text == ">")
            {
                splitContainer2.Panel2Collapsed = false;
                splitContainer3.Panel2Collapsed = false;
                buttonHideFunctionDocumentation.Text = "<";
                toolTip1.SetToolTip(buttonHideFunctionDocumentation, "hide function documentation");
            }
            else
            {
                // Collapses the function panel and swaps splitContainer4's documentation side for
                // splitContainer5's strip, which holds the button that restores it.
                splitContainer2.Panel1Collapsed = true;
                this.ShowData = true;
                splitContainer5.Panel1Collapsed = false;
                splitContainer4.Panel2Collapsed = true;
            }
        }

        private void RWFunctionEditor_DoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Limpiar los recursos que se estén utilizando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
