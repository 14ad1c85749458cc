/*
 * Builds a checkable tree from a tabular data file and hands back the checked taxa as R vector
 * text. The constructor lays out the controls, has R convert a non-CSV file to a temporary CSV
 * when an engine is given, and calls Fill. Fill guesses the separator, takes the leading
 * non-numeric columns as levels and adds one path per row, so rows that share a prefix share
 * nodes. Each node's Tag holds its level index, which Collect uses to look up the header name in
 * Levels. In single-selection mode AfterCheck unchecks every other node, and GetSelection walks
 * the whole tree depth first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Taxonomic tree of a data set: the text columns, left to right, are the levels (e.g. Family,
    /// Genus, Species) and every distinct path is a branch. The checked taxa are the selection:
    /// GetSelection gives { names, levels }, both as R vectors (the argument gets the taxa, the
    /// argument the application names as "ignore" gets their levels).
    /// A file that is not CSV is read through R first.
    /// </summary>
    public class TaxTreeViewer : Form
    {
        private TreeView treeViewTaxa;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelBottom;
        /// <summary>
        /// When false, at most one node stays checked (see treeViewTaxa_AfterCheck).
        /// </summary>
        private bool Multi;
        /// <summary>
        /// Header names of the level columns in column order; a node's Tag is an index into this
        /// list.
        /// </summary>
        private List<string> Levels = new List<string>();

        public TaxTreeViewer(string DataFile, bool Multi, bool NotCsv, RWizardEngine Engine)
        {
            this.Multi = Multi;
            Text = "Taxonomic tree";
            Size = new Size(380, 500);
            StartPosition = FormStartPosition.CenterParent;
            treeViewTaxa = new TreeView { Dock = DockStyle.Fill, CheckBoxes = true, HideSelection = false };
            treeViewTaxa.AfterCheck += new TreeViewEventHandler(treeViewTaxa_AfterCheck);
            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(40, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(120, 6), Size = new Size(75, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            panelBottom.Controls.Add(buttonOK);
            panelBottom.Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            // The Fill-docked tree is added before the bottom panel because docking runs in
            // reverse z-order: the panel takes its strip first and the tree gets the rest.
            Controls.Add(treeViewTaxa);
            Controls.Add(panelBottom);

            string csv = DataFile;
            if (NotCsv && Engine != null)
            {
                // Backslashes become slashes because both paths are written inside R string
                // literals, where a backslash is an escape.
                csv = Path.Combine(ProgramProperties.AppDataPath, "taxtree.csv").Replace('\\', '/');
                string f = DataFile.Replace('\\', '/');
                // An .rdata file is loaded and its first stored object is written out; any other
                // file is read with a header row, and fill=TRUE pads short rows. XX_tt is removed
                // afterwards.
                if (f.ToLowerInvariant().EndsWith(".rdata"))
                    Engine.EvaluateIntern("XX_tt <- get(load(\"" + f + "\")[1]); write.csv(as.data.frame(XX_tt), \"" + csv + "\", row.names=FALSE); rm(XX_tt)");
                else
                    Engine.EvaluateIntern("XX_tt <- read.table(\"" + f + "\", header=TRUE, fill=TRUE); write.csv(XX_tt, \"" + csv + "\", row.names=FALSE); rm(XX_tt)");
            }
            // A read error is shown in a message box and is not thrown, so the dialog still opens.
            try { Fill(csv); } catch (Exception ex) { MessageBox.Show("Could not read the data: " + ex.Message); }
        }

        private void Fill(string csv)
        {
            string[] lines = File.ReadAllLines(csv);
            // An empty file or a header with no rows adds no nodes and leaves Levels empty.
            if (lines.Length < 2) return;
            // Semicolon if the header has more ';' than ','; otherwise tab if it has a tab;
            // otherwise comma. For example, "Family;Genus;Species" gives ';', and "a,b<tab>c"
            // gives tab, because 0 semicolons is not more than 1 comma.
            char sep = lines[0].Count(c => c == ';') > lines[0].Count(c => c == ',') ? ';' : (lines[0].Contains('\t') ? '\t' : ',');
            List<string> header = Helper.Split(lines[0], sep).Select(s => s.Trim('"', ' ')).ToList();
            List<List<string>> rows = new List<List<string>>();
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim() == "") continue;
                rows.Add(Helper.Split(lines[i], sep).Select(s => s.Trim('"', ' ')).ToList());
            }
            // the levels are the leading text columns
            List<int> levelCols = new List<int>();
            // Columns are scanned left to right. A column is numeric when, in the first 50 rows,
            // every cell is missing, empty or parses as a number (a decimal comma is accepted).
            // The first numeric column ends the levels. With Family,Genus,Species,Lat,Lon,Notes
            // the levels are the first three, and Notes is never a level.
            for (int c = 0; c < header.Count; c++)
            {
                double d;
                bool numeric = rows.Take(50).All(r => c >= r.Count || r[c] == "" || double.TryParse(r[c].Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d));
                if (numeric) break;
                levelCols.Add(c);
            }
            foreach (int c in levelCols) Levels.Add(header[c]);
            // Painting is suspended while the nodes are added and resumed at EndUpdate.
            treeViewTaxa.BeginUpdate();
            foreach (List<string> r in rows)
            {
                TreeNodeCollection nodes = treeViewTaxa.Nodes;
                // Each row walks down from the roots, reusing the node keyed by the cell text or
                // creating it. "Felidae,Lynx,L. lynx" and "Felidae,Lynx,L. pardinus" therefore
                // share Felidae and Lynx. An empty or missing cell ends that row's path.
                for (int l = 0; l < levelCols.Count; l++)
                {
                    int c = levelCols[l];
                    if (c >= r.Count || r[c] == "") break;
                    TreeNode n = nodes.ContainsKey(r[c]) ? nodes[r[c]] : nodes.Add(r[c], r[c]);
                    // The Tag is the depth l, which is also the index of the level's name in
                    // Levels.
                    n.Tag = l;
                    nodes = n.Nodes;
                }
            }
            treeViewTaxa.EndUpdate();
        }

        private bool Checking = false;
        private void treeViewTaxa_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // Only a new check in single mode does anything. Unchecks, including those UncheckAll
            // makes (they raise AfterCheck again), return here.
            if (Multi || Checking || !e.Node.Checked) return;
            Checking = true;
            UncheckAll(treeViewTaxa.Nodes, e.Node);
            Checking = false;
        }

        private void UncheckAll(TreeNodeCollection nodes, TreeNode keep)
        {
            foreach (TreeNode n in nodes)
            {
                // The recursion visits every node, not just siblings, so one checked node remains
                // in the whole tree. Checking a node does not change its children.
                if (n != keep && n.Checked) n.Checked = false;
                UncheckAll(n.Nodes, keep);
            }
        }

        /// <summary>
        /// Pre-order walk, parent before children, so names and levels stay parallel lists in tree
        /// order.
        /// </summary>
        private void Collect(TreeNodeCollection nodes, List<string> names, List<string> levels)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Checked)
                {
                    names.Add(n.Text);
                    levels.Add(Levels[(int)n.Tag]);
                }
                Collect(n.Nodes, names, levels);
            }
        }

        /// <summary>{ checked taxa, their levels }, each "x" or c("a","b").</summary>
        public string[] GetSelection()
        {
            List<string> names = new List<string>();
            List<string> levels = new List<string>();
            Collect(treeViewTaxa.Nodes, names, levels);
            // Both lists are converted in the same way, so the i-th level belongs to the i-th
            // name.
            return new string[] { SelectValueDialog.ToRVector(names, false), SelectValueDialog.ToRVector(levels, false) };
        }
    }
}
