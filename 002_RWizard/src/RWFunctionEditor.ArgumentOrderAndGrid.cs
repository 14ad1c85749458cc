/*
 * Lets the user reorder and include arguments for a function variant under a manual extension
 * other than "_default". It also keeps the help buttons and data-file controls aligned when the
 * split panels resize, collects the distinct values of each column of a delimited data file, and
 * shows an R raster summary in the data grid. The up and down handlers move the selected tree node
 * first. They then rebuild the order list from where the nodes now sit and store it in the form's
 * ArgumentOrders under "package-function-variant". GenerateColumnValues fills ColumnValues and
 * clears NotAllDataLoades, which the variable picker in the other part checks before opening.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RDotNet;

namespace RWizard
{
    public partial class RWFunctionEditor : Form
    {
        /// <summary>
        /// Moves the selected argument node one place up among its siblings, wrapping to the end
        /// when it is already first. It then records the resulting argument order for the current
        /// manual extension.
        /// </summary>
        private void MIUp_Click(object sender, EventArgs e)
        {
            string manextension = ProgramProperties.CurrentManualExtension;
            if (manextension == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }
            RFunctionEntry en = new RFunctionEntry();
            en.Package = Rfunction.Package.Name;
            en.Function = Rfunction.NameSection;
            en.FunctionVariant = CurrentFn.Name;
            en.Argument = CurrentArg.Name;

            TreeNode PrevParent = treeViewFunction.SelectedNode;
            TreeNode Parent = PrevParent.Parent;

            // Example of the wrap: with three siblings and index 0 selected, the index becomes -1
            // and is set to 2. After removal only two nodes remain, so the branch below appends
            // the node at the end.
            int NewNodeIndex = treeViewFunction.SelectedNode.Index - 1;
            if (NewNodeIndex < 0)
                NewNodeIndex = Parent.Nodes.Count - 1;

            // The node is removed before reinsertion, so the target index refers to the shortened
            // collection; an index past the last remaining node falls through to Add.
            Parent.Nodes.RemoveAt(treeViewFunction.SelectedNode.Index);
            if (NewNodeIndex <= (Parent.Nodes.Count - 1))
                Parent.Nodes.Insert(NewNodeIndex, PrevParent);
            else
                Parent.Nodes.Add(PrevParent);
            treeViewFunction.SelectedNode = PrevParent;


            // Pairs the moved argument with its new position; it is added only when the stored
            // order does not already name this argument.
            KeyValuePair<string, int> ItModofyArgOrder = new KeyValuePair<string, int>(en.Argument, NewNodeIndex);
            List<KeyValuePair<string, int>> myOrders = new List<KeyValuePair<string, int>>();

            // Reads the stored order for this variant from RCommandReference and re-indexes each
            // listed argument to where its node now sits in the tree. Names that match no node
            // text are dropped from the new list.
            object oMyOrders = RCommandReference.ArgumentOrders[en.Package + "-" + en.Function + "-" + en.FunctionVariant];
            bool isincluded = false;
            if (oMyOrders != null)
            {
                List<KeyValuePair<string, int>> Orders = (List<KeyValuePair<string, int>>)oMyOrders;

                for (int i1 = 0; i1 < Orders.Count; i1++)
                {
                    KeyValuePair<string, int> v = Orders[i1];
                    string genordername = v.Key;
                    if (genordername == en.Argument)
                    {
                        isincluded = true;
                    }
                    // The scan stops at the first node whose text equals the name, so if two nodes
                    // share a text, the first position is recorded.
                    for (int i2 = 0; i2 < Parent.Nodes.Count; i2++)
                    {
                        TreeNode t = Parent.Nodes[i2];
                        if (t.Text == genordername)
                        {
                            KeyValuePair<string, int> nv = new KeyValuePair<string, int>(v.Key, i2);
                            myOrders.Add(nv);
                            break;
                        }
                    }
                }
            }
            if (!isincluded) myOrders.Add(ItModofyArgOrder);

            // A new order supersedes any pending deletion recorded for this argument, whose key
            // adds the argument name to the variant key.
            if (ArgumentOrders_Del.ContainsKey(en.Package + "-" + en.Function + "-" + en.FunctionVariant + "-" + en.Argument))
            {
                ArgumentOrders_Del.Remove(en.Package + "-" + en.Function + "-" + en.FunctionVariant + "-" + en.Argument);
            }
            // Written to the form's own ArgumentOrders, not to the RCommandReference table read
            // above.
            ArgumentOrders[en.Package + "-" + en.Function + "-" + en.FunctionVariant] = myOrders;

            // The information dialog appears after every edit until its checkbox is ticked, which
            // switches the ShowManExMessage setting off for later edits.
            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage sme = new ShowManExMessage();
                sme.ShowDialog();
                if (sme.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }

        }

        /// <summary>
        /// Mirrors MIUp_Click but without wrapping: on the last node the target index is clamped,
        /// so removing and reinserting leaves the node where it was. The order bookkeeping that
        /// follows is the same as in the upward move.
        /// </summary>
        private void MIDn_Click(object sender, EventArgs e)
        {
            string manextension = ProgramProperties.CurrentManualExtension;
            if (manextension == "_default")
            {
                MessageBox.Show("cannot edit default manual.");
                return;
            }

            RFunctionEntry en = new RFunctionEntry();
            en.Package = Rfunction.Package.Name;
            en.Function = Rfunction.NameSection;
            en.FunctionVariant = CurrentFn.Name;
            en.Argument = CurrentArg.Name;

            TreeNode PrevParent = treeViewFunction.SelectedNode;
            TreeNode Parent = PrevParent.Parent;


            // Example: with four siblings and index 3 selected, the result 4 is clamped to 3;
            // after removal Count is 3, and Insert at 3 puts the node back at the end.
            int NewNodeIndex = treeViewFunction.SelectedNode.Index + 1;
            if (NewNodeIndex >= Parent.Nodes.Count)
                NewNodeIndex = Parent.Nodes.Count - 1;

            Parent.Nodes.RemoveAt(treeViewFunction.SelectedNode.Index);
            Parent.Nodes.Insert(NewNodeIndex, PrevParent);
            treeViewFunction.SelectedNode = PrevParent;


            KeyValuePair<string, int> ItModofyArgOrder = new KeyValuePair<string, int>(en.Argument, NewNodeIndex);
            List<KeyValuePair<string, int>> myOrders = new List<KeyValuePair<string, int>>();

            object oMyOrders = RCommandReference.ArgumentOrders[en.Package + "-" + en.Function + "-" + en.FunctionVariant];
            bool isincluded = false;
            if (oMyOrders != null)
            {
                List<KeyValuePair<string, int>> Orders = (List<KeyValuePair<string, int>>)oMyOrders;

                for (int i1 = 0; i1 < Orders.Count; i1++)
                {
                    KeyValuePair<string, int> v = Orders[i1];
                    string genordername = v.Key;
                    if (genordername == en.Argument)
                    {
                        isincluded = true;
                    }
                    for (int i2 = 0; i2 < Parent.Nodes.Count; i2++)
                    {
                        TreeNode t = Parent.Nodes[i2];
                        if (t.Text == genordername)
                        {
                            KeyValuePair<string, int> nv = new KeyValuePair<string, int>(v.Key, i2);
                            myOrders.Add(nv);
                            break;
                        }
                    }
                }
            }
            if (!isincluded) myOrders.Add(ItModofyArgOrder);


            if (ArgumentOrders_Del.ContainsKey(en.Package + "-" + en.Function + "-" + en.FunctionVariant + "-" + en.Argument))
            {
                ArgumentOrders_Del.Remove(en.Package + "-" + en.Function + "-" + en.FunctionVariant + "-" + en.Argument);
            }

            ArgumentOrders[en.Package + "-" + en.Function + "-" + en.FunctionVariant] = myOrders;

            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage sme = new ShowManExMessage();
                sme.ShowDialog();
                if (sme.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        /// <summary>
        /// Opens AddArgumentsForm, seeded with the arguments the current manual extension already
        /// includes for this variant. When the dialog returns OK, the chosen list is stored in the
        /// form's IncludedArguments.
        /// </summary>
        private void bAddArguments_Click(object sender, EventArgs e)
        {
            string manextension = ProgramProperties.CurrentManualExtension;
            if (manextension == "_default")
            {
                MessageBox.Show("Cannot edit default manual. Select another manual extension in the program properties if you wih to define a manual extension.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            RFunctionEntry en = new RFunctionEntry();
            en.Package = Rfunction.Package.Name;
            en.Function = Rfunction.NameSection;
            en.FunctionVariant = CurrentFn.Name;
            List<IncludeArguments> includedargs = RCommandReference.GetIncludedArgumentsManualExtensionEntry(en, manextension);
            AddArgumentsForm aaf = new AddArgumentsForm(rCommandReference1, includedargs, en.Package + "-" + en.Function + "-" + en.FunctionVariant);
            DialogResult dr = aaf.ShowDialog();
            // Any result other than OK leaves IncludedArguments untouched and shows no information
            // dialog.
            if (dr != DialogResult.OK) return;

            List<IncludeArguments> argstoinclude = aaf.GetIncludedArguments();
            IncludedArguments[en.Package + "-" + en.Function + "-" + en.FunctionVariant + "-" + en.Argument] = argstoinclude;

            if (ProgramProperties.ShowManExMessage)
            {
                ShowManExMessage sme = new ShowManExMessage();
                sme.ShowDialog();
                if (sme.checkBox1.Checked)
                    ProgramProperties.ShowManExMessage = false;
            }
        }

        /// <summary>
        /// Keeps the HTML help button 5 px from the panel's right edge and places the PDF button
        /// directly to its left at the same height.
        /// </summary>
        private void splitContainer2_Panel1_Resize(object sender, EventArgs e)
        {
            buttonHtmlHelp.Location = new Point(splitContainer2.Panel1.Width - buttonHtmlHelp.Width - 5, buttonHtmlHelp.Location.Y);
            buttonPDFHelp.Location = new Point(buttonHtmlHelp.Location.X - buttonPDFHelp.Width, buttonHtmlHelp.Location.Y);
        }

        /// <summary>
        /// The data-file box starts at x=176 and stops 4 px short of the panel edge: a 600 px panel
        /// gives a width of 420. The load button is right-aligned 5 px from the edge.
        /// </summary>
        private void splitContainer2_Panel2_Resize(object sender, EventArgs e)
        {
            textBoxDataFile.Location = new Point(176, 8);
            textBoxDataFile.Width = splitContainer2.Panel2.Width - (176 + 4);
            buttonLoadData.Location = new Point(splitContainer2.Panel2.Width - buttonLoadData.Width - 5, buttonLoadData.Location.Y);
        }

        /// <summary>
        /// Builds ColumnValues with one set of distinct, quote-stripped and trimmed values per
        /// column in the application's column range, skipping the header row. Fields are split on
        /// ';' when the decimal separator is a comma and on ',' otherwise, matching write.csv2 and
        /// write.csv output.
        /// </summary>
        public void GenerateColumnValues(string CSV)
        {

            ShowWait();

            List<string> result = new List<string>();

            List<string> results = Helper.ReadTextFile2(CSV);
            if (AppFn != null)
            {
                // A restricted column range disables both save buttons, because only part of the
                // file is represented.
                if (AppFn.StartColumn != -1 || AppFn.EndColumn != -1)
                {
                    toolStripButtonSave.Enabled = false;
                    toolStripButtonSaveAs.Enabled = false;
                }
            }

            if (results.Count == 0) return;
            string firstrow = results[0];
            string[] titlestrings = new string[] { };
            if (ProgramProperties.DecimalSeparator == ",")
                titlestrings = firstrow.Split(new char[] { ';' });
            else
                titlestrings = firstrow.Split(new char[] { ',' });


            ColumnValues = new List<HashSet<string>>();
            List<DataGridViewRow> Rows = new List<DataGridViewRow>();
            IsNumeric = new List<bool>();

            // StartColumn and EndColumn are 1-based, with -1 meaning unset. Example: StartColumn 3
            // and EndColumn 5 give startCol 2 and stopCol 4, so 0-based columns 2 and 3 are read
            // and the end column itself is excluded.
            int startCol = 0;//note already decreased by 1
            if (AppFn != null)
                if (AppFn.StartColumn != -1)
                    startCol = AppFn.StartColumn - 1;

            int stopCol = -1;
            if (AppFn != null)
                if (AppFn.EndColumn != -1)
                    stopCol = AppFn.EndColumn - 1; //Note already decreased by 1

            int stop = stopCol;
            // Without an end column, the header's field count bounds the range.
            if (stop == -1)
                stop = titlestrings.Length;

            // The header text is cleaned but not kept; this loop only creates one empty set per
            // column in the range.
            for (int i = startCol; i < stop; i++)
            {
                string s = titlestrings[i];
                string ss = s.Replace('"', ' ');
                ss = ss.Trim();

                ColumnValues.Add(new HashSet<string>());
            }
            for (int i = 1; i < results.Count; i++)
            {

                string[] strings = new string[] { };
                if (ProgramProperties.DecimalSeparator == ",")
                    strings = results[i].Split(new char[] { ';' });
                else
                    strings = results[i].Split(new char[] { ',' });

                // Each row's bound is the smallest of the configured stop, the row's own field
                // count and the header-derived stop. Example: with stop 5, a row with three fields
                // reads only up to index 2, so short rows are not indexed past their end.
                int stop2 = stopCol;
                if (stop2 == -1 || stop2 > strings.Length)
                    stop2 = strings.Length;
                if (stop2 > stop)
                    stop2 = stop;

                for (int j = startCol; j < stop2; j++)
                {
                    string s = strings[j];

                    // Double quotes become spaces and are then trimmed, so "a" and a fall into the
                    // same set entry.
                    s = s.Replace('"', ' ');
                    s = s.Trim();
                    // Subtracting startCol maps the file column to its set: with startCol 2, file
                    // column 2 goes into set 0.
                    HashSet<string> hs = ColumnValues[j - startCol];
                    hs.Add(s);
                }

            }


            NotAllDataLoades = false;
            HideWait();
        }


        /// <summary>
        /// Loads the raster through R's raster package into the R variable rasterdata and runs the
        /// summary script on it. Each "property: value" line of the summary becomes a row in a
        /// rebuilt two-column grid.
        /// </summary>
        private void LoadASCDataFile(string ASC, bool GeneratePreCommand2)
        {
            ShowWait();
            string[] names = ASC.Split(new char[] { '/', '\\' });
            string name = names[names.Length - 1];
            name = name.Substring(0, name.Length - 4);


            this.RWizard.EvaluateIntern2("library(raster)");
            // Backslashes and double quotes are escaped so the path survives inside the R string
            // literal: C:\d\x.asc becomes C:\\d\\x.asc between the quotes.
            string escapedASC = ASC.Replace("\\", "\\\\").Replace("\"", "\\\"");
            List<string> result = this.RWizard.EvaluateIntern("rasterdata <- raster(\"" + escapedASC + "\")");

            string S = this.RWizard.ExecuteSummaryScript("rasterdata");
            // Splitting on both \r and \n leaves empty entries between CRLF pairs; the whitespace
            // check below skips them.
            string[] LinesInFile = S.Split(new char[] { '\r', '\n' });


            dataGridView111.Columns.Clear();
            dataGridView111.AutoGenerateColumns = false;
            DataGridViewColumn col = new DataGridViewTextBoxColumn();

            col.FillWeight = 1;
            col.HeaderText = "Property";
            col.Name = "Property";

            DataGridViewColumn col1 = new DataGridViewTextBoxColumn();
            col1.FillWeight = 1;
            col1.HeaderText = "Value";
            col1.Name = "Value";

            dataGridView111.Columns.Add(col);
            dataGridView111.Columns.Add(col1);

            foreach (string s in LinesInFile)
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    continue;
                }
                // Only the first colon splits a line, so "crs : +proj=longlat" gives the property
                // "crs " and the value " +proj=longlat", keeping any later colons in the value.
                // Lines without a colon are dropped.
                int ind = s.IndexOf(':');
                if (ind < 0) continue;
                string val1 = s.Substring(0, ind);
                string val2 = s.Substring(ind+1);
                DataGridViewRow row = new DataGridViewRow();
                row.CreateCells(dataGridView111, val1, val2);
                dataGridView111.Rows.Add(row);
            }
        }


        /// <summary>
        /// Replaces the data grid with a new one docked in panelDData, with the same name, layout
        /// and cell-edit and header-click handlers. The previous grid is hidden before the field is
        /// reassigned.
        /// </summary>
        private void NewDataGridView()
        {
            if (dataGridView111 != null)
            {
                dataGridView111.Hide();
            }
            dataGridView111 = new DataGridView();

            dataGridView111.Name = "dataGridView1";
            dataGridView111.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView111.TabIndex = 6;
            dataGridView111.Location = new Point(8, 38);
            dataGridView111.RowHeadersWidth = 10;
            dataGridView111.CellEndEdit += new DataGridViewCellEventHandler(dataGridView1_CellEndEdit);
            dataGridView111.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(dataGridView1_ColumnHeaderMouseClick);
            dataGridView111.Parent = panelDData;
            dataGridView111.Dock = DockStyle.Fill;
            dataGridView111.Show();
        }
    }
}
