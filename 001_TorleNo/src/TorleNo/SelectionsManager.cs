/*
 * Lets the user browse and edit a tree of stored shapes kept in a ModestRSelectionsDB. Each tree
 * node is a TreeNode whose Tag is an MRSelectionNode, and PopulateNode loads tree levels from the
 * database only when a node is selected or expanded. The form switches between a read-only browse
 * state and an add or edit state (AddingVar, EdittingVar). In those states the shared fields
 * CurrentPadre, CurrentSelectionData and CurrentPreviewData collect the target parent key and the
 * polygons imported from SHP, KML or CSV files, until Save writes them through InsertSelection or
 * UpdateSelection. Every save, move, delete or import ends by reloading part or all of the tree
 * from the database, so a TreeNode held across those calls may no longer be in the tree. Deletes
 * and imports set recompact, which makes Close vacuum the database, and branch exports and
 * portable-database imports run through TaskUtils with a cancellable wait form.
 */
using Ionic.Zip;
using ModestRCustomControls;
using ModestRLib;
using ModestRLib.Geometry;
using ModestRLib.Shapefile;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using static TorleNo.TaskUtils;

namespace TorleNo
{
    /// <summary>
    /// The handlers keep at most one of AddingVar and EdittingVar true. While either is set,
    /// setReadOnlyForm(false) has disabled treeViewSelections, and btSaveChanges or btDiscard bring
    /// the form back to browse mode through RefreshTree.
    /// </summary>
    public class SelectionsManager : Form
    {
        /// <summary>
        /// Win32 SendMessage, called only from DragScroll to send the tree a message while a drag
        /// hovers near its top or bottom edge.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);

        /// <summary>
        /// Taken from DefaultOptions.MapProperties. It supplies the database paths compared in the
        /// constructor, the ogr2ogr path used for shapefile export and the settings passed to
        /// ImportShapeFileDialog.Run.
        /// </summary>
        private MapProperties mapProperties;
        private DefaultOptsObject DefaultOptions;
        /// <summary>
        /// The open selections database. Every read, insert, move and delete in the form goes
        /// through it or through the DB reference carried by each MRSelectionNode.
        /// </summary>
        private ModestRSelectionsDB SelectionDB;
        /// <summary>
        /// Set by a delete and by ImportFiles; when true, btClose_Click_1 runs SelectionDB.Vacuum
        /// before closing. Nothing resets it, so one delete in a session is enough to vacuum on
        /// exit.
        /// </summary>
        private bool recompact = false;

        /// <summary>
        /// Backing fields for the two mode flags. Assign them through EdittingVar and AddingVar so
        /// that lbStatus follows.
        /// </summary>
        private bool _EdittingVar = false;
        private bool _AddingVar = false;

        /// <summary>
        /// RootNode is the top node, whose Tag carries Clave -1. CurrentSelectedNode is the node
        /// the current edit, add, delete or import acts on. DraggedNode is remembered in ItemDrag
        /// for use in DragDrop.
        /// </summary>
        private
        TreeNode RootNode,
          CurrentSelectedNode = null, DraggedNode;

        /// <summary>
        /// Working copy of the polygons for the node being added or edited. Null means no shape
        /// data, and null is what gets stored after the user clears it. Assign through
        /// CurrentSelectionData so the buttons and labels follow.
        /// </summary>
        private
        List<ExPolygonF> _CurrentSelectionData = null;
        /// <summary>
        /// Works like the selection data, but holds the node's own preview polygons; null means
        /// there is no specific preview.
        /// </summary>
        private
        List<ExPolygonF> _CurrentPreviewData = null;

        /// <summary>
        /// Clave of the node under which a new or edited selection will be stored; -1 means
        /// directly under the root. CheckNameIsValid, InsertSelection, MoveSelection and both
        /// AddNewVar overloads read it, so set it before calling any of them.
        /// </summary>
        private long CurrentPadre = 0;

        /// <summary>
        /// Guards against re-entry into treeViewSelections_AfterExpand while that handler is
        /// populating a node.
        /// </summary>
        private bool internalOperation = false;

        /// <summary>
        /// Background of groupBoxSelectionEdit while adding or editing; setReadOnlyForm(true)
        /// restores the system colour.
        /// </summary>
        private Color EditingColor = Color.LightGray;

        /// <summary>
        /// Opens the database at databaseFile, or creates it when the file does not exist yet, and
        /// then fills the tree.
        /// </summary>
        public SelectionsManager(DefaultOptsObject DefaultOptions, string databaseFile)
        {
            InitializeComponent();
            panelPreviewCoords.Show();
            lbStatus.Text = "";

            this.DefaultOptions = DefaultOptions;
            mapProperties = DefaultOptions.MapProperties;

            // The integrated pre-selections file is opened as IntegratedModestRDB and any other
            // path as UserDB. The path is compared as an exact string, so the same file reached
            // through a differently written path opens as UserDB.
            ModestRSelectionsDB.ModestRSelectionsDBType dbType = ModestRSelectionsDB.ModestRSelectionsDBType.UserDB;
            if( databaseFile == mapProperties.ModestRPreSelectionsDB ) dbType = ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB;                
            // CreateSelectionsDB takes no type, so dbType only matters when the file already
            // exists.
            if (!File.Exists(databaseFile))
            {
                SelectionDB = ModestRSelectionsDB.CreateSelectionsDB(databaseFile);                
            }
            else
            {
                SelectionDB = new ModestRSelectionsDB(databaseFile, dbType);
            }
            // Must come after SelectionDB is assigned, because the root MRSelectionNode is built
            // from it.
            PopulateTreeView();
        }

        /// <summary>
        /// Default entry point: manages the user database named in the map properties.
        /// </summary>
        public SelectionsManager(DefaultOptsObject DefaultOptions) : this(DefaultOptions, DefaultOptions.MapProperties.UserPreSelectionsDB)
        {
            
        }

        #region Getters and setters

        /// <summary>
        /// Both mode setters write the same lbStatus, so the last assignment wins. For example,
        /// setting EdittingVar = false after AddingVar = true blanks the label even though adding
        /// is still on.
        /// </summary>
        private bool EdittingVar
        {
            get { return _EdittingVar; }
            set {
                _EdittingVar = value;
                if(_EdittingVar)
                    lbStatus.Text = "Editting selection";
                else
                    lbStatus.Text = "";
            }
        }

        private bool AddingVar
        {
            get { return _AddingVar; }
            set
            {
                _AddingVar = value;
                if (_AddingVar)
                    lbStatus.Text = "Adding new selection";
                else
                    lbStatus.Text = "";
            }
        }

        /// <summary>
        /// Setting the list refreshes the data label and the buttons that depend on it. Null
        /// disables export, clear and the preview controls and unchecks cbShowPreview. gbPreview is
        /// disabled after that uncheck because the checkbox's CheckedChanged handler re-enables
        /// gbPreview when it is unchecked.
        /// </summary>
        private List<ExPolygonF> CurrentSelectionData
        {
            get { return _CurrentSelectionData; }
            set {
                _CurrentSelectionData = value;
                if(_CurrentSelectionData == null)
                {
                    lbCurrentData.Text = "No data in this selection";
                    btExport.Enabled = false;
                    btClear.Enabled = false;
                    cbShowPreview.Enabled = false;
                    cbShowPreview.Checked = false;
                    gbPreview.Enabled = false;
                }
                else
                {
                    lbCurrentData.Text = "This selection contains " + _CurrentSelectionData.Count.ToString() + " polygons";
                    btExport.Enabled = true;
                    cbShowPreview.Enabled = true;
                    gbPreview.Enabled = true;
                    // btClear is enabled only in add or edit mode, and the mode flag is read at
                    // assignment time. Assigning data before turning a mode on therefore leaves
                    // btClear disabled, which is why btEditVar_Click enables it explicitly
                    // afterwards.
                    btClear.Enabled = EdittingVar || AddingVar;
                }
            }
        }

        /// <summary>
        /// Mirrors CurrentSelectionData for the preview list. cbLoadSubsPreview is enabled in both
        /// branches, so it does not depend on whether a preview exists.
        /// </summary>
        private List<ExPolygonF> CurrentPreviewData
        {
            get { return _CurrentPreviewData; }
            set
            {
                _CurrentPreviewData = value;
                if (_CurrentPreviewData == null)
                {
                    lbCurrentPreview.Text = "No preview data in this selection";
                    btExportPreview.Enabled = false;
                    btClearPreview.Enabled = false;
                    cbLoadSubsPreview.Enabled = true;
                }
                else
                {
                    lbCurrentPreview.Text = "This preview contains " + _CurrentPreviewData.Count.ToString() + " polygons";
                    btExportPreview.Enabled = true;
                    btClearPreview.Enabled = EdittingVar || AddingVar;
                    cbLoadSubsPreview.Enabled = true;
                }
            }
        }

        /// <summary>
        /// When the custom-coords box is unchecked, a 0,0,0,0 rectangle is returned.
        /// InsertSelection and UpdateSelection then receive that rectangle instead of user
        /// coordinates.
        /// </summary>
        private CoordsRectangle GetPreviewInitBounds()
        {
            if (cbPreviewInitCoords.Checked)
                return new CoordsRectangle(previewCoords.LeftCoord, previewCoords.RightCoord, previewCoords.TopCoord, previewCoords.BottomCoord);
            return new CoordsRectangle(0, 0, 0, 0);
        }

        #endregion
        #region Read-only form

        /// <summary>
        /// Rebuilds the whole tree from the database: it discards every TreeNode, creates a new
        /// RootNode, loads two levels below it, selects the root and puts the form back in
        /// read-only. Any TreeNode a caller kept afterwards points into the discarded tree.
        /// </summary>
        private void PopulateTreeView()
        {
            btDelete.Enabled = false;
            btEditVar.Enabled = false;
            btImport.Enabled = true;
            btNewVar.Enabled = true;
            treeViewSelections.Nodes.Clear();
            RootNode = treeViewSelections.Nodes.Add("Stored shapes");
            RootNode.ImageIndex = 3;
            MRSelectionNode rootnode = new MRSelectionNode(SelectionDB);
            RootNode.Tag = rootnode;
            // Clave -1 is the key the rest of the form uses for the root, so PopulateNode asks the
            // database for the children of -1 to get the top level.
            rootnode.Clave = -1;
            RootNode.ContextMenuStrip = this.contextMenuNodes;

            PopulateNode(RootNode, 0);
            
            RootNode.Expand();
            // Changing SelectedNode raises AfterSelect; in browse mode that runs
            // RefreshTree(RootNode), which clears the detail panel.
            treeViewSelections.SelectedNode = RootNode;            
            setReadOnlyForm(true);            
        }

        /// <summary>
        /// Variant of PopulateNode that can take a list of candidate children that was already
        /// fetched. It keeps only the entries whose Padre equals the parent's Clave, so one list
        /// can serve several parents.
        /// </summary>
        private void PopulateNodeOLD(TreeNode tPnode, MRSelectionNode parentnode, int relativeLevel, IEnumerable<MRSelectionNode> ListaNodosHijos)
        {
            tPnode.Nodes.Clear();
            if (ListaNodosHijos == null)
                ListaNodosHijos = SelectionDB.ListaNodosHijos(parentnode.Clave);
            if (ListaNodosHijos != null && ListaNodosHijos.Count() > 0)
            {
                IEnumerable<MRSelectionNode> ListaNodos = null;
                if (relativeLevel < 1)
                {
                    // At the top level, the grandchildren of all listed children are fetched in
                    // one query by passing the list of their Claves. That combined list is handed
                    // to each recursive call, which filters it again.
                    List<long> Claves = (ListaNodosHijos.Select(op => op.Clave)).ToList();
                    ListaNodos = SelectionDB.ListaNodosHijos(Claves);
                }
                ListaNodosHijos = ListaNodosHijos.Where(op => op.Padre == parentnode.Clave).OrderBy(op => op.Nombre.ToLower());
                foreach (MRSelectionNode var in ListaNodosHijos)
                {
                    TreeNode tnode = tPnode.Nodes.Add(var.Nombre);
                    tnode.ContextMenuStrip = this.contextMenuNodes;
                    tnode.NodeFont = new Font("Arial", 9f, FontStyle.Regular);
                    if (var.TieneSeleccion)
                        tnode.ImageIndex = 12;
                    else
                        tnode.ImageIndex = 4;
                    tnode.ToolTipText = var.Descripcion;
                    tnode.Tag = var;
                    if (relativeLevel < 1)
                        PopulateNodeOLD(tnode, var, relativeLevel++, ListaNodos);
                }
            }
        }

        /// <summary>
        /// Loads children on demand: level 0 fills the node's children and their children, while
        /// level 1 fills only the node's own children. Example: root has A (with A1, A2) and B;
        /// PopulateNode(root, 0) adds A and B, then PopulateNode(A, 1) adds A1 and A2. Expanding A
        /// later calls PopulateNode(A, 0), which skips the query for A and loads the children of A1
        /// and A2, so each visible node shows an expand glyph when it has subnodes.
        /// </summary>
        private void PopulateNode(TreeNode tPnode, int relativeLevel)
        {
            MRSelectionNode parentnode = tPnode.Tag as MRSelectionNode;
            IEnumerable<MRSelectionNode> ListaNodosHijos;
            int childsCount;
            //In this case, node is just expanding
            if (tPnode.Nodes.Count > 0)
            {
                // Children already present mean this node was loaded before. At level 0 only the
                // next level down is filled; at level 1 nothing is done.
                if( !(relativeLevel > 0) )
                    foreach (TreeNode tnodehijo in tPnode.Nodes)
                    {
                        PopulateNode(tnodehijo, (relativeLevel + 1));
                    }
                return;
            }
            // Uses the database referenced by the parent node object rather than SelectionDB. A
            // node with no children in the database stays empty, so it is queried again on every
            // later select or expand.
            ListaNodosHijos = parentnode.DB.ListaNodosHijos(parentnode.Clave);
            childsCount = 0;
            if (ListaNodosHijos != null && ListaNodosHijos.Count() > 0)
            {
                IEnumerable<MRSelectionNode> ListaNodosNietos = null;
                if (relativeLevel < 1)
                {
                    List<long> Claves = (ListaNodosHijos.Select(op => op.Clave)).ToList();
                    ListaNodosNietos = parentnode.DB.ListaNodosHijos(Claves);
                }
                // Keeps only the direct children of this parent and sorts them by their
                // lower-cased names, so 'Andes' and 'alps' are ordered alps, Andes.
                ListaNodosHijos = ListaNodosHijos.Where(op => op.Padre == parentnode.Clave).OrderBy(op => op.Nombre.ToLower());
                childsCount = ListaNodosHijos.Count();
                foreach (MRSelectionNode var in ListaNodosHijos)
                {
                    TreeNode tnode = tPnode.Nodes.Add(var.Nombre);
                    tnode.ContextMenuStrip = this.contextMenuNodes;
                    tnode.NodeFont = new Font("Arial", 9f, FontStyle.Regular);
                    // Icon 12 marks nodes that store shape data and icon 4 marks nodes without it.
                    // The tooltip states the same thing after the description.
                    if (var.TieneSeleccion)
                        tnode.ImageIndex = 12;
                    else
                        tnode.ImageIndex = 4;
                    tnode.ToolTipText = var.Descripcion + Environment.NewLine + (var.TieneSeleccion ?  "This node contains shapes" : "This node does not contain shapes");
                    tnode.Tag = var;
                    // Recursion stops at relativeLevel 1, so one call loads at most two levels.
                    if (!(relativeLevel > 0))
                        PopulateNode(tnode, (relativeLevel + 1));                                       
                }
                
            }
        }

        #endregion

        #region events
        //Save data of current variable on BBDDD

        private void btOK_Click(object sender, EventArgs e)
        {
            
            // Asks for confirmation, then saves according to the active mode. A failed AddNewVar
            // or SaveEditVar returns before the flags are cleared, so the form keeps its mode and
            // the user's input for another try.
            DialogResult dresult = MessageBoxWF.Show(this, "Are you sure you want to save current settings?", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
            if (dresult == DialogResult.OK)
            {
                if (AddingVar)
                {
                    if (!AddNewVar())
                        return;
                }
                else if (EdittingVar)
                {
                    if (!SaveEditVar())
                        return;
                }
                MessageBoxWF.Show( this,"New settings have been saved.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // AddNewVar and SaveEditVar clear their own flag on success, so the AfterSelect
                // raised by this rebuild already runs in browse mode.
                PopulateTreeView();
                setReadOnlyForm(true);
                btSaveChanges.Enabled = false;
                btDiscard.Enabled = false;
                EdittingVar = false;
                AddingVar = false;
            }
        }

        private void btCancel_Click(object sender, EventArgs e)
        {
            // After confirmation, drops all unsaved input by rebuilding the tree from the database
            // and leaving both modes.
            DialogResult dresult = MessageBoxWF.Show(this, "Are you sure you want to discard current changes?", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
            if (dresult == DialogResult.OK)
            {
                PopulateTreeView();
                btSaveChanges.Enabled = false;
                btDiscard.Enabled = false;
                EdittingVar = false;
                AddingVar = false;
                ClearForm();
                setReadOnlyForm(true);
            }
        }

        //Click over a node of the tree, change information
        private void treeViewVariables_AfterSelect( object sender, TreeViewEventArgs e)
        {
            // Runs on every selection change. It first loads the selected node's subtree if no
            // children are loaded yet, then acts by mode: it either chooses the parent for a new
            // or edited selection or shows the node's details.
            try
            {
                treeViewSelections.Cursor = Cursors.WaitCursor;
                // Only a node without loaded children is populated here; PopulateNode at level 0
                // also loads its grandchildren.
                if (e.Node.Nodes == null || e.Node.Nodes.Count == 0)
                {
                    if (e.Node.Tag is MRSelectionNode)
                    {
                        PopulateNode( e.Node, 0);
                    }

                }
            }
            finally
            {
                treeViewSelections.Cursor = Cursors.Default;
            }

            // In add mode the selected node becomes the future parent; the root maps to
            // CurrentPadre -1 and the category box shows 'Root'.
            if (AddingVar)
            {
                if (e.Node == null || e.Node == RootNode)
                {
                    CurrentPadre = -1;
                    tbCategory.Text = "Root";
                }
                else
                {
                    CurrentPadre = (e.Node.Tag as MRSelectionNode).Clave;
                    tbCategory.Text = e.Node.Text;
                }
            }
            else if (EdittingVar)
            {
                // In edit mode a node cannot be put under itself or any of its descendants. Such a
                // choice is ignored, and CurrentPadre keeps its previous value.
                if (EsIgualoPadreDe(CurrentSelectedNode, e.Node))
                    return;
                if (e.Node == null || e.Node == RootNode)
                    CurrentPadre = -1;
                else
                    CurrentPadre = (e.Node.Tag as MRSelectionNode).Clave;
                tbCategory.Text = e.Node.Text;
            }
            else
            {
                // In browse mode the selection becomes CurrentSelectedNode and its stored settings
                // are shown.
                RefreshTree(e.Node);
            }
        }

        /// <summary>
        /// Puts the form in browse mode for the given node. It sets CurrentSelectedNode, clears
        /// both mode flags and the working polygons, enables edit and delete only for non-root nodes, fills the panel from
        /// the node's MRSelectionNode and makes the panel read-only.
        /// </summary>
        private void RefreshTree(TreeNode node)
        {
            CurrentSelectedNode = node;

            btDelete.Enabled = false;
            btEditVar.Enabled = false;

            ClearForm();
            _CurrentSelectionData = null;
            _CurrentPreviewData = null;

            // The root can receive new or imported shapes but cannot be edited or deleted from
            // here.
            btDelete.Enabled = node != RootNode;
            btNewVar.Enabled = true;
            btImport.Enabled = true;
            btEditVar.Enabled = node != RootNode;
            EdittingVar = false;
            AddingVar = false;
            btSaveChanges.Enabled = false;
            btDiscard.Enabled = false;

            if (node != null && node != RootNode && node.Tag != null)
                ShowVar(node.Tag as MRSelectionNode);
            setReadOnlyForm(true);
        }    

        /// <summary>
        /// Resets only the text boxes and labels; CurrentSelectionData, CurrentPreviewData and the
        /// checkboxes keep their values.
        /// </summary>
        private void ClearForm()
        {
            tbName.Text = "";
            tbDescription.Text = "";
            lbCurrentData.Text = "No data in this selection";
            lbCurrentPreview.Text = "No preview in this selection";
        }

        #endregion

        //Show in form the current data
        private void ShowVar(MRSelectionNode selection)
        {
            // Fills the detail panel from a stored node without loading its polygons. The labels
            // therefore say only whether data exists, not how many polygons there are.
            ClearForm();
            tbName.Text = selection.Nombre;
            tbDescription.Text = selection.Descripcion;
            // The category name is resolved from the Padre key by the database, not from the tree,
            // so it works even when the parent TreeNode is not loaded.
            tbCategory.Text = SelectionDB.GetNameOfKey(selection.Padre, false);
            // Order matters because the two preview checkboxes exclude each other through their
            // CheckedChanged handlers. If both flags are stored true, setting cbLoadSubsPreview
            // last unchecks cbShowPreview, so the form ends with only load-subelements checked and
            // gbPreview enabled.
            cbSelectChilds.Checked = selection.SelectChildsWhenSelecting;
            cbShowPreview.Checked = selection.UseDefaultPreview;
            cbLoadSubsPreview.Checked = selection.CargarPreviewDeSubs;
            if (selection.TieneSeleccion)
            {
                btExport.Enabled = true;
                lbCurrentData.Text = "This selection contains data";
            }
            else
            {
                lbCurrentData.Text = "No data in this selection";
                btExport.Enabled = false;
            }

            // Only a preview stored on the node itself, as reported by SpecificPreviewExists,
            // enables the preview export.
            if ( selection.SpecificPreviewExists() )
            {
                btExportPreview.Enabled = true;
                lbCurrentPreview.Text = "This preview contains data";
            }
            else
            {
                lbCurrentPreview.Text = "No data in this preview";
                btExportPreview.Enabled = false;
            }

            cbPreviewInitCoords.Checked = false;
            // Coordinates start at the whole-world extent, -180 to 180 and 90 to -90. They are
            // replaced only when the node has its own init coords.
            previewCoords.SetCoordsRegion(-180, 180, 90, -90,true);
            if (selection.HasPreviewInitCoords())
            {
                cbPreviewInitCoords.Checked = true;
                previewCoords.SetCoordsRegion(selection.PreviewInitCoords.Left, selection.PreviewInitCoords.Right,
                    selection.PreviewInitCoords.Up, selection.PreviewInitCoords.Down,true);
            }

            btClear.Enabled = false;
        }

        private void btSelectFile_Click(object sender, EventArgs e)
        {

            openFileDialog1.FileName = "";
            openFileDialog1.Filter = "CSV files|*.CSV|ESRI ASC files|*.ASC";
            if (DialogControlerWF.ShowDialogWF(openFileDialog1) == DialogResult.OK)
            {
            }
        }

        /// <summary>
        /// Checks tbName against the target branch CurrentPadre. The name must be non-empty, must
        /// not contain LONGNAMESSEPARATOR, must not begin with '[' and, when checkExistsInDB is
        /// true, must not be used by a sibling. Only a leading '[' is rejected, so 'Area [2]'
        /// passes. Each failure shows its own message and returns false.
        /// </summary>
        private bool CheckNameIsValid(bool checkExistsInDB)
        {
            if (string.IsNullOrEmpty(tbName.Text))
            {
                MessageBoxWF.Show(this, "Error: Selection should have a name", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            if (tbName.Text.Contains(ModestRSelectionsDB.LONGNAMESSEPARATOR))
            {
                MessageBoxWF.Show(this, "Error: Selection name cannot contain character '" + ModestRSelectionsDB.LONGNAMESSEPARATOR + "'", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }

            if (tbName.Text.StartsWith("["))
            {
                MessageBoxWF.Show(this, "Error: Selection name cannot contain character '['", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            // A GetKey result of 0 or more means the name is taken under CurrentPadre, so
            // CurrentPadre must already hold the intended parent.
            if( checkExistsInDB )
                if (SelectionDB.GetKey(tbName.Text, CurrentPadre) >= 0)
                {
                    MessageBoxWF.Show(this, "Error: Selection name already exists in this branch. Each selection should have a different name", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
            return true;
        }

        //Look for unused ID, and save a new var in BBDDD
        public bool AddNewVar()
        {
            // Inserts the form's contents, including the working data and preview lists, as a new
            // child of CurrentPadre. On any exception it shows the message and returns false with
            // AddingVar still set.
            if (!CheckNameIsValid(true))
            {   
                return false;
            }
            try
            {
                string outname;
                bool _CargarPreviewDeSubs = cbLoadSubsPreview.Checked;
                
                SelectionDB.InsertSelection(tbName.Text,tbDescription.Text, CurrentPadre, CurrentSelectionData, CurrentPreviewData, GetPreviewInitBounds(),
                    cbSelectChilds.Checked, cbLoadSubsPreview.Checked, cbShowPreview.Checked, true, out outname);
                // InsertSelection reports the name actually stored through outname. The text box
                // is updated to that name so later lookups by name match the database.
                tbName.Text = outname;//new name for node

            }
            catch (Exception e)
            {
                MessageBoxWF.Show( this,"Error: Selection cannot be stored. Reported error: " + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            AddingVar = false;
            return true;
        }

        //Update BBDD
        public bool SaveEditVar()
        {
            // Updates the node in CurrentSelectedNode. Duplicate names are checked here only when
            // the name changed, since the node's own name already exists under its current parent;
            // the check runs against CurrentPadre, which may be a new parent.
            if (!CheckNameIsValid(false))
                return false;

            if (tbName.Text != (CurrentSelectedNode.Tag as MRSelectionNode).Nombre &&
                SelectionDB.GetKey(tbName.Text, CurrentPadre) >= 0)
            {
                MessageBoxWF.Show( this,"Error: Selection name already exists in this branch. Each selection should have a different name", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            try
            {
                //If user change tree branch --> Move table to new branch
                if (CurrentPadre != (CurrentSelectedNode.Tag as MRSelectionNode).Padre)
                {
                    // Both calls use the Clave from the tree node's Tag, and the move runs first.
                    // An exception from either call is reported by the catch below, with
                    // EdittingVar left set.
                    SelectionDB.MoveSelection((CurrentSelectedNode.Tag as MRSelectionNode).Clave, CurrentPadre, false, true);
                }

                //Update data
                SelectionDB.UpdateSelection((CurrentSelectedNode.Tag as MRSelectionNode).Clave, tbName.Text, tbDescription.Text, CurrentSelectionData,
                    CurrentPreviewData, GetPreviewInitBounds(), cbSelectChilds.Checked, cbLoadSubsPreview.Checked, cbShowPreview.Checked, true);
            }
            catch(Exception e)
            {
                MessageBoxWF.Show(this, "Error: Selection cannot be stored. Reported error: " + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            EdittingVar = false;
            return true;
        }

        /// <summary>
        /// Switches the detail panel between browse (true) and edit (false). The tree is enabled
        /// only in browse mode, so the selection cannot change while editing.
        /// </summary>
        public void setReadOnlyForm(bool setreadonly)
        {
            // Only the browse colour is restored here; callers that enter edit mode set
            // EditingColor themselves.
            if( setreadonly )
                groupBoxSelectionEdit.BackColor = SystemColors.Control;

            tbName.ReadOnly = setreadonly;
            tbDescription.ReadOnly = setreadonly;
            btSelectFile.Enabled = !setreadonly;
            btImportPreview.Enabled = !setreadonly;
            btClear.Enabled = !setreadonly;
            btClearPreview.Enabled = !setreadonly;
            cbSelectChilds.Enabled = !setreadonly;
            cbShowPreview.Enabled = !setreadonly;            
            
            // Save and Discard are always disabled here, so callers that enter edit mode must
            // enable them after this call.
            btSaveChanges.Enabled = false;
            btDiscard.Enabled = false;
            treeViewSelections.Enabled = setreadonly;
        }

        /// <summary>
        /// Enters edit mode for the selected non-root node. It loads the node's polygons, and its
        /// own preview if there is one, into the working lists so an unchanged save writes them
        /// back. It then sets CurrentPadre from the tree parent and unlocks the panel.
        /// </summary>
        private void btEditVar_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                groupBoxSelectionEdit.BackColor = EditingColor;
                if (treeViewSelections.SelectedNode == null || treeViewSelections.SelectedNode == RootNode)
                    return;
                CurrentSelectedNode = treeViewSelections.SelectedNode;
                // GetSelectionData reads the polygons from the database, which is why the handler
                // shows a wait cursor.
                CurrentSelectionData = (CurrentSelectedNode.Tag as MRSelectionNode).GetSelectionData();
                if ((CurrentSelectedNode.Tag as MRSelectionNode).SpecificPreviewExists())
                    CurrentPreviewData = (CurrentSelectedNode.Tag as MRSelectionNode).GetPreview();
                else
                    CurrentPreviewData = null;

                // A node directly under the root gets CurrentPadre -1; otherwise the Clave of the
                // parent TreeNode is used.
                CurrentPadre = -1;
                tbCategory.Text = "Root";
                if (CurrentSelectedNode != null && CurrentSelectedNode.Parent != RootNode)
                {
                    tbCategory.Text = CurrentSelectedNode.Parent.Text;
                    CurrentPadre = (CurrentSelectedNode.Parent.Tag as MRSelectionNode).Clave;
                }
                // The mode flag is set after the data lists were assigned, so their setters
                // computed btClear as disabled; the explicit enables below turn it back on.
                EdittingVar = true;
                btDelete.Enabled = false;
                btNewVar.Enabled = false;
                btImport.Enabled = false;
                btClear.Enabled = true;
                gbPreview.Enabled = true;
                btClearPreview.Enabled = gbPreview.Enabled;
                btEditVar.Enabled = false;
                setReadOnlyForm(false);
                btSaveChanges.Enabled = true;
                btDiscard.Enabled = true;
                btEditVar.Enabled = false;
                btDelete.Enabled = false;
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Closes the dialog, first vacuuming the database when a delete or import happened in this
        /// session. Vacuum errors are swallowed so closing always goes ahead. Close then raises
        /// FormClosing, which can still cancel if a mode is active.
        /// </summary>
        private void btClose_Click_1(object sender, EventArgs e)
        {
            if (recompact)
            {
                WaitformThreaded.ShowWaitForm("Saving and compacting database. Please wait...", "Saving and compacting database. Please wait...", this, false, false);
                try
                {
                    try
                    {
                        ExternCancelation externCancel = new ExternCancelation();
                        externCancel.CancelOnWaitFormCancelButton = false;
                        externCancel.ForceInterrupt = false;
                        TaskUtils.RunTaskWithWaitForm(this, () =>
                        {
                            SelectionDB.Vacuum();
                        }, "Saving and compacting database. Please wait...", ref externCancel);
                    }
                    catch
                    { }
                    finally
                    {
                        ModestRLib.ActiveWaitForm.CloseWaitForm(this);
                    }
                }
                finally
                {
                }
            }
            Close();
        }

        /// <summary>
        /// Starts adding an empty selection under the selected node.
        /// </summary>
        private void btNewVar_Click_1(object sender, EventArgs e)
        {
            AddNewSelection( null );
        }

        /// <summary>
        /// Public entry for adding a selection, optionally prefilled with polygons, under the
        /// selected tree node; no selection or the root means CurrentPadre -1. Nothing is stored
        /// until btSaveChanges_Click calls AddNewVar.
        /// </summary>
        public void AddNewSelection( List<ExPolygonF> newData )
        {
            AddingVar = true;
            btExport.Enabled = false;
            btDelete.Enabled = false;
            btImport.Enabled = false;
            btEditVar.Enabled = false;
            btNewVar.Enabled = false;
            CurrentSelectedNode = treeViewSelections.SelectedNode;
            CurrentSelectionData = null;
            CurrentPreviewData = null;
            CurrentPadre = -1;
            ClearForm();
            tbCategory.Text = "Root";
            if (CurrentSelectedNode != null && CurrentSelectedNode != RootNode)
            {
                tbCategory.Text = CurrentSelectedNode.Text;
                CurrentPadre = (CurrentSelectedNode.Tag as MRSelectionNode).Clave;
            }
            // Assigned after AddingVar is true, so the setter enables btClear and shows the
            // polygon count.
            if (newData != null)
                CurrentSelectionData = newData;

            // setReadOnlyForm(false) also disables the tree, so the parent chosen above stays
            // fixed until save or discard.
            setReadOnlyForm(false);
            groupBoxSelectionEdit.BackColor = EditingColor;
            btSaveChanges.Enabled = true;
            btDiscard.Enabled = true;
            btEditVar.Enabled = false;
            btDelete.Enabled = false;
        }

        /// <summary>
        /// Saves in the active mode and then reloads only the affected part of the tree. AddNewVar
        /// and SaveEditVar clear their own flag on success, and only one flag is set at a time, so
        /// at most one of the two blocks stores anything.
        /// </summary>
        private void btSaveChanges_Click(object sender, EventArgs e)
        {
            try
            {
                //Save data
                this.Cursor = Cursors.WaitCursor;
                if (AddingVar)
                {
                    if (AddNewVar())
                    {
                        // The tree was disabled while adding, so the selected node is the parent
                        // the new node went under. Its children are reloaded so the new node
                        // appears; when the parent is the root, the whole tree is rebuilt.
                        CurrentSelectedNode = treeViewSelections.SelectedNode;
                        if (CurrentSelectedNode != null && CurrentSelectedNode != RootNode)
                        {
                            CurrentSelectedNode.Nodes.Clear();
                            PopulateNode(CurrentSelectedNode, 0);
                        }
                        else
                            PopulateTreeView();
                        CurrentSelectedNode.Expand();
                        RefreshTree(CurrentSelectedNode);
                        setReadOnlyForm(true);
                    }
                }
                if (EdittingVar)
                {
                    if (SaveEditVar())
                    {
                        CurrentSelectedNode = treeViewSelections.SelectedNode;
                        // The tree parent of the edited node is reloaded, since a rename can
                        // change where the node sorts; a node under the root causes a full
                        // rebuild.
                        if (CurrentSelectedNode.Parent != null && CurrentSelectedNode.Parent != RootNode)
                        {
                            TreeNode parentNode = CurrentSelectedNode.Parent;
                            parentNode.Nodes.Clear();
                            PopulateNode(parentNode, 0);
                        }
                        else
                        {
                            RootNode.Nodes.Clear();
                            PopulateTreeView();
                        }
                        RefreshTree(CurrentSelectedNode.Parent);
                        setReadOnlyForm(true);
                    }
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Replaces the working shape data with the polygons of one file, asking first if data is
        /// already loaded. Imports here are not split, so every polygon ends up in the single
        /// dictionary entry that results.First() returns.
        /// </summary>
        private void btSelectFile_Click_1(object sender, EventArgs e)
        {
            if (CurrentSelectionData != null && MessageBoxWF.Show( this,
                    "New shape data will be stored in the node. Old data will be overwritten. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                return;

            openFileDialog1.Title = "Select a file to import";
            openFileDialog1.FileName = "";
            openFileDialog1.DefaultExt = "SHP|KML|CSV";
            openFileDialog1.Filter = "SHP|*.SHP|KML|*.KML|CSV|*.CSV";

            if( DialogControlerWF.ShowDialogWF( openFileDialog1) == DialogResult.Cancel )
                return;

            // results stays null for an unsupported extension or a failed import, which leaves the
            // current data as it was.
            Dictionary<string, GeometryListWithAttribs> results=null;
            switch(Path.GetExtension(openFileDialog1.FileName).ToLower())
            {
                case ".shp":
                    results = ImportFromShapeFile(openFileDialog1.FileName, false);
                    break;
                case ".kml":
                    results = ImportSelectionFromKML(openFileDialog1.FileName, false);
                    break;
                case ".csv":
                    results = ImportFromCSVFile(openFileDialog1.FileName);
                    break;
                default:
                    MessageBoxWF.Show(this, "Error: file format not supported.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    break;
            }
            if (results != null)
            {
                CurrentSelectionData = results.First().Value.Polygons;
            }
        }
        /// <summary>
        /// Reads polygons from a KML file. Without splitting, all named geometries are merged into
        /// one entry keyed by the file's base name. With splitting, the user may pick an
        /// ExtendedData field and the dictionary from KMLUtils is returned as it is. Every failure
        /// returns null.
        /// </summary>
        private Dictionary<string, GeometryListWithAttribs> ImportSelectionFromKML(string filename , bool splitMultipleSelections)
        {
            string basename = Path.GetFileNameWithoutExtension(filename);
            Dictionary<string, GeometryListWithAttribs>  results = new Dictionary<string, GeometryListWithAttribs>();
            // The merged entry is created up front, so without splitting results always has one
            // entry. The count check below then passes and reports 1 shape even when the file held
            // no polygons.
            if (!splitMultipleSelections)
            {
                results.Add(basename, new GeometryListWithAttribs(new List<ExPolygonF>()));
            }
            this.Cursor = Cursors.WaitCursor;
            try
            {
                WaitformThreaded.ShowWaitForm("Importing data", "Importing areas data. Please wait...", this, false, false);
                Application.DoEvents();
                string SelectedRecordField = "";
                // If the field dialog is cancelled or the file has no ExtendedData values,
                // SelectedRecordField stays empty and is passed on empty to the reader.
                if (splitMultipleSelections)
                {
                    Dictionary<string, HashSet<string>> shape_schema = ModestRLib.Geometry.KMLUtils.GetKMLExtendedDataValues(filename);
                    if (shape_schema != null && shape_schema.Count > 0)
                    {
                        ImportKMLListFields importSelection = new ImportKMLListFields(shape_schema);
                        if (DialogControlerWF.ShowDialogWF(importSelection, this) == DialogResult.OK && importSelection.SelectedName != null)
                        {
                            SelectedRecordField = importSelection.SelectedName;
                        }
                        importSelection.Dispose();
                    }
                }
                Dictionary<string, GeometryListWithAttribs> geometries = ModestRLib.Geometry.KMLUtils.NamedPolygonsWithExtendedDataFromKMLFile(
                                                       filename, SelectedRecordField, true);
                
                if (!splitMultipleSelections)
                {
                    foreach (GeometryListWithAttribs geom in geometries.Values)
                    {
                        results[basename].Polygons.AddRange(geom.Polygons);
                    }
                }
                else
                {
                    results = geometries;                    
                }
                if (results != null && results.Count > 0)
                {
                    MessageBoxWF.Show(this, results.Count.ToString() + " shapes have been imported. ", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return results;
                }
                MessageBoxWF.Show(this, "No importable area data has been found in KML file.", "Information.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            catch (Exception e)
            {
                // IOException is reported as a file possibly open elsewhere and MapPaintException
                // as polygons that could not be imported; anything else is reported as invalid
                // KML.
                if (e is IOException)
                    MessageBoxWF.Show(this, "Error reading the file. Verify if the file is not already open in another application.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                else if (e is MapPaintException)
                    MessageBoxWF.Show(this, "Error: KML file contc  ains some data that cannot be imported. Too complex or looped polygons cannot be imported.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                else
                    MessageBoxWF.Show(this, "Error: KML file contains some errors or invalid data. Data cannot be imported", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Reads a shapefile that ImportShapeFileDialog chose and opened. Only polygons are kept;
        /// points returned by GetPointsPolys are dropped. Returns null when the dialog fails, when
        /// reading throws, or when no entry holds a polygon.
        /// </summary>
        private Dictionary<string, GeometryListWithAttribs> ImportFromShapeFile(string filename, bool splitMultipleSelections)
        {
            ImportShapeFileDialog dialog = new ImportShapeFileDialog();
            string output;
            bool noShapesMessage;
            // On a non-OK result the dialog's output text is shown, unless noShapesMessage is set
            // or the text is blank.
            if (  dialog.Run(mapProperties, this, out output, out noShapesMessage, filename) != DialogResult.OK)
            {
                if( !noShapesMessage && !string.IsNullOrWhiteSpace(output))
                { 
                    MessageBoxWF.Show(this, "Error: " + output, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                return null;
            }
            Dictionary<string, GeometryListWithAttribs> results = new Dictionary<string, GeometryListWithAttribs>();
            WaitformThreaded.ShowWaitForm("Importing shapes", "Importing shapes. Please wait", this, false, false);
            this.Cursor = Cursors.WaitCursor;
            try
            {
                ShapeFile shapefile = dialog.SelectedShapeFile;
                string SelectedRecordField = "";
                if (splitMultipleSelections)
                {
                    
                    Dictionary<string, HashSet<string>> shape_schema = shapefile.GetShapeSchema();
                    if (shape_schema != null && shape_schema.Count > 0)
                    {
                        ImportKMLListFields importSelection = new ImportKMLListFields(shape_schema);
                        if (DialogControlerWF.ShowDialogWF(importSelection, this) == DialogResult.OK && importSelection.SelectedName != null)
                        {
                            SelectedRecordField = importSelection.SelectedName;
                        }
                        else
                        {
                            // Unlike the KML import, cancelling the field dialog here falls back
                            // to the merged import instead of using an empty field.
                            splitMultipleSelections = false;
                        }
                        importSelection.Dispose();
                    }
                }
                bool shape_data_found = false;
                if (splitMultipleSelections)
                {
                    if (!shapefile.GetGeometryListWithAttribs(out results, SelectedRecordField, true) )
                    {
                        return null;
                    }
                }
                else
                {
                    
                    // Without splitting, the key is the file's base name, as in the KML and CSV
                    // imports.
                    results.Add(Path.GetFileNameWithoutExtension(filename), new GeometryListWithAttribs(new List<ExPolygonF>()));
                    List<Point3D> points;
                    List<ExPolygonF> polys;
                    shapefile.GetPointsPolys(out points, out polys, true);
                    results[Path.GetFileNameWithoutExtension(filename)].Polygons.AddRange(polys);
                }
                // At least one entry must hold polygons. For example, three entries with 0, 0 and
                // 2 polygons pass, while three empty entries fail with a message.
                shape_data_found = false;
                foreach (string basename in results.Keys.ToList())
                {
                    if (results[basename].Polygons != null && results[basename].Polygons.Count > 0)
                    {
                        shape_data_found = true;
                        break;
                    }
                }
                if (!shape_data_found)
                {
                    MessageBoxWF.Show(this, "Error: no shapes found in this file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return null;
                }
                
                return results;
            }
            catch (Exception e)
            {
                if (e is IOException)
                    MessageBoxWF.Show(this, "Error reading the file. Verify if the file is not already open in another application.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                else
                    MessageBoxWF.Show(this, "Error reading the file. Shapefile type not suported. Only points or polygons are currently supported. Map cannot be loaded", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);                
                return null;
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Builds a single polygon from a CSV point list. It returns a one-entry dictionary keyed
        /// by the file's base name, or null when the dialog is cancelled or reading throws.
        /// </summary>
        private Dictionary<string, GeometryListWithAttribs> ImportFromCSVFile(string filename)
        {
            string basename = Path.GetFileNameWithoutExtension(filename);
            Dictionary<string, GeometryListWithAttribs> results = new Dictionary<string, GeometryListWithAttribs>();
            results.Add(basename, new GeometryListWithAttribs(new List<ExPolygonF>()));
            
            this.Cursor = Cursors.WaitCursor;
            try
            {
                WaitformThreaded.ShowWaitForm("Importing shapes data", "Importing shapes data. Please wait...", this, false, false);
                Application.DoEvents();
                ImportselectionfromCSVForm importCSV = new ImportselectionfromCSVForm();
                // The default CSV field and decimal separators are given to
                // ImportselectionfromCSVForm as starting values.
                importCSV.SetCSVFieldSeparator(DefaultOptions.CSVFieldSeparator);
                importCSV.SetDecimalSeparator(DefaultOptions.DecimalSeparator);
                if (DialogControlerWF.ShowDialogWF(importCSV, this) != DialogResult.OK)
                    return null;
                List<PointF> alist = importCSV.ImportFromCSV(filename);
                // A null point list leaves the entry empty, so the caller receives a dictionary
                // whose only list has no polygons.
                if (alist != null)
                {
                    results[basename].Polygons.Add(new ExPolygonF(alist));
                    MessageBoxWF.Show(this, "New area has been imported. ", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }                
                return results;
            }
            catch (Exception e)
            {
                if (e is IOException)
                    MessageBoxWF.Show(this, "Error reading the file. Verify if the file is not already open in another application.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                else
                    MessageBoxWF.Show(this, "Error reading the file. CSV data format not suported.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);                     
                return null;
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Discard button: leaves add or edit mode and shows CurrentSelectedNode again from its
        /// stored MRSelectionNode.
        /// </summary>
        private void btCancel_Click_1(object sender, EventArgs e)
        {
            DialogResult dresult = MessageBoxWF.Show(this, "Are you sure you want to discard current changes?", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
            if (dresult == DialogResult.OK)
            {
                EdittingVar = false;
                AddingVar = false;
                groupBoxSelectionEdit.BackColor = SystemColors.Control;
                RefreshTree(CurrentSelectedNode);
            }
        }

        /// <summary>
        /// Deletes the current node and its subtree after confirmation, or everything under the
        /// root when the root is current. On error the tree is left as it was; on success it is
        /// rebuilt.
        /// </summary>
        private void btDelete_Click_1(object sender, EventArgs e)
        {
            if (CurrentSelectedNode == null)
                return;

            // The name is captured before deletion so the final message can still show it.
            string selectionName = tbName.Text;
            DialogResult dresult = MessageBoxWF.Show(this, "Are you sure you want to delete " + selectionName + " selection from list?", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
            if (dresult != DialogResult.OK)
                return;
            // The extra warning counts only the children already loaded into the tree.
            if (CurrentSelectedNode.Nodes.Count > 0)
                if (MessageBoxWF.Show(this, "This node has child nodes. ALL child nodes will also be delete. Continue anyway?", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                    return;
            try
            {
                // Set before the delete runs, so a vacuum is requested on close even if the delete
                // throws.
                recompact = true;
                this.Cursor = Cursors.WaitCursor;
                WaitformThreaded.ShowWaitForm("Deleting shapes", "Deleting shapes. Please wait", this, false, false);
                // For the root, DeleteChildsOf(-1) is used instead of deleting a selection by its
                // key.
                if (CurrentSelectedNode == RootNode)
                {
                    SelectionDB.DeleteChildsOf(-1, true);
                }
                else
                    SelectionDB.DeleteSelection((CurrentSelectedNode.Tag as MRSelectionNode).Clave, true, true);
            }
            catch
            {
                MessageBoxWF.Show(this, "Error: Selection cannot be deleted from database. Unknown error.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            finally
            {
                this.Cursor = Cursors.Default;
                WaitformThreaded.CloseWaitForm(this);
            }
            ClearForm();
            PopulateTreeView();
            MessageBoxWF.Show(this, selectionName + " selection has been deleted from list.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        //returns true if "padre" points to any of it's subnodes or points to itself
        private bool EsIgualoPadreDe(TreeNode padre, TreeNode hijo)
        {
            // Walks up from hijo through Parent until it meets padre (true) or passes the top
            // (false); null on either side gives false. Example: padre A and hijo A/B/C checks C,
            // B, then A and returns true. For a sibling D it checks D, the root, then null and
            // returns false. A node meets padre also when it stands for the same stored selection
            // (same Clave), so that a padre whose branch was loaded again is still found.
            if (padre == null || hijo == null)
                return false;
            if (padre != hijo && !(padre.Tag is MRSelectionNode && hijo.Tag is MRSelectionNode && ((MRSelectionNode)padre.Tag).Clave == ((MRSelectionNode)hijo.Tag).Clave))
            {
                return EsIgualoPadreDe(padre, hijo.Parent);
            }
            else
                return true;
        }

        //clear current imported data, converting form into
        //ready to create new shape data
        private void btClear_Click(object sender, EventArgs e)
        {
            // The setter disables export and clear, and a later save stores null as the shape
            // data.
            CurrentSelectionData = null;
        }

        /// <summary>
        /// Any exception from the export, including the conversion, is shown in a message instead
        /// of being passed up.
        /// </summary>
        private void btExport_Click(object sender, EventArgs e)
        {
            try
            {
                SaveSelectionToFile();
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(this, "Error: Selection cannot be exported. Reported error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Exports the current node's shape data to KML, or to a shapefile through ogr2ogr. In add
        /// or edit mode only the working list is used. In browse mode the polygons are loaded from
        /// the node on demand and kept in CurrentSelectionData.
        /// </summary>
        private void SaveSelectionToFile()
        {
            if (CurrentSelectionData == null)
            {
                if( EdittingVar || AddingVar)
                {
                    MessageBoxWF.Show(this, "This selection does not contain data to be saved.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A stored node without shape data stops here with a message.
                if (CurrentSelectedNode.Tag is MRSelectionNode )
                {
                    if (!(CurrentSelectedNode.Tag as MRSelectionNode).TieneSeleccion)
                    {
                        MessageBoxWF.Show(this, "This selection does not contain data to be saved.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    CurrentSelectionData = (CurrentSelectedNode.Tag as MRSelectionNode).GetSelectionData();
                }
            }
            saveFileDialog1.FileName = "";
            saveFileDialog1.DefaultExt = "KML";
            saveFileDialog1.Filter = "KML file|*.KML|ShapeFile|*.SHP";
            if(DialogControlerWF.ShowDialogWF( saveFileDialog1)==DialogResult.Cancel)
                return;
            {
                string filename = saveFileDialog1.FileName;
                try
                {
                    WaitformThreaded.ShowWaitForm("Exporting file", "Exporting file. Please wait....", this, false, false);
                    
                    // The chosen file name is used as the KML map name. FilterIndex 1 writes the
                    // KML text directly; any other index converts the same KML lines into a
                    // shapefile.
                    List<string> kmldat = GetDataAsKML(filename, CurrentSelectionData);
                    if (kmldat!= null)
                    {
                        bool allok = true;
                        if (saveFileDialog1.FilterIndex == 1)
                        {
                            Utils.WriteToTextFile(saveFileDialog1.FileName, kmldat);
                        }
                        else
                        {
                            allok = SaveAsSHP(kmldat, saveFileDialog1.FileName);
                        }
                        if (allok)
                            MessageBoxWF.Show(this, "File saved", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        else
                            MessageBoxWF.Show(this, "Error: file cannot be saved", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    else
                    {
                        MessageBoxWF.Show(this, "This selection does not contain data to be saved.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                finally
                {
                    ModestRLib.ActiveWaitForm.CloseWaitForm(this);
                }
            }
        }

        /// <summary>
        /// Overload that creates a fresh, uncancelled ExternCancelation.
        /// </summary>
        private bool SaveAsSHP(List<string> kmldat, string outFile)
        {
            ExternCancelation externCancel = new ExternCancelation();
            return SaveAsSHP(kmldat, outFile, ref externCancel);
        }

        private bool SaveAsSHP(List<string> kmldat, string outFile, ref ExternCancelation externCancel)
        {
            string errorMessage;
            // Success needs the conversion to return true and no cancellation; errorMessage is not
            // shown to the user.
            if (ModestRLib.Geometry.KMLUtils.ConvertKMLToShapeFileAsync(this, kmldat, outFile, mapProperties.OGR2OGRPath, -1,
                    ref externCancel, out errorMessage) && !externCancel.Cancel)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Wraps KMLUtils.CreateKMLData2D and returns null when there is nothing to write.
        /// PointsExportList is always empty here, so the result is null exactly when PolyExportList
        /// is empty.
        /// </summary>
        public List<string> GetDataAsKML(string mapname, List<ExPolygonF> PolyExportList)
        {
                List<string> originalfile = new List<string>();
                List<PointF> PointsExportList = new List<PointF>();
                List<string> kmldat = null;
                if (PolyExportList.Count != 0 || PointsExportList.Count  != 0)
                {
                    kmldat = KMLUtils.CreateKMLData2D(mapname, PolyExportList, PointsExportList, 100F, "#msn_ylw-pushpin");
                }
                return kmldat;   
        }

        /// <summary>
        /// Exports one node for ExportBranch. A null node, a node without shape data or an empty
        /// polygon list counts as success. False comes only from an exception or a failed shapefile
        /// conversion.
        /// </summary>
        private bool SaveSelectionToFile(MRSelectionNode thisNode, string prefix, string outFolder, ModestRLib.Geometry.GeometryUtils.GeoFileFormat format,
            ref ExternCancelation externCancel)
        {
            try
            {
                if( thisNode == null)
                    return true;
                if (!thisNode.TieneSeleccion)
                {                 
                    return true;
                }

                List<ExPolygonF> selData = thisNode.GetSelectionData();
                List<string> kmldat = GetDataAsKML(thisNode.Nombre, selData);
                if (kmldat != null)
                {
                    // Example: prefix 'Europe_' and node 'Spain' in KML format give
                    // outFolder\Europe_Spain.KML.
                    string fullFileName = prefix + thisNode.Nombre + (format == GeometryUtils.GeoFileFormat.KML ? ".KML" : ".SHP");
                    
                    fullFileName = Path.Combine(outFolder, fullFileName);
                    bool allok = true;
                    if (format == GeometryUtils.GeoFileFormat.KML)
                    {
                        Utils.WriteToTextFile(fullFileName, kmldat);
                    }
                    else
                    {
                        allok = SaveAsSHP(kmldat, fullFileName, ref externCancel);
                    }
                    return allok;
                }
                else
                {
                    return true;
                }            
            }
            catch
            {
                return false;
            }            
        }

        /// <summary>
        /// Depth-first export of a branch and everything under it, writing each node to its own
        /// file named from the prefix chain. A top call with prefix '' writes 'Europe.KML' and
        /// passes 'Europe_' down. Child 'Spain' writes 'Europe_Spain.KML' and passes
        /// 'Europe__Spain_' down, so grandchild 'Madrid' writes 'Europe__Spain_Madrid.KML'.
        /// </summary>
        public void ExportBranch(MRSelectionNode branch, string prefix, string outFolder, ModestRLib.Geometry.GeometryUtils.GeoFileFormat format,
                    ref bool someFileNotExported, ref ExternCancelation externCancel)
        {
            if (externCancel.Cancel || branch == null)
                return;
            // Shows the name of the node being exported in the wait form.
            WaitformThreaded.RefreshWaitForm("Exporting " + branch.Nombre);
            bool exported = SaveSelectionToFile(branch, prefix, outFolder, format, ref externCancel);
            if (!exported)
                someFileNotExported = true;
            // A non-empty prefix gets an underscore before the node name is appended.
            if (!string.IsNullOrWhiteSpace(prefix))
                prefix += "_";
            prefix += branch.Nombre + "_";
            // Children are listed from the database, not from the tree, so levels not loaded in
            // the tree are exported too.
            var nodesList = branch.DB.ListaNodosHijos(branch.Clave);
            if (nodesList != null)
            {
                foreach (var node in nodesList)
                {
                    // Cancellation is checked before each child so a cancel stops the walk between
                    // files.
                    if (externCancel.Cancel)
                        return;
                    ExportBranch(node, prefix, outFolder, format, ref someFileNotExported, ref externCancel);
                }
            }
        }

        /// <summary>
        /// Warns separately for each active mode; declining either prompt cancels the close.
        /// </summary>
        private void SelectionsManager_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (AddingVar)
            {
                if (MessageBoxWF.Show(this, "You are currently adding a new shape. If you continue without saving it before, new data will be lost. Continue anyway?", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                    e.Cancel = true;
            }
            if (EdittingVar)
            {
                if (MessageBoxWF.Show(this, "You are currently editting a selection. If you continue without saving it before, new data will be lost. Continue anyway?", "WARNING", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                    e.Cancel = true;
            }
        }

        private void btImport_Click(object sender, EventArgs e)
        {
            ImportFiles();
        }

        /// <summary>
        /// Imports one file into the branch of the selected node; the root means CurrentPadre -1.
        /// SHP and KML files are read with splitting enabled, CSV files as one polygon, and a
        /// portable database goes to ImportFromMRPreselsFile. The entries are then stored as one
        /// node each or merged into one node, and the selected node's children are reloaded.
        /// </summary>
        private void ImportFiles()
        {
            try
            {
                CurrentSelectedNode = treeViewSelections.SelectedNode;
                CurrentPadre = -1;
                if (CurrentSelectedNode != null && CurrentSelectedNode != RootNode)
                {
                    CurrentPadre = (CurrentSelectedNode.Tag as MRSelectionNode).Clave;
                }
                if (MessageBoxWF.Show(this, "New shapes data will be add to the current branch. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                    return;
                openFileDialog1.Title = "Select a file to import";
                openFileDialog1.FileName = "";
                openFileDialog1.DefaultExt = "SHP|KML|CSV|MRPreselDB";
                openFileDialog1.Filter = "SHP|*.SHP|KML|*.KML|CSV|*.CSV|MRPreselDB|*.MRPreselDB";
                if (DialogControlerWF.ShowDialogWF(openFileDialog1) == DialogResult.Cancel)
                    return;
                
                string basename = Path.GetFileNameWithoutExtension(openFileDialog1.FileName);
                Dictionary<string, GeometryListWithAttribs> results = null;                
                WaitformThreaded.ShowWaitForm("Importing shapes", "Importing shapes. Please wait", this, false, false);
                this.Cursor = Cursors.WaitCursor;
                switch (Path.GetExtension(openFileDialog1.FileName).ToLower())
                {
                    case ".shp":
                        results = ImportFromShapeFile(openFileDialog1.FileName, true);
                        break;
                    case ".kml":
                        results = ImportSelectionFromKML(openFileDialog1.FileName, true);
                        break;
                    case ".csv":
                        results = ImportFromCSVFile(openFileDialog1.FileName);
                        break;
                    // The portable database case returns here; the finally block still closes the
                    // wait form and restores the cursor.
                    case ".mrpreseldb":
                        ImportFromMRPreselsFile(openFileDialog1.FileName, CurrentPadre);
                        return;
                    default:
                        MessageBoxWF.Show(this, "Error: file format not supported.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        break;
                }
                if (results == null)
                    return;

                bool SplitMultipleResults = false;
                // The user is asked only when there is more than one entry; a single entry is
                // always stored as one node.
                if (results.Count > 1)
                {
                    if (MessageBoxWF.Show(this, "Imported shapes data contains several selections. Do you want to split and store each selection in a single node? (Press No to" +
                        " store imported selection as a whole)", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        SplitMultipleResults = true;
                    }
                }
                // Marks the database for vacuuming on close.
                recompact = true;
                this.Cursor = Cursors.WaitCursor;
                WaitformThreaded.ShowWaitForm("Importing shapes", "Importing shapes. Please wait", this, false, false);
                if ( SplitMultipleResults )
                {
                    // Progress is reported after each insert with the zero-based index, so the
                    // first step shows 'Importing selection 0 of N'. Each entry goes through the
                    // overload that adds 1, 2, and so on to names already used under CurrentPadre.
                    int i = 0;
                    foreach(string name in  results.Keys)
                    {
                        AddNewVar(name, results[name]);
                        WaitformThreaded.SetPanelProgressBar("Importing selection " + i + " of " + results.Count, results.Count, i, false, false);
                        ++i;
                    }
                }
                else
                {
                    // All polygons of all entries are joined into one list. The node name is the
                    // file's base name, or the key of the only entry when there is exactly one;
                    // for example, a KML split on a field whose only value is 'Iberia' is stored
                    // as 'Iberia'.
                    Dictionary<string, List<ExPolygonF>> results_blend = new Dictionary<string, List<ExPolygonF>>();
                    results_blend.Add(basename, new List<ExPolygonF>());
                    foreach (GeometryListWithAttribs geom in results.Values)
                    {
                        results_blend[basename].AddRange(geom.Polygons);
                    }
                    string name = Path.GetFileNameWithoutExtension(openFileDialog1.FileName);
                    if (results.Count == 1)
                        name = results.First().Key;
                    AddNewVar(name, results_blend[basename]);
                }                
                // CurrentSelectedNode is the target branch read at the start; its children are
                // cleared and reloaded so the new nodes appear.
                if (CurrentSelectedNode != null)
                {
                    CurrentSelectedNode.Nodes.Clear();
                    PopulateNode(CurrentSelectedNode, 0);
                }
                else
                {
                    RootNode.Nodes.Clear();
                    PopulateTreeView();
                }                
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(this);
                this.Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Stores a polygon list as a new node under CurrentPadre with an empty description, no
        /// preview, no init bounds and all three option flags false. The name is not checked here,
        /// and InsertSelection's outname is discarded.
        /// </summary>
        public bool AddNewVar(string basename, List<ExPolygonF> Data)
        {
            try
            {
                string outname;
                SelectionDB.InsertSelection(basename, "", CurrentPadre, Data, null, null, false, false, false, true, out outname);
            }
            catch (Exception e)
            {
                MessageBoxWF.Show(this, "Error: Selection cannot be stored. Reported error: " + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Stores one imported entry, using the entry's attributes as its description. A name
        /// already used under CurrentPadre gets the first free number added: if 'Zone' and 'Zone1'
        /// exist, the new node becomes 'Zone2'.
        /// </summary>
        public bool AddNewVar(string basename, GeometryListWithAttribs data)
        {
            int key = 0;
            string rootname = basename;
            while (SelectionDB.GetKey(basename, CurrentPadre) >= 0)
            {
                ++key;
                basename = rootname + key.ToString();
            }
            try
            {
                string outname;
                SelectionDB.InsertSelection(basename, data.AttributesToString(), CurrentPadre, data.Polygons, null, null, false, false, false, true, out outname);
            }
            catch (Exception e)
            {
                MessageBoxWF.Show(this, "Error: Selection cannot be stored. Reported error: " + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A drag starts only in browse mode and never for the root; DraggedNode is kept for
        /// DragDrop.
        /// </summary>
        private void treeViewVariables_ItemDrag(object sender, ItemDragEventArgs e)
        {
            if (EdittingVar || AddingVar)
                return;
            DraggedNode = (TreeNode)e.Item;
            if( DraggedNode == RootNode )
                return;
            DoDragDrop(e.Item, DragDropEffects.Move);
        }

        /// <summary>
        /// Moves the dragged node under the node at the drop point; the root as target means key
        /// -1. Dropping on empty space, on the node itself or inside its own subtree does nothing.
        /// After a move the whole tree is rebuilt, so only two levels stay loaded.
        /// </summary>
        private void treeViewVariables_DragDrop(object sender, DragEventArgs e)
        {
            // e.X and e.Y are screen coordinates, so they are converted to tree client coordinates
            // before hit testing.
            Point pt = ((TreeView)sender).PointToClient(new Point(e.X, e.Y));
            TreeNode targetNode = treeViewSelections.GetNodeAt(pt);
            if (targetNode == null || targetNode == DraggedNode)
                return;
            long newpadre = -1;
            if (targetNode != RootNode)
                newpadre = (targetNode.Tag as MRSelectionNode).Clave;
            if (e.Data.GetDataPresent("System.Windows.Forms.TreeNode", false))
            {
                if (EsIgualoPadreDe(DraggedNode, targetNode))
                {//If new padre is a subnode of current node, circular recursion find --> discard
                    return;
                }
                SelectionDB.MoveSelection((DraggedNode.Tag as MRSelectionNode).Clave, newpadre, true, true);
                PopulateTreeView();
            }
        }

        /// <summary>
        /// Delegate used to call EnableDisable again on the UI thread.
        /// </summary>
        delegate void SetEnableDisableCallBack(bool enable);
        /// <summary>
        /// Enables or disables the editing panel, the tree, the button panel and the close button
        /// from any thread. Off the UI thread it calls itself through Invoke and ignores any
        /// exception from that call.
        /// </summary>
        public void EnableDisable(bool enable)
        {
            if (this.InvokeRequired)
            {
                SetEnableDisableCallBack d = new SetEnableDisableCallBack(EnableDisable);
                try
                {
                    this.Invoke(d, new object[] { enable });
                }
                catch
                { }
            }
            else
            {
                groupBoxSelectionEdit.Enabled = enable;
                treeViewSelections.Enabled = enable;
                panelBotones.Enabled = enable;
                btClose.Enabled = enable;
                // Processes pending messages so the new enabled state is painted before the caller
                // continues.
                Application.DoEvents();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Show-preview and load-subelements exclude each other: checking one unchecks the other.
        /// The preview data group can be edited only while show-preview is off.
        /// </summary>
        private void cbShowPreview_CheckedChanged(object sender, EventArgs e)
        {
            if (cbShowPreview.Checked)
            {
                cbLoadSubsPreview.Checked = false;                
            }
            gbPreview.Enabled = !cbShowPreview.Checked;
        }

        /// <summary>
        /// Unchecking cbShowPreview here fires its handler, which enables gbPreview again.
        /// </summary>
        private void cbLoadSubsPreview_CheckedChanged(object sender, EventArgs e)
        {
            if(cbLoadSubsPreview.Checked)
                cbShowPreview.Checked = false;
        }

        /// <summary>
        /// Same import flow as btSelectFile_Click_1, but the merged polygons become the node's own
        /// preview.
        /// </summary>
        private void btImportPreview_Click(object sender, EventArgs e)
        {
            if (CurrentPreviewData != null && MessageBoxWF.Show(this,
                    "New preview data will be stored in the selection. Old data will be overwritten. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                return;

            openFileDialog1.Title = "Select a file to import";
            openFileDialog1.FileName = "";
            openFileDialog1.DefaultExt = "SHP|KML|CSV";
            openFileDialog1.Filter = "SHP|*.SHP|KML|*.KML|CSV|*.CSV";

            if (DialogControlerWF.ShowDialogWF(openFileDialog1) == DialogResult.Cancel)
                return;

            Dictionary<string, GeometryListWithAttribs> results = null;
            switch (Path.GetExtension(openFileDialog1.FileName).ToLower())
            {
                case ".shp":
                    results = ImportFromShapeFile(openFileDialog1.FileName, false);
                    break;
                case ".kml":
                    results = ImportSelectionFromKML(openFileDialog1.FileName, false);
                    break;
                case ".csv":
                    results = ImportFromCSVFile(openFileDialog1.FileName);
                    break;
                default:
                    MessageBoxWF.Show(this, "Error: file format not supported.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    break;
            }
            if (results != null)
            {
                CurrentPreviewData = results.First().Value.Polygons;
            }
        }

        private void btClearPreview_Click(object sender, EventArgs e)
        {
            CurrentPreviewData = null;
        }

        /// <summary>
        /// Exports the preview to KML only. In browse mode the node's own preview is loaded from
        /// the database and kept in CurrentPreviewData; in add or edit mode only the working list
        /// is used.
        /// </summary>
        private void btExportPreview_Click(object sender, EventArgs e)
        {
            if (CurrentPreviewData == null)
            {
                if (EdittingVar || AddingVar)
                {
                    MessageBoxWF.Show(this, "This preview does not contain data to be saved.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (CurrentSelectedNode.Tag is MRSelectionNode)
                {
                    if (!(CurrentSelectedNode.Tag as MRSelectionNode).SpecificPreviewExists())
                    {
                        MessageBoxWF.Show(this, "This preview does not contain data to be saved.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    CurrentPreviewData = (CurrentSelectedNode.Tag as MRSelectionNode).GetPreview();
                    
                }
            }
            saveFileDialog1.FileName = "";
            saveFileDialog1.DefaultExt = "KML";
            // Only one filter is offered, so FilterIndex is never read and the output is always
            // KML text.
            saveFileDialog1.Filter = "KML|*.KML";
            if( DialogControlerWF.ShowDialogWF( saveFileDialog1) == DialogResult.Cancel )
                return;
            {
                string filename = saveFileDialog1.FileName;                    
                List<string> kmldat = GetDataAsKML(filename, CurrentPreviewData);
                if (kmldat != null)
                {
                    Utils.WriteToTextFile(saveFileDialog1.FileName, kmldat);
                    MessageBoxWF.Show(this, "File saved", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBoxWF.Show(this, "This preview does not contain data to be saved.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void toShapeFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExportCurrentBranch(ModestRLib.Geometry.GeometryUtils.GeoFileFormat.SHP);
        }

        private void toKMLFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExportCurrentBranch(ModestRLib.Geometry.GeometryUtils.GeoFileFormat.KML);
        }

        /// <summary>
        /// Exports every node with shape data under the selected branch into one folder, as KML
        /// files or as shapefiles. The export runs through RunTaskWithRefresh behind a wait form,
        /// and files with the same names are overwritten after a warning.
        /// </summary>
        private void ExportCurrentBranch(ModestRLib.Geometry.GeometryUtils.GeoFileFormat geoFormat)
        {
            if (treeViewSelections.SelectedNode == null)
                return;
            MRSelectionNode branch = treeViewSelections.SelectedNode.Tag as MRSelectionNode;
            if (branch == null)
                return;
            if (geoFormat == ModestRLib.Geometry.GeometryUtils.GeoFileFormat.SHP)
            {
                // Shapefile export needs the ogr2ogr executable named in the map properties; if
                // the file is absent, the export stops before a folder is chosen.
                if (!File.Exists(mapProperties.OGR2OGRPath))
                {
                    MessageBoxWF.Show(this, "To export to shapefile 'ogr2ogr.exe' utility is needed. Introduce the path to localize it in the Options/Preferences menu", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
            }
            folderBrowserDialog1.Description = "Select a folder to save exported files ";
            if (DialogControlerWF.ShowDialogWF(folderBrowserDialog1) != DialogResult.OK)
                return;
            if (MessageBoxWF.Show(this, "Existing data files in the selected folder with same names will be OVERWRITTEN. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                return;
            try
            {
                bool someFileNotExported = false;
                ExternCancelation externCancel = new ExternCancelation();
                WaitformThreaded.ShowWaitForm("Exporting data", "Exporting data. Please wait....", this, true, true);
                this.Cursor = Cursors.WaitCursor;
                // The wait form's cancel button is honoured and a cancelling message is shown;
                // after 2000 ms the task may be interrupted by force.
                externCancel.CancelOnWaitFormCancelButton = true;
                externCancel.ShowCancellingMessage = true;
                externCancel.ForceInterrupt = true;
                externCancel.MiliSecondsWaitToForceCancel = 2000;
                bool allOK = TaskUtils.RunTaskWithRefresh(this, () =>
                    {
                        ExportBranch(branch, "", folderBrowserDialog1.SelectedPath, geoFormat, ref someFileNotExported, ref externCancel);
                    }, ref externCancel);
                if (!externCancel.Cancel && (!allOK || someFileNotExported))
                    MessageBoxWF.Show(this, "Some shapes could not be exported", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                ModestRLib.ActiveWaitForm.CloseWaitForm(this);
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Fills the expanded node one level deeper so its children show expand glyphs.
        /// internalOperation blocks re-entry if another AfterExpand is raised while this handler is
        /// populating.
        /// </summary>
        private void treeViewSelections_AfterExpand(object sender, TreeViewEventArgs e)
        {
            if (internalOperation)
                return;
            try
            {
                treeViewSelections.Cursor = Cursors.WaitCursor;
                internalOperation = true;
                if (e.Node.Tag is MRSelectionNode)
                {
                    PopulateNode(e.Node, 0);
                }
            }
            finally
            {
                internalOperation = false;
                treeViewSelections.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Selects the node under the pointer for any mouse button. A right click thus points the
        /// context menu handlers, which all read SelectedNode, at that node.
        /// </summary>
        private void treeViewSelections_MouseDown(object sender, MouseEventArgs e)
        {
            TreeNode node = treeViewSelections.GetNodeAt(e.X, e.Y);
            if (node != null)
                this.treeViewSelections.SelectedNode = node;
        }

        /// <summary>
        /// Any drag entering the tree is shown as a move; the data type is checked only in
        /// DragDrop.
        /// </summary>
        private void treeViewVariables_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// Sends the tree a message through SendMessage during a drag: wParam 1 within 20 pixels of
        /// the bottom, wParam 0 when the pointer is above Top + 20. With Top 12 and Height 553,
        /// client y 540 gives 560 &gt; 553 and sends 1. Client y 25 is below 32 and sends 0.
        /// </summary>
        private void DragScroll(object sender, DragEventArgs e)
        {

            Point p;

            p = this.treeViewSelections.PointToClient(Cursor.Position);

            // Without user32 (Mono on Linux) the tree is scrolled by showing the next or previous node.
            if ((p.Y + 20) > (this.treeViewSelections.Height))
            {
                try { SendMessage(this.treeViewSelections.Handle, 0x115, 1, 0); }
                catch (Exception)
                {
                    TreeNode n = this.treeViewSelections.GetNodeAt(0, this.treeViewSelections.ClientSize.Height - 2);
                    if (n != null && n.NextVisibleNode != null) n.NextVisibleNode.EnsureVisible();
                }
            }

            else if (p.Y < this.treeViewSelections.Top + 20)
            {
                try { SendMessage(this.treeViewSelections.Handle, 0x115, 0, 0); }
                catch (Exception)
                {
                    TreeNode n = this.treeViewSelections.TopNode;
                    if (n != null && n.PrevVisibleNode != null) n.PrevVisibleNode.EnsureVisible();
                }
            }

        }

        private void treeViewSelections_DragOver(object sender, DragEventArgs e)
        {
            DragScroll(sender, e);
        }

        /// <summary>
        /// Node marked by 'Cut node'. It stays pending until a paste is attempted, and nothing
        /// moves before then.
        /// </summary>
        TreeNode cuttedNode = null;
        private void cutNodeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeViewSelections.SelectedNode == null || treeViewSelections.SelectedNode.Tag == null)
                return;
            cuttedNode = treeViewSelections.SelectedNode;
            pasteNodeAsChildToolStripMenuItem.Enabled = true;
        }

        /// <summary>
        /// Moves the cut node under the selected node, with the root meaning key -1, unless the
        /// target is inside the cut node's subtree. The pending cut is cleared whether or not the
        /// move happened, except when the target is the cut node itself.
        /// </summary>
        private void pasteNodeAsChildToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeViewSelections.SelectedNode == null )
                return;
            TreeNode targetNode = treeViewSelections.SelectedNode;
            if (targetNode == cuttedNode)
                return;
            long newpadre = -1;
            if (targetNode != RootNode)
            {
                newpadre = (targetNode.Tag as MRSelectionNode).Clave;
            }
            if (!EsIgualoPadreDe(cuttedNode, targetNode))
            {//If new padre is a subnode of current node, circular recursion find --> discard
                SelectionDB.MoveSelection((cuttedNode.Tag as MRSelectionNode).Clave, newpadre, true, true);
                PopulateTreeView();
            }
            pasteNodeAsChildToolStripMenuItem.Enabled = false;
            cuttedNode = null;
        }

        /// <summary>
        /// Export is always enabled, cut is disabled for the root, and paste needs a pending cut.
        /// </summary>
        private void contextMenuNodes_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (treeViewSelections.SelectedNode == null)
                return;
            exportSelectionsOfThisBranchToolStripMenuItem.Enabled = true;
            cutNodeToolStripMenuItem.Enabled = (treeViewSelections.SelectedNode != RootNode);
            pasteNodeAsChildToolStripMenuItem.Enabled = (cuttedNode != null);
        }

        /// <summary>
        /// Writes the selected branch, including the node itself, to a portable database file. An
        /// exception from ExportarRamaConRaiz is caught inside the TaskUtils call and stored in
        /// internExcept.
        /// </summary>
        private void toPortableModestrDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeViewSelections.SelectedNode == null)
                return;
            MRSelectionNode branch = treeViewSelections.SelectedNode.Tag as MRSelectionNode;
            if (branch == null)
                return;            
            saveFileDialog1.FileName = "";
            saveFileDialog1.DefaultExt = "MRPreselDB";
            saveFileDialog1.Filter = "ModestR portable Predefined shapes database|*.MRPreselDB";
            if (DialogControlerWF.ShowDialogWF(saveFileDialog1) == DialogResult.Cancel)
                return;
            
            ExternCancelation externCancel = new ExternCancelation();
            externCancel.CancelOnWaitFormCancelButton = true;
            externCancel.ForceInterrupt = true;
            externCancel.ShowCancellingMessage = true;
            Exception internExcept=null;
            bool result = false;
            try
            {
                WaitformThreaded.ShowWaitForm("Exporting data", "Exporting data. Please wait....", this, true, true);
                this.Cursor = Cursors.WaitCursor;
                TaskUtils.RunTaskWithWorkingBar(this, () => {
                        try
                        {
                            result = SelectionDB.ExportarRamaConRaiz(branch.Clave, saveFileDialog1.FileName, ref externCancel);
                        }
                        catch(Exception ex)
                        {
                            internExcept = ex;
                        }
                    }, "Exporting data. Please wait...", ref externCancel);
                // A cancelled export ends without a message. A false result without an exception
                // shows the error message with an empty reason. The finally block still closes the
                // wait form.
                if (externCancel.Cancel)
                    return;
                else if (internExcept != null || !result)
                {
                    MessageBoxWF.Show(this, "Error: Selection cannot be exported. Reported error: " + (internExcept != null ? internExcept.Message : ""), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    MessageBoxWF.Show(this, "File saved", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
                ModestRLib.ActiveWaitForm.CloseWaitForm(this);
            }
            
        }

        /// <summary>
        /// Imports a portable database under the selected node. CurrentSelectedNode is set first
        /// because ImportFromMRPreselsFile reloads that node's children afterwards.
        /// </summary>
        private void importmodestRPortableDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeViewSelections.SelectedNode == null)
                return;
            CurrentSelectedNode = treeViewSelections.SelectedNode;
            MRSelectionNode branch = treeViewSelections.SelectedNode.Tag as MRSelectionNode;
            if (branch == null)
                return;
            if (MessageBoxWF.Show(this, "New shapes data will be added under this node. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                return;
            openFileDialog1.Title = "Select a file to import";
            openFileDialog1.FileName = "";
            openFileDialog1.DefaultExt = "MRPreselDB";
            openFileDialog1.Filter = "ModestR portable Predefined shapes database|*.MRPreselDB";
            if (DialogControlerWF.ShowDialogWF(openFileDialog1) == DialogResult.Cancel)
                return;
            ImportFromMRPreselsFile( openFileDialog1.FileName, branch.Clave);
        }

        /// <summary>
        /// Runs ImportarBDARama under nodoPadre in a cancellable TaskUtils call and keeps any
        /// exception in internExcept. An error without cancellation shows the message and skips the
        /// reload. A cancel or a success shows a message and reloads CurrentSelectedNode's
        /// children, or the whole tree when it is null, since a cancelled import may have stored
        /// part of the data.
        /// </summary>
        private void ImportFromMRPreselsFile(string filename, long nodoPadre)
        {
            ExternCancelation externCancel = new ExternCancelation();
            externCancel.CancelOnWaitFormCancelButton = true;
            externCancel.ForceInterrupt = true;
            externCancel.ShowCancellingMessage = true;            

            Exception internExcept = null;
            try
            {
                WaitformThreaded.ShowWaitForm("Importing data", "Importing data. Please wait....", this, true, true);
                this.Cursor = Cursors.WaitCursor;
                TaskUtils.RunTaskWithWorkingBar(this, () =>
                {
                    try
                    {
                        SelectionDB.ImportarBDARama(filename, nodoPadre, ref externCancel);
                    }
                    catch (Exception e)
                    {
                        internExcept = e;
                    }
                }, "Importing data. Please wait...", ref externCancel);
                if (!externCancel.Cancel && internExcept != null )
                {
                    MessageBoxWF.Show(this, "Error: database cannot be imported. Reported error: " + internExcept.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    if( externCancel.Cancel )
                        MessageBoxWF.Show(this, "Importation canceled. Some data may have been imported until cancelation", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBoxWF.Show(this, "Data imported", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    if (CurrentSelectedNode != null)
                    {
                        CurrentSelectedNode.Nodes.Clear();
                        PopulateNode(CurrentSelectedNode, 0);
                    }
                    else
                    {
                        RootNode.Nodes.Clear();
                        PopulateTreeView();
                    }                    
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
                ModestRLib.ActiveWaitForm.CloseWaitForm(this);
            }
        }

        /// <summary>
        /// Menu version of btImport_Click. treeViewSelections_MouseDown has already selected the
        /// right-clicked node, so that node is the import target.
        /// </summary>
        private void shapefilesOrKMLFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ImportFiles();
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Holds the image list, tooltip and context menu created with it; Dispose disposes it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Button btClose;
        private Button btEditVar;
        private Button btNewVar;
        private Button btDelete;
        private GroupBox groupBoxSelectionEdit;
        private Button btSelectFile;
        private Button btDiscard;
        private Button btSaveChanges;
        private TextBox tbDescription;
        private Label label2;
        private TextBox tbName;
        private Label label1;
        private TreeView treeViewSelections;
        private OpenFileDialog openFileDialog1;
        private ToolTip toolTip1;
        private ImageList imagelistTree;
        private TextBox tbCategory;
        private Label label3;
        private Button btExport;
        private GroupBox groupBox2;
        private CheckBox cbSelectChilds;
        private Button btClear;
        private SaveFileDialog saveFileDialog1;
        private Label lbStatus;
        private Button btImport;
        private Panel panelBotones;
        private CheckBox cbShowPreview;
        private CheckBox cbLoadSubsPreview;
        private GroupBox gbPreview;
        private Button btClearPreview;
        private Label lbCurrentPreview;
        private Button btImportPreview;
        private Button btExportPreview;
        private Label lbCurrentData;
        private ModestRCustomControls.CoordsIntroControl previewCoords;
        private CheckBox cbPreviewInitCoords;
        /// <summary>
        /// Hidden in the layout, but the constructor shows it.
        /// </summary>
        private Panel panelPreviewCoords;
        private ContextMenuStrip contextMenuNodes;
        private ToolStripMenuItem exportSelectionsOfThisBranchToolStripMenuItem;
        private ToolStripMenuItem toKMLFilesToolStripMenuItem;
        private ToolStripMenuItem toShapeFilesToolStripMenuItem;
        private FolderBrowserDialog folderBrowserDialog1;
        private ToolStripMenuItem cutNodeToolStripMenuItem;
        private ToolStripMenuItem pasteNodeAsChildToolStripMenuItem;
        private ToolStripMenuItem toPortableModestrDatabaseToolStripMenuItem;
        private ToolStripMenuItem importPortableModestRDatabaseToThisNodeToolStripMenuItem;
        private ToolStripMenuItem modestRPortableDatabaseToolStripMenuItem;
        private ToolStripMenuItem shapefilesOrKMLFilesToolStripMenuItem;

        /// <summary>
        /// Disposes the components container together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires their events. The Discard button calls btCancel_Click_1,
        /// the data group's Import button calls btSelectFile_Click_1 and Close calls
        /// btClose_Click_1. The tree accepts drops, and the form has no title-bar buttons, so
        /// closing normally goes through the Close button.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectionsManager));
            this.btClose = new System.Windows.Forms.Button();
            this.btEditVar = new System.Windows.Forms.Button();
            this.btNewVar = new System.Windows.Forms.Button();
            this.btDelete = new System.Windows.Forms.Button();
            this.groupBoxSelectionEdit = new System.Windows.Forms.GroupBox();
            this.cbLoadSubsPreview = new System.Windows.Forms.CheckBox();
            this.gbPreview = new System.Windows.Forms.GroupBox();
            this.btClearPreview = new System.Windows.Forms.Button();
            this.lbCurrentPreview = new System.Windows.Forms.Label();
            this.btImportPreview = new System.Windows.Forms.Button();
            this.btExportPreview = new System.Windows.Forms.Button();
            this.lbStatus = new System.Windows.Forms.Label();
            this.cbSelectChilds = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btClear = new System.Windows.Forms.Button();
            this.lbCurrentData = new System.Windows.Forms.Label();
            this.btSelectFile = new System.Windows.Forms.Button();
            this.cbShowPreview = new System.Windows.Forms.CheckBox();
            this.btExport = new System.Windows.Forms.Button();
            this.tbCategory = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btDiscard = new System.Windows.Forms.Button();
            this.btSaveChanges = new System.Windows.Forms.Button();
            this.tbDescription = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.tbName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.treeViewSelections = new System.Windows.Forms.TreeView();
            this.imagelistTree = new System.Windows.Forms.ImageList(this.components);
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.btImport = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.panelBotones = new System.Windows.Forms.Panel();
            this.cbPreviewInitCoords = new System.Windows.Forms.CheckBox();
            this.panelPreviewCoords = new System.Windows.Forms.Panel();
            this.previewCoords = new ModestRCustomControls.CoordsIntroControl();
            this.contextMenuNodes = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.exportSelectionsOfThisBranchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toKMLFilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toShapeFilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toPortableModestrDatabaseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cutNodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pasteNodeAsChildToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.importPortableModestRDatabaseToThisNodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.modestRPortableDatabaseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shapefilesOrKMLFilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.groupBoxSelectionEdit.SuspendLayout();
            this.gbPreview.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.panelBotones.SuspendLayout();
            this.panelPreviewCoords.SuspendLayout();
            this.contextMenuNodes.SuspendLayout();
            this.SuspendLayout();
            // 
            // btClose
            // 
            this.btClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btClose.Image = ((System.Drawing.Image)(resources.GetObject("btClose.Image")));
            this.btClose.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btClose.Location = new System.Drawing.Point(686, 578);
            this.btClose.Name = "btClose";
            this.btClose.Size = new System.Drawing.Size(79, 33);
            this.btClose.TabIndex = 20;
            this.btClose.Text = "Close";
            this.btClose.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btClose.UseVisualStyleBackColor = true;
            this.btClose.Click += new System.EventHandler(this.btClose_Click_1);
            // 
            // btEditVar
            // 
            this.btEditVar.Image = ((System.Drawing.Image)(resources.GetObject("btEditVar.Image")));
            this.btEditVar.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btEditVar.Location = new System.Drawing.Point(165, 3);
            this.btEditVar.Name = "btEditVar";
            this.btEditVar.Size = new System.Drawing.Size(79, 40);
            this.btEditVar.TabIndex = 24;
            this.btEditVar.Text = "Edit shape";
            this.btEditVar.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btEditVar, "Allows modifying a shape.");
            this.btEditVar.UseVisualStyleBackColor = true;
            this.btEditVar.Click += new System.EventHandler(this.btEditVar_Click);
            // 
            // btNewVar
            // 
            this.btNewVar.Image = ((System.Drawing.Image)(resources.GetObject("btNewVar.Image")));
            this.btNewVar.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btNewVar.Location = new System.Drawing.Point(3, 3);
            this.btNewVar.Name = "btNewVar";
            this.btNewVar.Size = new System.Drawing.Size(71, 40);
            this.btNewVar.TabIndex = 23;
            this.btNewVar.Text = "Add   shape";
            this.btNewVar.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btNewVar, resources.GetString("btNewVar.ToolTip"));
            this.btNewVar.UseVisualStyleBackColor = true;
            this.btNewVar.Click += new System.EventHandler(this.btNewVar_Click_1);
            // 
            // btDelete
            // 
            this.btDelete.Image = ((System.Drawing.Image)(resources.GetObject("btDelete.Image")));
            this.btDelete.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btDelete.Location = new System.Drawing.Point(247, 3);
            this.btDelete.Name = "btDelete";
            this.btDelete.Size = new System.Drawing.Size(79, 40);
            this.btDelete.TabIndex = 22;
            this.btDelete.Text = "Delete \r\nshape";
            this.btDelete.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btDelete, "Delete a shape node and ALL its subnodes\r\nfrom the tree.\r\n");
            this.btDelete.UseVisualStyleBackColor = true;
            this.btDelete.Click += new System.EventHandler(this.btDelete_Click_1);
            // 
            // groupBoxSelectionEdit
            // 
            this.groupBoxSelectionEdit.BackColor = System.Drawing.SystemColors.Control;
            this.groupBoxSelectionEdit.Controls.Add(this.cbLoadSubsPreview);
            this.groupBoxSelectionEdit.Controls.Add(this.gbPreview);
            this.groupBoxSelectionEdit.Controls.Add(this.lbStatus);
            this.groupBoxSelectionEdit.Controls.Add(this.cbSelectChilds);
            this.groupBoxSelectionEdit.Controls.Add(this.groupBox2);
            this.groupBoxSelectionEdit.Controls.Add(this.tbCategory);
            this.groupBoxSelectionEdit.Controls.Add(this.label3);
            this.groupBoxSelectionEdit.Controls.Add(this.btDiscard);
            this.groupBoxSelectionEdit.Controls.Add(this.btSaveChanges);
            this.groupBoxSelectionEdit.Controls.Add(this.tbDescription);
            this.groupBoxSelectionEdit.Controls.Add(this.label2);
            this.groupBoxSelectionEdit.Controls.Add(this.tbName);
            this.groupBoxSelectionEdit.Controls.Add(this.label1);
            this.groupBoxSelectionEdit.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxSelectionEdit.Location = new System.Drawing.Point(370, 12);
            this.groupBoxSelectionEdit.Name = "groupBoxSelectionEdit";
            this.groupBoxSelectionEdit.Size = new System.Drawing.Size(401, 468);
            this.groupBoxSelectionEdit.TabIndex = 21;
            this.groupBoxSelectionEdit.TabStop = false;
            this.groupBoxSelectionEdit.Text = "Shape settings";
            // 
            // cbLoadSubsPreview
            // 
            this.cbLoadSubsPreview.AutoSize = true;
            this.cbLoadSubsPreview.Enabled = false;
            this.cbLoadSubsPreview.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbLoadSubsPreview.Location = new System.Drawing.Point(146, 283);
            this.cbLoadSubsPreview.Name = "cbLoadSubsPreview";
            this.cbLoadSubsPreview.Size = new System.Drawing.Size(190, 19);
            this.cbLoadSubsPreview.TabIndex = 21;
            this.cbLoadSubsPreview.Text = "Load subelements for preview";
            this.toolTip1.SetToolTip(this.cbLoadSubsPreview, "Checking this option, the subnodes of the\r\ncurrent selection will be loaded and shown as \r\npreview if preview enabled.\r\n");
            this.cbLoadSubsPreview.UseVisualStyleBackColor = true;
            this.cbLoadSubsPreview.CheckedChanged += new System.EventHandler(this.cbLoadSubsPreview_CheckedChanged);
            // 
            // gbPreview
            // 
            this.gbPreview.Controls.Add(this.btClearPreview);
            this.gbPreview.Controls.Add(this.lbCurrentPreview);
            this.gbPreview.Controls.Add(this.btImportPreview);
            this.gbPreview.Controls.Add(this.btExportPreview);
            this.gbPreview.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbPreview.Location = new System.Drawing.Point(18, 286);
            this.gbPreview.Name = "gbPreview";
            this.gbPreview.Size = new System.Drawing.Size(373, 93);
            this.gbPreview.TabIndex = 19;
            this.gbPreview.TabStop = false;
            this.gbPreview.Text = "Preview data";
            // 
            // btClearPreview
            // 
            this.btClearPreview.Image = ((System.Drawing.Image)(resources.GetObject("btClearPreview.Image")));
            this.btClearPreview.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btClearPreview.Location = new System.Drawing.Point(246, 35);
            this.btClearPreview.Name = "btClearPreview";
            this.btClearPreview.Size = new System.Drawing.Size(61, 31);
            this.btClearPreview.TabIndex = 18;
            this.btClearPreview.Text = "Clear";
            this.btClearPreview.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btClearPreview, "Delete data from this shape,\r\nmaking it an empty shape.");
            this.btClearPreview.UseVisualStyleBackColor = true;
            this.btClearPreview.Click += new System.EventHandler(this.btClearPreview_Click);
            // 
            // lbCurrentPreview
            // 
            this.lbCurrentPreview.AutoSize = true;
            this.lbCurrentPreview.Font = new System.Drawing.Font("Arial Narrow", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbCurrentPreview.Location = new System.Drawing.Point(6, 65);
            this.lbCurrentPreview.Name = "lbCurrentPreview";
            this.lbCurrentPreview.Size = new System.Drawing.Size(28, 16);
            this.lbCurrentPreview.TabIndex = 17;
            this.lbCurrentPreview.Text = "Data";
            // 
            // btImportPreview
            // 
            this.btImportPreview.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btImportPreview.Image = ((System.Drawing.Image)(resources.GetObject("btImportPreview.Image")));
            this.btImportPreview.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btImportPreview.Location = new System.Drawing.Point(49, 35);
            this.btImportPreview.Name = "btImportPreview";
            this.btImportPreview.Size = new System.Drawing.Size(61, 31);
            this.btImportPreview.TabIndex = 9;
            this.btImportPreview.Text = "Import";
            this.btImportPreview.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btImportPreview, "Import shapedata, typically from \r\na shapefile or a KML file that contains\r\ngeographical areas. ");
            this.btImportPreview.UseVisualStyleBackColor = true;
            this.btImportPreview.Click += new System.EventHandler(this.btImportPreview_Click);
            // 
            // btExportPreview
            // 
            this.btExportPreview.Enabled = false;
            this.btExportPreview.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btExportPreview.Image = ((System.Drawing.Image)(resources.GetObject("btExportPreview.Image")));
            this.btExportPreview.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btExportPreview.Location = new System.Drawing.Point(148, 35);
            this.btExportPreview.Name = "btExportPreview";
            this.btExportPreview.Size = new System.Drawing.Size(61, 31);
            this.btExportPreview.TabIndex = 16;
            this.btExportPreview.Text = "Export";
            this.btExportPreview.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btExportPreview, "Export current shape data to file");
            this.btExportPreview.UseVisualStyleBackColor = true;
            this.btExportPreview.Click += new System.EventHandler(this.btExportPreview_Click);
            // 
            // lbStatus
            // 
            this.lbStatus.AutoSize = true;
            this.lbStatus.ForeColor = System.Drawing.Color.Navy;
            this.lbStatus.Location = new System.Drawing.Point(22, 398);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(47, 15);
            this.lbStatus.TabIndex = 19;
            this.lbStatus.Text = "label4";
            // 
            // cbSelectChilds
            // 
            this.cbSelectChilds.AutoSize = true;
            this.cbSelectChilds.Enabled = false;
            this.cbSelectChilds.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbSelectChilds.Location = new System.Drawing.Point(20, 141);
            this.cbSelectChilds.Name = "cbSelectChilds";
            this.cbSelectChilds.Size = new System.Drawing.Size(255, 19);
            this.cbSelectChilds.TabIndex = 18;
            this.cbSelectChilds.Text = "Select childs of this node when selecting it";
            this.toolTip1.SetToolTip(this.cbSelectChilds, "Checking this option, the current shape\r\nwill work as  a \"cascading selection\".\r\nThat is, when checked, all subnodes will\r\nalso be automatically checked.\r\n");
            this.cbSelectChilds.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btClear);
            this.groupBox2.Controls.Add(this.lbCurrentData);
            this.groupBox2.Controls.Add(this.btSelectFile);
            this.groupBox2.Controls.Add(this.cbShowPreview);
            this.groupBox2.Controls.Add(this.btExport);
            this.groupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox2.Location = new System.Drawing.Point(18, 170);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(373, 95);
            this.groupBox2.TabIndex = 17;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Shape data";
            // 
            // btClear
            // 
            this.btClear.Image = ((System.Drawing.Image)(resources.GetObject("btClear.Image")));
            this.btClear.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btClear.Location = new System.Drawing.Point(246, 29);
            this.btClear.Name = "btClear";
            this.btClear.Size = new System.Drawing.Size(61, 31);
            this.btClear.TabIndex = 18;
            this.btClear.Text = "Clear";
            this.btClear.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btClear, "Delete data from this shape,\r\nmaking it an empty shape.");
            this.btClear.UseVisualStyleBackColor = true;
            this.btClear.Click += new System.EventHandler(this.btClear_Click);
            // 
            // lbCurrentData
            // 
            this.lbCurrentData.AutoSize = true;
            this.lbCurrentData.Font = new System.Drawing.Font("Arial Narrow", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbCurrentData.Location = new System.Drawing.Point(6, 69);
            this.lbCurrentData.Name = "lbCurrentData";
            this.lbCurrentData.Size = new System.Drawing.Size(28, 16);
            this.lbCurrentData.TabIndex = 17;
            this.lbCurrentData.Text = "Data";
            // 
            // btSelectFile
            // 
            this.btSelectFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btSelectFile.Image = ((System.Drawing.Image)(resources.GetObject("btSelectFile.Image")));
            this.btSelectFile.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btSelectFile.Location = new System.Drawing.Point(49, 29);
            this.btSelectFile.Name = "btSelectFile";
            this.btSelectFile.Size = new System.Drawing.Size(61, 31);
            this.btSelectFile.TabIndex = 9;
            this.btSelectFile.Text = "Import";
            this.btSelectFile.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btSelectFile, "Import shape, typically from \r\na shapefile or a KML file that containss\r\ngeographical areas.");
            this.btSelectFile.UseVisualStyleBackColor = true;
            this.btSelectFile.Click += new System.EventHandler(this.btSelectFile_Click_1);
            // 
            // cbShowPreview
            // 
            this.cbShowPreview.AutoSize = true;
            this.cbShowPreview.Enabled = false;
            this.cbShowPreview.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbShowPreview.Location = new System.Drawing.Point(128, 0);
            this.cbShowPreview.Name = "cbShowPreview";
            this.cbShowPreview.Size = new System.Drawing.Size(204, 19);
            this.cbShowPreview.TabIndex = 20;
            this.cbShowPreview.Text = "Show as preview when browsing";
            this.toolTip1.SetToolTip(this.cbShowPreview, resources.GetString("cbShowPreview.ToolTip"));
            this.cbShowPreview.UseVisualStyleBackColor = true;
            this.cbShowPreview.CheckedChanged += new System.EventHandler(this.cbShowPreview_CheckedChanged);
            // 
            // btExport
            // 
            this.btExport.Enabled = false;
            this.btExport.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btExport.Image = ((System.Drawing.Image)(resources.GetObject("btExport.Image")));
            this.btExport.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btExport.Location = new System.Drawing.Point(148, 29);
            this.btExport.Name = "btExport";
            this.btExport.Size = new System.Drawing.Size(61, 31);
            this.btExport.TabIndex = 16;
            this.btExport.Text = "Export";
            this.btExport.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btExport, "Export current shape to file");
            this.btExport.UseVisualStyleBackColor = true;
            this.btExport.Click += new System.EventHandler(this.btExport_Click);
            // 
            // tbCategory
            // 
            this.tbCategory.Location = new System.Drawing.Point(79, 47);
            this.tbCategory.Name = "tbCategory";
            this.tbCategory.ReadOnly = true;
            this.tbCategory.Size = new System.Drawing.Size(287, 21);
            this.tbCategory.TabIndex = 15;
            this.toolTip1.SetToolTip(this.tbCategory, "Category branch under which this selection will\r\nbe stored. When editting or adding a new element, \r\nselect a new node on the tree to change the \r\ncategory of the element.");
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(21, 47);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(58, 15);
            this.label3.TabIndex = 14;
            this.label3.Text = "Category:";
            // 
            // btDiscard
            // 
            this.btDiscard.Enabled = false;
            this.btDiscard.Image = ((System.Drawing.Image)(resources.GetObject("btDiscard.Image")));
            this.btDiscard.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btDiscard.Location = new System.Drawing.Point(18, 416);
            this.btDiscard.Name = "btDiscard";
            this.btDiscard.Size = new System.Drawing.Size(79, 39);
            this.btDiscard.TabIndex = 13;
            this.btDiscard.Text = "Discard ";
            this.btDiscard.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btDiscard, "Discard current changes.");
            this.btDiscard.UseVisualStyleBackColor = true;
            this.btDiscard.Click += new System.EventHandler(this.btCancel_Click_1);
            // 
            // btSaveChanges
            // 
            this.btSaveChanges.Enabled = false;
            this.btSaveChanges.Image = ((System.Drawing.Image)(resources.GetObject("btSaveChanges.Image")));
            this.btSaveChanges.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btSaveChanges.Location = new System.Drawing.Point(114, 416);
            this.btSaveChanges.Name = "btSaveChanges";
            this.btSaveChanges.Size = new System.Drawing.Size(71, 39);
            this.btSaveChanges.TabIndex = 12;
            this.btSaveChanges.Text = "Save";
            this.btSaveChanges.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btSaveChanges, "Save current data");
            this.btSaveChanges.UseVisualStyleBackColor = true;
            this.btSaveChanges.Click += new System.EventHandler(this.btSaveChanges_Click);
            // 
            // tbDescription
            // 
            this.tbDescription.Location = new System.Drawing.Point(79, 74);
            this.tbDescription.Multiline = true;
            this.tbDescription.Name = "tbDescription";
            this.tbDescription.Size = new System.Drawing.Size(287, 56);
            this.tbDescription.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(6, 74);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(72, 15);
            this.label2.TabIndex = 2;
            this.label2.Text = "Description:";
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(79, 20);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(166, 21);
            this.tbName.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(35, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "Name:";
            // 
            // treeViewSelections
            // 
            this.treeViewSelections.AllowDrop = true;
            this.treeViewSelections.BackColor = System.Drawing.SystemColors.Window;
            this.treeViewSelections.Font = new System.Drawing.Font("Arial", 8.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.treeViewSelections.FullRowSelect = true;
            this.treeViewSelections.HideSelection = false;
            this.treeViewSelections.ImageIndex = 4;
            this.treeViewSelections.ImageList = this.imagelistTree;
            this.treeViewSelections.Location = new System.Drawing.Point(12, 12);
            this.treeViewSelections.Name = "treeViewSelections";
            this.treeViewSelections.SelectedImageIndex = 0;
            this.treeViewSelections.ShowNodeToolTips = true;
            this.treeViewSelections.Size = new System.Drawing.Size(329, 553);
            this.treeViewSelections.TabIndex = 19;
            this.treeViewSelections.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.treeViewSelections_AfterExpand);
            this.treeViewSelections.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeViewVariables_ItemDrag);
            this.treeViewSelections.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewVariables_AfterSelect);
            this.treeViewSelections.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeViewVariables_DragDrop);
            this.treeViewSelections.DragEnter += new System.Windows.Forms.DragEventHandler(this.treeViewVariables_DragEnter);
            this.treeViewSelections.DragOver += new System.Windows.Forms.DragEventHandler(this.treeViewSelections_DragOver);
            this.treeViewSelections.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewSelections_MouseDown);
            // 
            // imagelistTree
            // 
            this.imagelistTree.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imagelistTree.ImageStream")));
            this.imagelistTree.TransparentColor = System.Drawing.Color.Transparent;
            this.imagelistTree.Images.SetKeyName(0, "BuscarFiltrar005.ico");
            this.imagelistTree.Images.SetKeyName(1, "BuscarFiltrar037.ico");
            this.imagelistTree.Images.SetKeyName(2, "Directorio084.ico");
            this.imagelistTree.Images.SetKeyName(3, "Directorio003.ico");
            this.imagelistTree.Images.SetKeyName(4, "Aprovisionamiento173.ico");
            this.imagelistTree.Images.SetKeyName(5, "Aprovisionamiento169.ico");
            this.imagelistTree.Images.SetKeyName(6, "Aprovisionamiento170.ico");
            this.imagelistTree.Images.SetKeyName(7, "Aprovisionamiento171.ico");
            this.imagelistTree.Images.SetKeyName(8, "Aprovisionamiento174.ico");
            this.imagelistTree.Images.SetKeyName(9, "BaseDatos016.ico");
            this.imagelistTree.Images.SetKeyName(10, "Usuario009.ico");
            this.imagelistTree.Images.SetKeyName(11, "BuscarFiltrar003.ico");
            this.imagelistTree.Images.SetKeyName(12, "ConMapa.ico");
            this.imagelistTree.Images.SetKeyName(13, "NoMap.bmp");
            this.imagelistTree.Images.SetKeyName(14, "blanck.ico");
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.DefaultExt = "CSV|ASC";
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // btImport
            // 
            this.btImport.Image = ((System.Drawing.Image)(resources.GetObject("btImport.Image")));
            this.btImport.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btImport.Location = new System.Drawing.Point(80, 3);
            this.btImport.Name = "btImport";
            this.btImport.Size = new System.Drawing.Size(79, 40);
            this.btImport.TabIndex = 25;
            this.btImport.Text = "Import shapes";
            this.btImport.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btImport, "This option allows you to import several \r\nshapes contained in a single file and\r\nadd them as separated shapes to\r\nthe tree.");
            this.btImport.UseVisualStyleBackColor = true;
            this.btImport.Click += new System.EventHandler(this.btImport_Click);
            // 
            // panelBotones
            // 
            this.panelBotones.Controls.Add(this.btDelete);
            this.panelBotones.Controls.Add(this.btEditVar);
            this.panelBotones.Controls.Add(this.btImport);
            this.panelBotones.Controls.Add(this.btNewVar);
            this.panelBotones.Location = new System.Drawing.Point(12, 571);
            this.panelBotones.Name = "panelBotones";
            this.panelBotones.Size = new System.Drawing.Size(329, 49);
            this.panelBotones.TabIndex = 26;
            // 
            // cbPreviewInitCoords
            // 
            this.cbPreviewInitCoords.AutoSize = true;
            this.cbPreviewInitCoords.Location = new System.Drawing.Point(30, 4);
            this.cbPreviewInitCoords.Name = "cbPreviewInitCoords";
            this.cbPreviewInitCoords.Size = new System.Drawing.Size(173, 17);
            this.cbPreviewInitCoords.TabIndex = 28;
            this.cbPreviewInitCoords.Text = "Use custom preview init coords";
            this.cbPreviewInitCoords.UseVisualStyleBackColor = true;
            // 
            // panelPreviewCoords
            // 
            this.panelPreviewCoords.Controls.Add(this.previewCoords);
            this.panelPreviewCoords.Controls.Add(this.cbPreviewInitCoords);
            this.panelPreviewCoords.Location = new System.Drawing.Point(388, 486);
            this.panelPreviewCoords.Name = "panelPreviewCoords";
            this.panelPreviewCoords.Size = new System.Drawing.Size(292, 100);
            this.panelPreviewCoords.TabIndex = 29;
            this.panelPreviewCoords.Visible = false;
            // 
            // previewCoords
            // 
            this.previewCoords.DecimalPlaces = 0;
            this.previewCoords.Location = new System.Drawing.Point(20, 24);
            this.previewCoords.Name = "previewCoords";
            this.previewCoords.ReadOnly = false;
            this.previewCoords.Size = new System.Drawing.Size(229, 73);
            this.previewCoords.TabIndex = 27;
            // 
            // contextMenuNodes
            // 
            this.contextMenuNodes.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exportSelectionsOfThisBranchToolStripMenuItem,
            this.cutNodeToolStripMenuItem,
            this.pasteNodeAsChildToolStripMenuItem,
            this.importPortableModestRDatabaseToThisNodeToolStripMenuItem});
            this.contextMenuNodes.Name = "contextMenuNodes";
            this.contextMenuNodes.Size = new System.Drawing.Size(223, 92);
            this.contextMenuNodes.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuNodes_Opening);
            // 
            // exportSelectionsOfThisBranchToolStripMenuItem
            // 
            this.exportSelectionsOfThisBranchToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toKMLFilesToolStripMenuItem,
            this.toShapeFilesToolStripMenuItem,
            this.toPortableModestrDatabaseToolStripMenuItem});
            this.exportSelectionsOfThisBranchToolStripMenuItem.Name = "exportSelectionsOfThisBranchToolStripMenuItem";
            this.exportSelectionsOfThisBranchToolStripMenuItem.Size = new System.Drawing.Size(222, 22);
            this.exportSelectionsOfThisBranchToolStripMenuItem.Text = "Export shapes of this branch";
            // 
            // toKMLFilesToolStripMenuItem
            // 
            this.toKMLFilesToolStripMenuItem.Name = "toKMLFilesToolStripMenuItem";
            this.toKMLFilesToolStripMenuItem.Size = new System.Drawing.Size(234, 22);
            this.toKMLFilesToolStripMenuItem.Text = "To KML Files";
            this.toKMLFilesToolStripMenuItem.Click += new System.EventHandler(this.toKMLFilesToolStripMenuItem_Click);
            // 
            // toShapeFilesToolStripMenuItem
            // 
            this.toShapeFilesToolStripMenuItem.Name = "toShapeFilesToolStripMenuItem";
            this.toShapeFilesToolStripMenuItem.Size = new System.Drawing.Size(234, 22);
            this.toShapeFilesToolStripMenuItem.Text = "To ShapeFiles";
            this.toShapeFilesToolStripMenuItem.Click += new System.EventHandler(this.toShapeFilesToolStripMenuItem_Click);
            // 
            // toPortableModestrDatabaseToolStripMenuItem
            // 
            this.toPortableModestrDatabaseToolStripMenuItem.Name = "toPortableModestrDatabaseToolStripMenuItem";
            this.toPortableModestrDatabaseToolStripMenuItem.Size = new System.Drawing.Size(234, 22);
            this.toPortableModestrDatabaseToolStripMenuItem.Text = "To portable ModestR database";
            this.toPortableModestrDatabaseToolStripMenuItem.Click += new System.EventHandler(this.toPortableModestrDatabaseToolStripMenuItem_Click);
            // 
            // cutNodeToolStripMenuItem
            // 
            this.cutNodeToolStripMenuItem.Name = "cutNodeToolStripMenuItem";
            this.cutNodeToolStripMenuItem.Size = new System.Drawing.Size(222, 22);
            this.cutNodeToolStripMenuItem.Text = "Cut node";
            this.cutNodeToolStripMenuItem.Click += new System.EventHandler(this.cutNodeToolStripMenuItem_Click);
            // 
            // pasteNodeAsChildToolStripMenuItem
            // 
            this.pasteNodeAsChildToolStripMenuItem.Enabled = false;
            this.pasteNodeAsChildToolStripMenuItem.Name = "pasteNodeAsChildToolStripMenuItem";
            this.pasteNodeAsChildToolStripMenuItem.Size = new System.Drawing.Size(222, 22);
            this.pasteNodeAsChildToolStripMenuItem.Text = "Paste cutted node as child";
            this.pasteNodeAsChildToolStripMenuItem.Click += new System.EventHandler(this.pasteNodeAsChildToolStripMenuItem_Click);
            // 
            // importPortableModestRDatabaseToThisNodeToolStripMenuItem
            // 
            this.importPortableModestRDatabaseToThisNodeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.modestRPortableDatabaseToolStripMenuItem,
            this.shapefilesOrKMLFilesToolStripMenuItem});
            this.importPortableModestRDatabaseToThisNodeToolStripMenuItem.Name = "importPortableModestRDatabaseToThisNodeToolStripMenuItem";
            this.importPortableModestRDatabaseToThisNodeToolStripMenuItem.Size = new System.Drawing.Size(222, 22);
            this.importPortableModestRDatabaseToThisNodeToolStripMenuItem.Text = "Import to this branch";
            // 
            // modestRPortableDatabaseToolStripMenuItem
            // 
            this.modestRPortableDatabaseToolStripMenuItem.Name = "modestRPortableDatabaseToolStripMenuItem";
            this.modestRPortableDatabaseToolStripMenuItem.Size = new System.Drawing.Size(218, 22);
            this.modestRPortableDatabaseToolStripMenuItem.Text = "ModestR portable database";
            this.modestRPortableDatabaseToolStripMenuItem.Click += new System.EventHandler(this.importmodestRPortableDatabaseToolStripMenuItem_Click);
            // 
            // shapefilesOrKMLFilesToolStripMenuItem
            // 
            this.shapefilesOrKMLFilesToolStripMenuItem.Name = "shapefilesOrKMLFilesToolStripMenuItem";
            this.shapefilesOrKMLFilesToolStripMenuItem.Size = new System.Drawing.Size(218, 22);
            this.shapefilesOrKMLFilesToolStripMenuItem.Text = "Shapefiles or KML files";
            this.shapefilesOrKMLFilesToolStripMenuItem.Click += new System.EventHandler(this.shapefilesOrKMLFilesToolStripMenuItem_Click);
            // 
            // SelectionsManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(774, 623);
            this.ControlBox = false;
            this.Controls.Add(this.panelPreviewCoords);
            this.Controls.Add(this.panelBotones);
            this.Controls.Add(this.groupBoxSelectionEdit);
            this.Controls.Add(this.btClose);
            this.Controls.Add(this.treeViewSelections);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectionsManager";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Stored Shapes Manager";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SelectionsManager_FormClosing);
            this.groupBoxSelectionEdit.ResumeLayout(false);
            this.groupBoxSelectionEdit.PerformLayout();
            this.gbPreview.ResumeLayout(false);
            this.gbPreview.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.panelBotones.ResumeLayout(false);
            this.panelPreviewCoords.ResumeLayout(false);
            this.panelPreviewCoords.PerformLayout();
            this.contextMenuNodes.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
