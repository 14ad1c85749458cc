/*
 * Shows a database of environmental rasters as a checkable tree: a root node, type nodes nested by
 * parent type ID, and variable nodes under their type, with an optional extra raster dictionary
 * grouped by its own Type strings. The constructors and SetVariablesAmbientales store the database
 * and extra list, then call PopulateTreeView. PopulateTreeView reads the cached variable
 * dictionary and types list, builds type nodes recursively in PopulateNode, and then adds the
 * extra list in AddAdditionalVars. The AfterCheck handler spreads check changes to child nodes and
 * parent nodes, using a re-entry flag. Queries walk down from Nodes[0] and read each node's Tag:
 * an IRaster2D for a variable and an EnvVarDataType for a type.
 */
using ModestRCustomControls;
using ModestRLib;
using ModestRLib.Properties;
using ModestRLib.Rasters;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// Every lookup and selection method depends on Tag: variable nodes hold their IRaster2D, and
    /// type nodes and the root hold an EnvVarDataType. Image indexes follow the order images are
    /// added in the constructor: 0 root, 1 type, 2 variable, 3 3D type.
    /// </summary>
    public class EnvironmentalVarsDBSelectionTree : HidableCheckBoxTreeView
    {
        /// <summary>
        /// True while the AfterCheck handler is changing Checked on other nodes. Each of those
        /// changes raises AfterCheck again, and this flag makes those nested calls return at once
        /// instead of propagating a second time.
        /// </summary>
        bool internalOperation = false;
        /// <summary>
        /// Root node, rebuilt from scratch on every PopulateTreeView.
        /// </summary>
        TreeNode EnviromentalVarsNode;
        bool checkBoxesOnTypes = false;
        bool showOnly3DDatasets = false;
        bool allowOnly3DDatasetSelection = false;
        bool showEmptyEnvVarsDBMessage = false;
        
        /// <summary>
        /// Both flags are reset at the start of PopulateTreeView and set to true as soon as a type
        /// node or variable node is created, in PopulateNode or AddAdditionalVars.
        /// </summary>
        bool _TreeContainsTypes = false;
        bool _TreeContainsVars = false;

        bool checkOnlySingleNode;
        ModestREnvDataDB variablesAmbientalesDB;
        /// <summary>
        /// Variables keyed by name, loaded lazily; null means not loaded yet. It also receives the
        /// entries of AdditionalVarList.
        /// </summary>
        Dictionary<string, IRaster2D> _currentVariablesList =null;
        /// <summary>
        /// Lazily loaded type hierarchy; it stays null when there is no database.
        /// </summary>
        List<EnvVarDataType> _currentTypesList=null;
        Dictionary<string, IRaster2D> AdditionalVarList;
        /// <summary>
        /// Filled through the out parameter of getVariablesList, so it changes only when the
        /// variable list is actually read from the database.
        /// </summary>
        int numVarReadingErrors;
        /// <summary>
        /// One font instance per tree level, shared by every node of that level.
        /// </summary>
        Font RootNodeFont = new Font("Arial", 9f, FontStyle.Bold);
        Font TypeNodeFont = new Font("Arial", 8f, FontStyle.Bold);
        Font VariableNodeFont = new Font("Arial", 8f);
        
        public EnvironmentalVarsDBSelectionTree()
        {
            // The images are added in a fixed order, and that order fixes the indexes 0 to 3 that
            // the populate methods assign to nodes.
            ImageList images = new ImageList();
            this.ImageList = images;
            this.ShowNodeToolTips = true;
            images.TransparentColor = System.Drawing.Color.Black;
            images.Images.Add(Resources.MapMaker);
            images.Images.Add(Resources.folder);
            images.Images.Add(Resources.weather);
            images.Images.Add(Resources.I3d_logo);
            images.ImageSize = new System.Drawing.Size(20, 20);
            this.Font = new System.Drawing.Font("Arial", 9.75f, System.Drawing.FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            // The handlers are attached in the parameterless constructor, which every other
            // constructor chains to, so check propagation and click selection always apply.
            this.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeViewVariables_AfterCheck);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewVariables_MouseDown);
            
        }

        /// <summary>
        /// En el constructor, se requiere que le pases las consultas de base de datos predefinidas y un evento de modestREnvDB ya inicializado
        /// </summary>
        /// <param name="variablesAmbientalesDB"></param>
        public EnvironmentalVarsDBSelectionTree(ModestREnvDataDB variablesAmbientalesDB, bool showEmptyEnvVarsDB, bool checkBoxes, bool checkBoxesOnTypes)
            : this()
        {
            // The tree is still empty here, so the CheckBoxes and CheckBoxesOnTypes setters do not
            // rebuild it. The tree is built once, by the SetVariablesAmbientales call that
            // follows.
            this.CheckBoxes = checkBoxes;
            this.checkBoxesOnTypes = checkBoxesOnTypes;
            SetVariablesAmbientales(variablesAmbientalesDB, showEmptyEnvVarsDB);
        }

        public EnvironmentalVarsDBSelectionTree(ModestREnvDataDB variablesAmbientalesDB, Dictionary<string, IRaster2D> AdditionalVarList, bool showEmptyEnvVarsDB, bool checkBoxes, bool checkBoxesOnTypes)
            : this()
        {
            this.CheckBoxes = checkBoxes;
            this.checkBoxesOnTypes = checkBoxesOnTypes;
            SetVariablesAmbientales(variablesAmbientalesDB, AdditionalVarList, showEmptyEnvVarsDB);
        }

        /// <summary>
        /// Creates a new env databse with the mapproperties and uses it to populate the tree view
        /// </summary>
        /// <param name="mapProperties"></param>
        public EnvironmentalVarsDBSelectionTree(MapProperties mapProperties, bool showEmptyEnvVarsDB,bool checkBoxes, bool checkBoxesOnTypes)
            : this()
        {
            this.CheckBoxes = checkBoxes;
            this.checkBoxesOnTypes = checkBoxesOnTypes;
            // This overload builds its own database from the map properties instead of taking one
            // that is already set up.
            variablesAmbientalesDB = new ModestREnvDataDB(mapProperties);
            SetVariablesAmbientales(variablesAmbientalesDB, showEmptyEnvVarsDB);
        }

        /// <summary>
        /// True only when the last database read reported at least one unreadable variable. It
        /// stays false until the variable list has been loaded.
        /// </summary>
        public bool VarReadingErrorsExist { 
            get { return this.numVarReadingErrors>0; } 
        }
        /// <summary>
        /// Deja el treeview de vars en la posición horizontal más a la izquierda
        /// </summary>
        /// <param name="expandAll"></param>
        public void SetPosAtLeftRoot(bool expandAll)
        {
            if (this.Nodes.Count > 0)
            {
                // Turning Scrollable off and back on comes before the expand. It is the step that
                // returns the horizontal view to the left edge described in the summary.
                this.Scrollable = false;
                this.Scrollable = true;
                // With expandAll false, only the first level under the root is opened.
                // EnsureVisible then scrolls the root into view.
                if (expandAll) this.Nodes[0].ExpandAll();
                else this.Nodes[0].Expand();
                this.Nodes[0].EnsureVisible();
            }
            
        }

        /// <summary>
        /// Each read calls LoadCurrentVariablesList, so the extra list is merged in again on every
        /// access. Keys that are already present are skipped, so repeated reads do not change the
        /// contents.
        /// </summary>
        public Dictionary<string, IRaster2D> CurrentVariablesList {
            get
            {
                LoadCurrentVariablesList();
                return _currentVariablesList;
            }
        }

        /// <summary>
        /// Merges two sources into the cache. Database entries are loaded only while the cache is
        /// null. Extra entries are then added only under names not yet present, so the database
        /// entry wins on a clash. Example: database {A, B} plus extra {B', C} gives {A, B, C}, with
        /// B from the database. With no database, the cache is set to the AdditionalVarList object
        /// itself rather than to a copy.
        /// </summary>
        public void LoadCurrentVariablesList()
        {
            if (variablesAmbientalesDB != null)
            {
                if (this._currentVariablesList == null)
                {
                    _currentVariablesList = variablesAmbientalesDB.getVariablesList(-1, out numVarReadingErrors);
                }
            }
            if (AdditionalVarList != null)
            {
                if (_currentVariablesList == null)
                    _currentVariablesList = AdditionalVarList;
                else
                {
                    foreach (var item in AdditionalVarList.Keys)
                    {
                        if (_currentVariablesList.ContainsKey(item) == false)
                            _currentVariablesList.Add(item, AdditionalVarList[item]);
                    }
                }
            }
        }

        /// <summary>
        /// Loaded once from GetAllDescendentTypes and reused. PopulateNode reads it many times to
        /// find child types, so caching avoids repeated database queries.
        /// </summary>
        public List<EnvVarDataType> CurrentTypesList {
            get
            {
                if (variablesAmbientalesDB != null)
                {
                    if (this._currentTypesList == null)
                    {
                        this._currentTypesList = variablesAmbientalesDB.GetAllDescendentTypes();
                    }
                }
                
                return this._currentTypesList;
            }
        }

        /// <summary>
        /// Replaces any existing database with a new one built from mapProperties and rebuilds the
        /// tree.
        /// </summary>
        public void SetVariablesAmbientales(MapProperties mapProperties, bool showEmptyEnvVarsDB)
        {
            variablesAmbientalesDB = new ModestREnvDataDB(mapProperties);
            SetVariablesAmbientales(variablesAmbientalesDB, showEmptyEnvVarsDB);
        }
        /// <summary>
        /// Se requiere que le pases las consultas de base de datos predefinidas y un evento de modestREnvDB ya inicializado
        /// </summary>
        /// <param name="variablesAmbientalesDB"></param>
        public void SetVariablesAmbientales(ModestREnvDataDB variablesAmbientalesDB, bool showEmptyEnvVarsDB)
        {
            // The variable cache and the types cache are both cleared, so the next read goes back
            // to the new database.
            this.variablesAmbientalesDB = variablesAmbientalesDB;
            _currentVariablesList = null;
            _currentTypesList = null;
            showEmptyEnvVarsDBMessage = showEmptyEnvVarsDB;
            PopulateTreeView();
        }

        public void SetVariablesAmbientales(ModestREnvDataDB variablesAmbientalesDB, Dictionary<string, IRaster2D> AdditionalVarList, bool showEmptyEnvVarsDB)
        {
            this.variablesAmbientalesDB = variablesAmbientalesDB;
            // Both caches are dropped, so the next read merges the new AdditionalVarList into a
            // fresh database list.
            this._currentVariablesList = null;
            this._currentTypesList = null;
            this.AdditionalVarList = AdditionalVarList;
            this.showEmptyEnvVarsDBMessage = showEmptyEnvVarsDB;
            PopulateTreeView();
        }

        public bool TreeContainsTypes { get { return _TreeContainsTypes; } }
        public bool TreeContainsVars { get { return _TreeContainsVars; } }

        /// <summary>
        /// Por lo general, en este control se puede seleccionar multiples variables. Pero también se puede permitir sólo la selección de una variable usando este parametro.
        /// </summary>
        public bool CheckOnlySingleNode { get { return checkOnlySingleNode; } set { checkOnlySingleNode = value; } }
        public bool ShowEmptyEnvVarsDB {
            get { return showEmptyEnvVarsDBMessage; }
            // Setting this to true loads the variable list at once. If the list is empty, the
            // warning is shown and the flag is switched back off, so the message appears only
            // once.
            set
            {
                showEmptyEnvVarsDBMessage = value;
                if (showEmptyEnvVarsDBMessage)
                {
                    if (this.CurrentVariablesList == null || this.CurrentVariablesList.Count == 0)
                    {
                        MessageBoxWF.Show(this.Parent, "Warning: there aren't any environmental data currently integrated in ModestR. Go to Options/Manage Environmental Variables to add new variables.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        showEmptyEnvVarsDBMessage = false;
                    }
                }
            }
        }
        public bool CheckBoxesOnTypes {
            get { return checkBoxesOnTypes; }
            set
            {
                // Rebuilds only when the value changes and the tree already has nodes. The setters
                // of ShowOnly3DDatasets, AllowOnly3DDatasetSelection and CheckBoxes follow the
                // same rule.
                if (checkBoxesOnTypes != value)
                {
                    checkBoxesOnTypes = value;
                    if (Nodes.Count > 0)
                        PopulateTreeView();
                }
            }
        }
        /// <summary>
        /// If this property is activated, the tree shows only the 3d datasets. They are labeled as types, and all another children inside them will be ignored, with the execption of the datasets. Also, with this setting as true, the variables list cannot be accesed.
        /// </summary>
        public bool ShowOnly3DDatasets
        {
            get { return this.showOnly3DDatasets; }
            set
            {
                if (this.showOnly3DDatasets != value)
                {
                    this.showOnly3DDatasets = value;
                    if (this.Nodes.Count > 0)
                        PopulateTreeView();
                }
                
            }
        }

        /// <summary>
        /// If this property is activated, it is only possible select the 3d datasets from the tree. Individual variables, even if they are direct childs of the respective dataset, cannot be selected.
        /// </summary>
        public bool AllowOnly3DDatasetSelection
        {
            get { return this.allowOnly3DDatasetSelection; }
            set
            {
                if (this.allowOnly3DDatasetSelection != value)
                {
                    this.allowOnly3DDatasetSelection = value;
                    if (this.Nodes.Count > 0)
                        PopulateTreeView();
                }
            }
        }

        /// <summary>
        /// Hides the base property so that changing it rebuilds the tree. A caller holding the
        /// control as the base type sets the base property directly, and the tree is not rebuilt.
        /// </summary>
        public new bool CheckBoxes
        {
            get { return base.CheckBoxes; }
            set
            {
                if (base.CheckBoxes != value)
                {
                    base.CheckBoxes = value;
                    if (Nodes.Count > 0)
                        PopulateTreeView();
                }
            }
        }

        /// <summary>
        /// Clearing a cache makes the next read go back to the database. Passing false for both
        /// arguments just rebuilds the tree from the cached data.
        /// </summary>
        public void RepopulateTreeView(bool reloadVars, bool reloadTypes)
        {
            if (reloadVars) _currentVariablesList = null;
            if (reloadTypes) _currentTypesList = null;
            PopulateTreeView();
        }

        /// <summary>
        /// Rebuilds the whole tree: clear, build the root, add database types and variables, add
        /// extra variables, then set the expansion state. The database must be set before this call
        /// if its contents are to appear. Otherwise only the extra list is shown.
        /// </summary>
        public void PopulateTreeView()
        {
            this.Nodes.Clear();
            this._TreeContainsTypes = false;
            this._TreeContainsVars = false;
            EnviromentalVarsNode = null;
            // The trailing spaces are part of the root text. GetNodeOfType(string) trims Text
            // before comparing, so lookups by name still match it.
            EnviromentalVarsNode = new TreeNodeWithoutCheckBox("Environmental Variables         ");
            this.EnviromentalVarsNode.NodeFont = this.RootNodeFont;
            EnviromentalVarsNode.EnsureVisible();
            EnviromentalVarsNode.ImageIndex = 0;
            EnviromentalVarsNode.SelectedImageIndex = 0;
            // The root also carries an EnvVarDataType tag, so type lookups that start at the root
            // test this tag. GetSelectedTypes starts at the root's children and never returns it.
            this.EnviromentalVarsNode.Tag = new EnvVarDataType(-1, -1, "", false);
            // Both warnings clear showEmptyEnvVarsDBMessage, so they appear on the first rebuild
            // only and not on later ones triggered by property changes.
            if (ShowEmptyEnvVarsDB)
            {
                if (this.CurrentVariablesList == null || this.CurrentVariablesList.Count == 0)
                {
                    MessageBoxWF.Show(this.Parent, "Warning: there aren't any environmental data currently integrated in ModestR. Go to Options/Manage Environmental Variables to add new variables.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    showEmptyEnvVarsDBMessage = false;
                }
                if (this.ShowOnly3DDatasets && (variablesAmbientalesDB == null || !variablesAmbientalesDB.Type3DExists()))
                {
                    MessageBoxWF.Show(this.Parent, "Warning: there aren't any 3D environmental dataset currently integrated in ModestR. Go to Options/Manage Environmental Variables to add new variables.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    showEmptyEnvVarsDBMessage = false;
                }
            }

            if (variablesAmbientalesDB != null)
            {
                LoadCurrentVariablesList();
                // Only types with ParentTypeID -1 are passed at this level. Their descendants are
                // added by PopulateNode's recursion.
                PopulateNode(EnviromentalVarsNode,
                CurrentTypesList.Where(t => t.ParentTypeID == -1).ToList()
                );
            }
            // Runs after the database types are in place. It inserts at index 0, so the extra
            // types end up above the database types, and this happens even when there is no
            // database.
            AddAdditionalVars(EnviromentalVarsNode);
            this.Nodes.Add(EnviromentalVarsNode);
            // The whole tree is collapsed first and then only the root is expanded. The tree is
            // fully expanded only when there are ten or fewer variables, or none loaded. Example:
            // 8 variables gives a fully open tree, while 11 shows only the first level.
            CollapseAll();
            this.SelectedNode = EnviromentalVarsNode;
            base.Nodes[0].Expand();
            if (base.Nodes[0].Nodes.Count > 0)
            {
                base.Nodes[0].Nodes[0].EnsureVisible();
                if (this.CurrentVariablesList == null || this.CurrentVariablesList.Count <= 10)
                {
                    this.ExpandAll();
                }
            }
        }

        /// <summary>
        /// Groups the extra rasters by their Type string, not by type ID. A type node's tag takes
        /// TypeID and Name from the first raster seen with that Type. Types are visited in
        /// descending order and each one is inserted at index 0, so the result reads ascending.
        /// Example: "Soil" then "Climate" gives Climate above Soil.
        /// </summary>
        public void AddAdditionalVars(TreeNode baseNode)
        {
            if (this.AdditionalVarList == null)
                return;
            if (this.AdditionalVarList.Count == 0)
                return;
            _TreeContainsTypes = true;
            Dictionary<string, TreeNode> variableTypesOrganizedNode = new Dictionary<string, TreeNode>();
            //adicionar tipos a los tipos
            foreach (IRaster2D raster in this.AdditionalVarList.Values.OrderByDescending(r => r.Type))
            {
                if (!variableTypesOrganizedNode.ContainsKey(raster.Type))
                {
                    TreeNode typeNode = null;
                    if (this.CheckBoxesOnTypes)
                        typeNode = new TreeNode(raster.Type);
                    else
                        typeNode = new TreeNodeWithoutCheckBox(raster.Type);

                    // Inserting at index 0 on each pass is what reverses the descending loop into
                    // ascending order at the top of the root.
                    baseNode.Nodes.Insert(0, typeNode);
                    typeNode.NodeFont = this.TypeNodeFont;
                    typeNode.Text = typeNode.Text;
                    typeNode.EnsureVisible();
                    typeNode.ImageIndex = 1;
                    typeNode.SelectedImageIndex = 1;
                    typeNode.Tag = new EnvVarDataType(raster.TypeID, -1, raster.Name, false);
                    variableTypesOrganizedNode.Add(raster.Type, typeNode);
                }
            }
            //adicionar las variables a los tipos
            foreach (var rasterName in this.AdditionalVarList.Keys.OrderBy(v => v))
            {
                IRaster2D raster = this.AdditionalVarList[rasterName];
                // This lookup always succeeds, because the first loop created a node for every
                // distinct Type in the same dictionary.
                TreeNode typeNode = variableTypesOrganizedNode[raster.Type];
                this._TreeContainsVars = true;
                TreeNode variableNode = typeNode.Nodes.Add(raster.Name);

                
                variableNode.ToolTipText = raster.Description;
                variableNode.NodeFont = this.VariableNodeFont;
                variableNode.Text = variableNode.Text;
                variableNode.Tag = raster;
                variableNode.ImageIndex = 2;
                variableNode.SelectedImageIndex = 2;
                variableNode.EnsureVisible();
            }
        }
        ////Recursive Method usado para cargar los nodos del arbol con los valores de la base de datos.
        /// <param name="baseNode">es el nodo en donde se basarán los nodos a cargar. Puede llamarse recursivamente</param>
        public void PopulateNode(TreeNode baseNode, List<EnvVarDataType> childTypes)
        {
            if (childTypes == null || childTypes.Count == 0)
                return;
            this._TreeContainsTypes = true;
            Parallel.ForEach(childTypes, typevar =>
            {
                // In 3D-only mode, a type is skipped, along with its whole subtree, unless it is a
                // 3D type itself or TypeContains3DChilds is true for it.
                if (ShowOnly3DDatasets)
                {
                    if (!typevar.Is3DType && !variablesAmbientalesDB.TypeContains3DChilds(typevar.TypeID))
                        return;
                }
                //adicionar tipo
                TreeNode typeNode = null;
                // Only a plain TreeNode takes a check. When types have checkboxes and
                // AllowOnly3DDatasetSelection is set, only 3D types are plain TreeNodes, and every
                // other type gets a TreeNodeWithoutCheckBox.
                if (CheckBoxesOnTypes)
                {
                    if (AllowOnly3DDatasetSelection)
                    {
                        if (typevar.Is3DType)
                        {
                            typeNode = new TreeNode(typevar.TypeName);
                        }
                        else
                        {
                            typeNode = new TreeNodeWithoutCheckBox(typevar.TypeName);
                        }
                    }
                    else
                    {
                        typeNode = new TreeNode(typevar.TypeName);
                    }
                }
                else
                {
                    typeNode = new TreeNodeWithoutCheckBox(typevar.TypeName);
                }

                lock (baseNode)
                {
                    if (baseNode.Nodes.Count == 0)
                        baseNode.Nodes.Add(typeNode);
                    else
                    {
                        int i = 0;
                        // Finds the first sibling whose text does not sort before the new one.
                        // Example: with siblings "Clima" and "Suelo", adding "Relieve" moves i
                        // past "Clima", stops at "Suelo", and inserts at 1.
                        while (baseNode.Nodes.Count > i && baseNode.Nodes[i].Text.CompareTo(typeNode.Text) < 0)
                        {
                            i++;
                        }
                        baseNode.Nodes.Insert(i, typeNode);
                    }
                }
                typeNode.Tag = typevar;
                typeNode.NodeFont = this.TypeNodeFont;
                typeNode.Text = typeNode.Text;
                typeNode.EnsureVisible();
                // 3D types use image 3 and ordinary types use the folder image 1.
                typeNode.ImageIndex = (typevar.Is3DType) ? 3 : 1;
                typeNode.SelectedImageIndex = (typevar.Is3DType) ? 3 : 1;
                //adicionar todos los nodos hijos recursivamente.
                PopulateNode(typeNode, 
                    this.CurrentTypesList.Where(t => t.ParentTypeID== typevar.TypeID).ToList()
                    );
                // Non-3D types that survive the filter in 3D-only mode keep their child types but
                // get no variables of their own.
                if (ShowOnly3DDatasets)
                {
                    if (!typevar.Is3DType)
                        return;
                }

                //adicionar los hijos variables
                if(this.CurrentVariablesList!=null)
                {
                    IEnumerable<IRaster2D> list = null;


                        // Variables whose TypeID equals this type's ID, sorted by Name. In 3D-only
                        // mode they are created as TreeNodeWithoutCheckBox, so only the dataset
                        // node itself takes a check.
                        list = CurrentVariablesList.Values.Where(op => op.TypeID == typevar.TypeID).OrderBy(op => op.Name);

                    foreach (IRaster2D item in list)
                    {
                        this._TreeContainsVars = true;
                        TreeNode node;
                        if(!ShowOnly3DDatasets)
                            node = new TreeNode(item.Name);
                        else
                            node = new TreeNodeWithoutCheckBox(item.Name);

                        node.Text = node.Text;
                        typeNode.Nodes.Add(node);
                        node.ToolTipText = item.Description;
                        node.NodeFont = this.VariableNodeFont;
                        node.Tag = item;
                        node.ImageIndex = 2;
                        node.SelectedImageIndex = 2;
                    }
                }
            });
        }



        /// <summary>
        /// retorna una lista con los rasters 2d de las variables que no están seleccionadas
        /// </summary>
        /// <returns></returns>
        public List<IRaster2D> GetNotSelectedVars()
        {
            if (this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
                return GetNotSelectedVars(this.Nodes[0]);
        }

        /// <summary>
        /// Retorna el rasters 2d de que está selececionado actualmente, siempre que este selecionado un nodo actualmente.
        /// </summary>
        /// <returns></returns>
        public IRaster2D CurrentSelectedVar()
        {
            if (this.Nodes == null || this.Nodes.Count == 0 || this.SelectedNode == null)
                return null;
            else if (this.SelectedNode.Tag is IRaster2D)
                return this.SelectedNode.Tag as IRaster2D;
            else
                return null;
        }

        /// <summary>
        /// retorna una lista con los rasters 2d de las variables que están seleccionadas
        /// </summary>
        /// <returns></returns>
        public List<IRaster2D> GetSelectedVars()
        {
            if (this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
                return GetSelectedVars(this.Nodes[0]);
        }
        private List<IRaster2D> GetSelectedVars(TreeNode parentNode)
        {
            List<IRaster2D> list = new List<IRaster2D>();
            // Recursion continues below unchecked nodes too, so a checked variable under an
            // unchecked type is still found.
            foreach (TreeNode node in parentNode.Nodes)
            {
                if (node.Checked && node.Tag is IRaster2D)
                    list.Add(node.Tag as IRaster2D);
                list.AddRange(GetSelectedVars(node));
            }
            return list;
        }
        private List<IRaster2D> GetNotSelectedVars(TreeNode parentNode)
        {
            List<IRaster2D> list = new List<IRaster2D>();
            foreach (TreeNode node in parentNode.Nodes)
            {
                if (!node.Checked && node.Tag is IRaster2D)
                    list.Add(node.Tag as IRaster2D);
                list.AddRange(GetNotSelectedVars(node));
            }
            return list;
        }

        /// <summary>
        /// retorna una lista con los tipos son checkados en el tree.
        /// </summary>
        /// <returns></returns>
        public List<EnvVarDataType> GetSelectedTypes()
        {
            if (this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
                return GetSelectedTypes(this.Nodes[0]);
        }

        /// <summary>
        /// Collects the EnvVarDataType tags of checked type nodes at any depth below the root.
        /// </summary>
        private List<EnvVarDataType> GetSelectedTypes(TreeNode parentNode)
        {
            List<EnvVarDataType> list = new List<EnvVarDataType>();
            foreach (TreeNode node in parentNode.Nodes)
            {
                if (node.Checked && node.Tag is EnvVarDataType)
                    list.Add(node.Tag as EnvVarDataType);
                list.AddRange(GetSelectedTypes(node));
            }
            return list;
        }
        /// <summary>
        /// Retorna los datasets 3D checkados en el tree, instanciados con sus valores desde la base de datos.
        /// </summary>
        /// <returns></returns>
        public Raster3DDataset GetSelected3DDatasets()
        {
            if (this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
            {
                List<EnvVarDataType> types = GetSelectedTypes();
                Raster3DDataset list = new Raster3DDataset();
                foreach (EnvVarDataType type in types)
                {
                    if (type.Is3DType)
                    {
                        list.Add(type.getRaster3D(this.variablesAmbientalesDB));
                    }
                }
                return list;
            }
        }
        /// <summary>
        /// Runs after every check change, whether from the user or from code such as CheckVariable.
        /// The wait cursor and internalOperation are both reset in finally, so an exception cannot
        /// leave the handler permanently disabled.
        /// </summary>
        private void treeViewVariables_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (this.Nodes.Count == 0)
                return;
            if (internalOperation)
                return;
            try
            {
                this.Cursor = Cursors.WaitCursor;
                internalOperation = true;
                //si esta seleccionada, entonces todos los hijos deben estar seleccionados. Y el padre también.
                if (CheckOnlySingleNode)
                {
                    // Single-node mode: a new check clears every node under the root, including
                    // the one just checked, and then checks that node again. Unchecking needs no
                    // further action.
                    if (e.Node.Checked)
                    {
                        if (CheckOnlySingleNode)
                            CheckChildNodes(this.Nodes[0], false);
                        e.Node.Checked = true;
                    }
                }
                else
                {
                    // Multi-select mode: the whole subtree follows the node's new state.
                    // Unchecking also clears every ancestor up to the root. Checking leaves
                    // ancestors as they are.
                    CheckChildNodes(e.Node, e.Node.Checked);
                    //si se deseleciona, entonces hay que deseleccionar todos los de arriba
                    if (!e.Node.Checked)
                    {
                        for (TreeNode node = e.Node.Parent; node != null; node = node.Parent)
                        {
                            node.Checked = false;
                        }
                    }
                }
            }
            finally
            {
                internalOperation = false;
                this.Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Selects the node under the pointer on any mouse button, so a right click also updates
        /// SelectedNode before any menu or CurrentSelectedVar reads it.
        /// </summary>
        private void treeViewVariables_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (this.Nodes.Count == 0 )
                return;
            if (this.GetNodeAt(e.X, e.Y) != null)
                this.SelectedNode = this.GetNodeAt(e.X, e.Y);
        }

        /// <summary>
        /// Recursive Method used to check or uncheck all child nodes of the given node
        /// </summary>
        /// <param name="checkednode"></param>
        /// <param name="check"></param>
        private void CheckChildNodes(TreeNode checkednode, bool check)
        {
            foreach (TreeNode node in checkednode.Nodes)
            {
                node.Checked = check;
                CheckChildNodes(node, check);
            }
        }


        /// <summary>
        /// Setting Checked here raises AfterCheck with internalOperation false, so the usual
        /// propagation runs. In single-node mode, each call unchecks the node checked before it.
        /// </summary>
        public void CheckVariable(IRaster2D v)
        {
            if (v == null)
                return;
            TreeNode node = this.GetNodeOfVar(v);
            if (node != null)
                node.Checked = true;
        }
        /// <summary>
        /// Looks up the raster by dictionary key and then finds its node by the raster's Name.
        /// Reading CurrentVariablesList may load the list from the database.
        /// </summary>
        public void CheckVariable(string varName)
        {
            if (String.IsNullOrWhiteSpace(varName))
                return;
            if (this.CurrentVariablesList == null)
                return;
            if(this.CurrentVariablesList.ContainsKey(varName))
            {
                var raster=this.CurrentVariablesList[varName];
                TreeNode node = this.GetNodeOfVar(raster);
                if (node != null)
                    node.Checked = true;
            }
        }
        /// <summary>
        /// In single-node mode, only the last raster in varlist that is found in the tree stays
        /// checked.
        /// </summary>
        public void CheckVariables(IEnumerable<IRaster2D> varlist)
        {
            if (varlist == null)
                return;
            foreach (IRaster2D item in varlist)
            {
                CheckVariable(item);
            }
        }


        /// <summary>
        /// Has no guards: v must not be null and the tree must have a root. CheckVariable checks
        /// for a null v before calling it.
        /// </summary>
        public TreeNode GetNodeOfVar(IRaster2D v)
        {
            return GetNodeOf2DVar(v.Name, this.Nodes[0]);
        }

        public TreeNode GetNodeOf2DVar(string vname)
        {
            if (vname == null || this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
                return GetNodeOf2DVar(vname, this.Nodes[0]);
        }

        /// <summary>
        /// Depth-first, first match wins. If two variables share a Name, the one earlier in tree
        /// order is returned.
        /// </summary>
        public TreeNode GetNodeOf2DVar(string vname, TreeNode root)
        {
            if (vname == null)
                return null;
            if (root == null)
                return null;
            else
            {
                if(root.Tag is IRaster2D)
                {
                    if ((root.Tag as IRaster2D).Name == vname)
                        return root;
                }
                if(root.Nodes.Count>0)
                {
                    foreach (TreeNode child in root.Nodes)
                    {
                        TreeNode node = GetNodeOf2DVar(vname, child);
                        if (node != null)
                            return node;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Looks for a 3D type node whose TypeName equals the raster's Name. Like the 2D overload,
        /// it needs a non-empty tree.
        /// </summary>
        public TreeNode GetNodeOfVar(Raster3D v)
        {
            return GetNodeOf3DVar(v.Name, this.Nodes[0]);
        }

        public TreeNode GetNodeOf3DVar(string vname)
        {
            if (vname == null || this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
                return GetNodeOf3DVar(vname, this.Nodes[0]);
        }

        /// <summary>
        /// Only type nodes with Is3DType set can match. Variable nodes and non-3D types are
        /// searched through but never returned.
        /// </summary>
        public TreeNode GetNodeOf3DVar(string vname, TreeNode root)
        {
            if (vname == null)
                return null;
            if (root == null)
                return null;
            else
            {
                if (root.Tag is EnvVarDataType)
                {
                    EnvVarDataType typeVar = (EnvVarDataType)root.Tag;
                    if (typeVar.Is3DType && typeVar.TypeName == vname)
                        return root;
                }
                if (root.Nodes.Count > 0)
                {
                    foreach (TreeNode child in root.Nodes)
                    {
                        TreeNode node = GetNodeOf3DVar(vname, child);
                        if (node != null)
                            return node;
                    }
                }
                return null;
            }
        }

        public TreeNode GetNodeOfType(string tname)
        {
            if (tname == null || this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
                return GetNodeOfType(tname, this.Nodes[0]);
        }

        /// <summary>
        /// Matches any non-variable node by trimmed text, so the root matches "Environmental
        /// Variables". When type names repeat, the first in depth-first order is returned.
        /// </summary>
        public TreeNode GetNodeOfType(string tname, TreeNode root)
        {
            if (tname == null)
                return null;
            if (root == null)
                return null;
            else
            {
                if (!(root.Tag is IRaster2D))
                {
                    if (root.Text.Trim() == tname)
                        return root;
                }
                if (root.Nodes.Count > 0)
                {
                    foreach (TreeNode child in root.Nodes)
                    {
                        TreeNode node = GetNodeOfType(tname, child);
                        if (node != null)
                            return node;
                    }
                }
                return null;
            }
        }

        public TreeNode GetNodeOfType(int typeID)
        {
            if (this.Nodes == null || this.Nodes.Count == 0)
                return null;
            else
                return GetNodeOfType(typeID, this.Nodes[0]);
        }

        /// <summary>
        /// Compares TypeID on EnvVarDataType tags, the root's tag included. Type nodes from the
        /// extra list carry their raster's TypeID, so they can match here as well.
        /// </summary>
        public TreeNode GetNodeOfType(int typeID, TreeNode root)
        {
            if (root == null)
                return null;
            else
            {
                if (!(root.Tag is IRaster2D))
                {
                    if (root.Tag is EnvVarDataType && ((EnvVarDataType)root.Tag).TypeID == typeID)
                        return root;
                }
                if (root.Nodes.Count > 0)
                {
                    foreach (TreeNode child in root.Nodes)
                    {
                        TreeNode node = GetNodeOfType(typeID, child);
                        if (node != null)
                            return node;
                    }
                }
                return null;
            }
        }
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Walks up from hijo through Parent until it reaches padre or runs out of parents.
        /// Example: a variable node under type T under the root returns true for T and for the
        /// root, and false for a sibling type.
        /// </summary>
        public bool EsIgualoPadreDe(TreeNode padre, TreeNode hijo)
        {
            if (padre == null || hijo == null)
                return false;
            if (padre != hijo)
                return EsIgualoPadreDe(padre, hijo.Parent);
            else
                return true;
        }
    }
}
