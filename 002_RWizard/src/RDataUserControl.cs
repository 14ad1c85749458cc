/*
 * Keeps the current data set as three public strings for the rest of the program: the CSV shown in
 * the grid, the R command that makes it data, and a filter cleared on each load. Two paths end in
 * LoadFile: a file picked with Load..., which yields a read.csv or read.csv2 command, and a
 * workspace data frame chosen in the combo box, which R first writes to a CSV in AppDataPath and
 * whose command then becomes an assignment from the variable. RefreshVariables fills that combo
 * box through the engine, so Engine must be set before refreshing or choosing a variable does
 * anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// The data panel: lists the data frames of the R workspace and shows the current data set in a grid.
    /// The current data set is held as a CSV file (CurrentCSV) with the R command that loads it
    /// (CurrentDataCommand) and an optional filter (FilterExpression).
    /// </summary>
    public class RDataUserControl : UserControl
    {
        /// <summary>
        /// Set from outside; while null, refreshing and choosing a variable do nothing.
        /// </summary>
        public RWizardEngine Engine = null;
        public string CurrentDataCommand = "";
        public string CurrentCSV = "";
        public string FilterExpression = "";

        public ToolStrip toolStrip1;
        public ToolStripLabel toolStripLabel1;
        public ToolStripButton toolStripButtonRefresh;
        public ToolStripButton toolStripButtonLoad;
        public ToolStripComboBox toolStripComboBoxVariables;
        public DataGridView dataGridView1;

        public RDataUserControl()
        {
            toolStrip1 = new ToolStrip();
            toolStripLabel1 = new ToolStripLabel();
            toolStripButtonRefresh = new ToolStripButton();
            toolStripButtonLoad = new ToolStripButton();
            toolStripComboBoxVariables = new ToolStripComboBox();
            dataGridView1 = new DataGridView();
            SuspendLayout();

            toolStripLabel1.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            toolStripLabel1.Text = "Data";
            toolStripButtonRefresh.DisplayStyle = ToolStripItemDisplayStyle.Text;
            toolStripButtonRefresh.Text = "Refresh";
            toolStripButtonRefresh.ToolTipText = "Refresh the data variables of the workspace";
            // Starts disabled; nothing in this class enables it.
            toolStripButtonRefresh.Enabled = false;
            toolStripButtonRefresh.Click += new EventHandler(toolStripButtonRefresh_Click);
            toolStripButtonLoad.DisplayStyle = ToolStripItemDisplayStyle.Text;
            toolStripButtonLoad.Text = "Load...";
            toolStripButtonLoad.ToolTipText = "Load a data file (csv/txt)";
            toolStripButtonLoad.Click += new EventHandler(toolStripButtonLoad_Click);
            toolStripComboBoxVariables.DropDownStyle = ComboBoxStyle.DropDownList;
            toolStripComboBoxVariables.ToolTipText = "Data frames of the workspace";
            toolStripComboBoxVariables.SelectedIndexChanged += new EventHandler(toolStripComboBoxVariables_SelectedIndexChanged);
            toolStrip1.BackColor = Color.LightGray;
            toolStrip1.Items.AddRange(new ToolStripItem[] { toolStripLabel1, toolStripButtonRefresh, toolStripButtonLoad, toolStripComboBoxVariables });
            toolStrip1.Dock = DockStyle.Top;

            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.ReadOnly = true;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.BackgroundColor = Color.White;

            // The filling grid is added before the top-docked tool strip, so the strip docks first
            // and the grid fills the area below.
            Controls.Add(dataGridView1);
            Controls.Add(toolStrip1);
            Name = "RDataUserControl";
            Size = new Size(400, 250);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>Lists the data frames (and matrices) of the R workspace.</summary>
        public void RefreshVariables()
        {
            if (Engine == null) return;
            // R returns the names of global variables that are data frames or matrices; echoed ">
            // " lines and lines starting with "Error" are dropped, so an R error leaves the list
            // empty.
            List<string> Names = Engine.EvaluateIntern("Filter(function(v) is.data.frame(get(v, envir = globalenv())) || is.matrix(get(v, envir = globalenv())), ls(globalenv()))");
            object Selected = toolStripComboBoxVariables.SelectedItem;
            toolStripComboBoxVariables.Items.Clear();
            foreach (string n in Names)
            {
                if (n == null || n.StartsWith("> ") || n.StartsWith("Error")) continue;
                toolStripComboBoxVariables.Items.Add(n);
            }
            // The earlier choice is selected again only if still present; doing so raises
            // SelectedIndexChanged and reloads that data frame.
            if (Selected != null && toolStripComboBoxVariables.Items.Contains(Selected)) toolStripComboBoxVariables.SelectedItem = Selected;
        }

        private void toolStripButtonRefresh_Click(object sender, EventArgs e)
        {
            RefreshVariables();
        }

        /// <summary>Loads a delimited text file into the grid and makes it the current data set.</summary>
        public bool LoadFile(string File)
        {
            char Separator, DecSeparator;
            int English;
            // Field separator and decimal mark are guessed from the file itself.
            Helper.DetermineSeparator(File, "", out Separator, out DecSeparator, out English);
            ArrayList Names;
            List<HashSet<string>> Values;
            List<bool> IsNumeric;
            // The grid is emptied first so columns of the previous data set do not remain.
            dataGridView1.Rows.Clear();
            dataGridView1.Columns.Clear();
            Helper.LoadCSVDataFile(dataGridView1, File, DecSeparator, Separator, -1, -1, out Names, out Values, out IsNumeric);
            CurrentCSV = File;
            string RFile = File.Replace('\\', '/');
            // A ';' separator gives read.csv2, any other read.csv; e.g. C:\d\x.csv with ';' gives
            // data<-read.csv2("C:/d/x.csv").
            CurrentDataCommand = (Separator == ';' ? "data<-read.csv2(\"" : "data<-read.csv(\"") + RFile + "\")";
            FilterExpression = "";
            // Returns true whenever it gets here; errors arrive as exceptions, which both callers
            // show in a message box.
            return true;
        }

        private void toolStripButtonLoad_Click(object sender, EventArgs e)
        {
            string File = Helper.DoOpenFileDialog(ProgramProperties.Workfolder, "Data files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*", "");
            // An empty name means the dialog was cancelled.
            if (File == "") return;
            try
            {
                LoadFile(File);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>Shows a data frame of the workspace: R writes it to a CSV in AppData, which is loaded into the grid.</summary>
        private void toolStripComboBoxVariables_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Engine == null || toolStripComboBoxVariables.SelectedItem == null) return;
            string Name = toolStripComboBoxVariables.SelectedItem.ToString();
            // One file per variable name, e.g. "iris" gives data_iris.csv in AppDataPath.
            string File = Path.Combine(ProgramProperties.AppDataPath, "data_" + Name + ".csv");
            // row.names = FALSE keeps R's row names out of the file, so the grid shows only the
            // data columns.
            Engine.EvaluateIntern("write.csv(get(\"" + Name + "\", envir = globalenv()), \"" + File.Replace('\\', '/') + "\", row.names = FALSE)");
            // When R wrote no file, the grid and current data set stay as they were.
            if (!System.IO.File.Exists(File)) return;
            try
            {
                LoadFile(File);
                // Overrides the read.csv command LoadFile made: the data set is the workspace
                // variable itself, while CurrentCSV still names the exported file.
                CurrentDataCommand = "data<-" + Name;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
