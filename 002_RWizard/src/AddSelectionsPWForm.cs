using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib.Geometry;
using TorleNo;

namespace RWizard
{
    /// <summary>
    /// Region selection window over one or two selections DBs (part 001 ModestRSelectionsDB): the
    /// regions are shown as a tree with check boxes, and the ticked ones are returned by
    /// CheckedSelectionNodes2. AddShapefile imports the features of a shapefile, grouped by one of
    /// its attribute fields, as new regions of the first DB (created if it does not exist), so that
    /// they can be chosen the same way; DeleteTmp removes them again.
    /// </summary>
    public class AddSelectionsPWForm : Form
    {
        private RWizardEngine Engine;
        private ModestRSelectionsDB SelectionsDB1 = null;
        private ModestRSelectionsDB SelectionsDB2 = null;
        private string SelectionsDBFile1;

        /// <summary>
        /// Field of the shapefile whose values name the features (set by AddShapefile).
        /// </summary>
        public string SelectedFeature = "";

        public TreeView treeView1;
        private Label label1;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelBottom;

        public AddSelectionsPWForm(string SelectionsDBFile1, string SelectionsDBFile2, RWizardEngine Engine)
        {
            this.Engine = Engine;
            this.SelectionsDBFile1 = SelectionsDBFile1;
            InitializeComponent();
            if (!string.IsNullOrEmpty(SelectionsDBFile1) && File.Exists(SelectionsDBFile1))
                SelectionsDB1 = new ModestRSelectionsDB(SelectionsDBFile1, ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
            if (!string.IsNullOrEmpty(SelectionsDBFile2) && File.Exists(SelectionsDBFile2))
                SelectionsDB2 = new ModestRSelectionsDB(SelectionsDBFile2, ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
            FillTree();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.treeView1 = new TreeView();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.panelBottom = new Panel();
            this.SuspendLayout();
            this.label1.Dock = DockStyle.Top;
            this.label1.Height = 22;
            this.label1.Text = "Tick the regions to use:";
            this.treeView1.Dock = DockStyle.Fill;
            this.treeView1.CheckBoxes = true;
            this.treeView1.HideSelection = false;
            this.buttonOK.Location = new Point(230, 8);
            this.buttonOK.Size = new Size(75, 24);
            this.buttonOK.Text = "OK";
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonCancel.Location = new Point(312, 8);
            this.buttonCancel.Size = new Size(75, 24);
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.panelBottom.Dock = DockStyle.Bottom;
            this.panelBottom.Height = 40;
            this.panelBottom.Controls.AddRange(new Control[] { buttonOK, buttonCancel });
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panelBottom);
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(400, 480);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Fills the tree with the regions of both DBs, children under their parents, keeping the ticks.
        /// </summary>
        private void FillTree()
        {
            HashSet<string> Checked = new HashSet<string>();
            foreach (TreeNode TN in AllTreeNodes(treeView1.Nodes))
                if (TN.Checked) Checked.Add(TreeKey(TN));
            treeView1.BeginUpdate();
            treeView1.Nodes.Clear();
            foreach (ModestRSelectionsDB DB in new ModestRSelectionsDB[] { SelectionsDB1, SelectionsDB2 })
            {
                if (DB == null) continue;
                List<MRSelectionNode> Nodes = DB.ListaCompletaNodos();
                if (Nodes == null) continue;
                Dictionary<long, TreeNode> ByKey = new Dictionary<long, TreeNode>();
                foreach (MRSelectionNode N in Nodes)
                {
                    TreeNode TN = new TreeNode(N.Nombre);
                    TN.Tag = N;
                    if (!N.TieneSeleccion) TN.ForeColor = Color.Gray;
                    ByKey[N.Clave] = TN;
                }
                foreach (MRSelectionNode N in Nodes)
                {
                    TreeNode TN = ByKey[N.Clave];
                    TreeNode Parent;
                    if (N.Padre != ModestRSelectionsDB.NODONIVELCERO && ByKey.TryGetValue(N.Padre, out Parent))
                        Parent.Nodes.Add(TN);
                    else
                        treeView1.Nodes.Add(TN);
                    if (Checked.Contains(TreeKey(TN))) TN.Checked = true;
                }
            }
            treeView1.EndUpdate();
        }

        private static string TreeKey(TreeNode TN)
        {
            MRSelectionNode N = (MRSelectionNode)TN.Tag;
            return (N.DB == null ? "" : N.DB.GetDBFileName()) + "|" + N.Clave;
        }

        private static IEnumerable<TreeNode> AllTreeNodes(TreeNodeCollection Nodes)
        {
            foreach (TreeNode TN in Nodes)
            {
                yield return TN;
                foreach (TreeNode Child in AllTreeNodes(TN.Nodes)) yield return Child;
            }
        }

        /// <summary>
        /// The ticked regions, in tree order; Count is set to their number.
        /// </summary>
        public List<MRSelectionNode> CheckedSelectionNodes2(ref int Count)
        {
            List<MRSelectionNode> Result = new List<MRSelectionNode>();
            foreach (TreeNode TN in AllTreeNodes(treeView1.Nodes))
                if (TN.Checked) Result.Add((MRSelectionNode)TN.Tag);
            Count = Result.Count;
            return Result;
        }

        /// <summary>
        /// Imports the features of a shapefile as regions of the first DB, under a new region named
        /// after the file (below Parent, or at the top when Parent is null). The field that names the
        /// features is taken from FeatureDialog when the caller has shown it already, otherwise it is
        /// asked here. With JustFeatures (radioButton1 of the dialog) nothing is imported. Returns the
        /// keys of the new top region and of every imported region; NothingSelected is set when the
        /// user cancels.
        /// </summary>
        public List<long> AddShapefile(string ShapeFileName, out MRSelectionNode Node, ref bool JustFeatures, MRSelectionNode Parent, FeatureChooseDialog2 FeatureDialog, ref bool NothingSelected)
        {
            List<long> Keys = new List<long>();
            Node = null;
            NothingSelected = false;
            ModestRLib.Shapefile.ShapeFile SF = new ModestRLib.Shapefile.ShapeFile(ShapeFileName);
            if (FeatureDialog == null)
            {
                FeatureDialog = new FeatureChooseDialog2();
                foreach (KeyValuePair<string, HashSet<string>> Field in SF.GetShapeSchema())
                    FeatureDialog.listView1.Items.Add(new ListViewItem(new string[] { Field.Key, string.Join(";", Field.Value.ToArray()) }));
                if (FeatureDialog.listView1.Items.Count > 0) FeatureDialog.listView1.Items[0].Selected = true;
                if (FeatureDialog.ShowDialog() == DialogResult.Cancel)
                {
                    NothingSelected = true;
                    return Keys;
                }
                JustFeatures = FeatureDialog.radioButton1.Checked;
            }
            if (FeatureDialog.listView1.SelectedItems.Count == 0)
            {
                NothingSelected = true;
                return Keys;
            }
            SelectedFeature = FeatureDialog.listView1.SelectedItems[0].SubItems[0].Text;
            if (JustFeatures) return Keys;

            if (SelectionsDB1 == null)
            {
                if (File.Exists(SelectionsDBFile1))
                    SelectionsDB1 = new ModestRSelectionsDB(SelectionsDBFile1, ModestRSelectionsDB.ModestRSelectionsDBType.UserDB);
                else
                    SelectionsDB1 = ModestRSelectionsDB.CreateSelectionsDB(SelectionsDBFile1);
            }
            long ParentKey = Parent == null ? ModestRSelectionsDB.NODONIVELCERO : Parent.Clave;
            string FinalName;
            SelectionsDB1.InsertSelection(Path.GetFileNameWithoutExtension(ShapeFileName), ShapeFileName, ParentKey, null, null, null, false, false, false, true, out FinalName);
            long NodeKey = SelectionsDB1.GetKey(FinalName, ParentKey, true);
            Node = SelectionsDB1.GetNodo(NodeKey);
            Keys.Add(NodeKey);

            Dictionary<string, List<ExPolygonF>> NamedPolygons;
            Dictionary<string, List<Point3D>> NamedPoints;
            if (SF.GetGrouppedPointsAndPolygons(out NamedPolygons, out NamedPoints, SelectedFeature))
            {
                foreach (KeyValuePair<string, List<ExPolygonF>> P in NamedPolygons)
                {
                    string FinalName2;
                    SelectionsDB1.InsertSelection(P.Key, "", NodeKey, P.Value, null, null, false, false, false, true, out FinalName2);
                    Keys.Add(SelectionsDB1.GetKey(FinalName2, NodeKey, true));
                }
            }
            FillTree();
            return Keys;
        }

        /// <summary>
        /// Removes an imported region (and its children) from the DB of Node again.
        /// </summary>
        public void DeleteTmp(MRSelectionNode Node, long Key)
        {
            ModestRSelectionsDB DB = (Node != null && Node.DB != null) ? Node.DB : SelectionsDB1;
            if (DB == null) return;
            DB.DeleteSelection(Key, true, false);
        }
    }
}
