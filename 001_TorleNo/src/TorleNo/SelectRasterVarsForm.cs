/*
 * Shows a modal dialog where the user checks raster variables or 3D datasets in a selection tree
 * and sets how the raster is drawn. The tree is created in the constructors rather than by the
 * designer, and is docked into gbTreeView. Callers set properties or pre-checked variables, show
 * the dialog, and read the getters after it closes with OK. Most members pass straight through to
 * the tree or to a single control, so the form keeps little state of its own.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;

namespace TorleNo
{
    public class SelectRasterVarsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// 1024 * 1024 * 700 = 734,003,200 bytes, which is 700 MiB.
        /// </summary>
        public const int FileSizeLimitWarningIn32b = 1024 * 1024 * 700;
        /// <summary>
        /// Set by the second constructor; the parameterless constructor leaves it null.
        /// </summary>
        private MapProperties mapProperties;
        private EnvironmentalVarsDBSelectionTree treeViewVariables;
        private Button btCancel;
        private Button btOK;
        private ImageList imagelistTree;
        private GroupBox gbTreeView;
        private GroupBox groupBox1;
        private CheckBox cbUseLogScale;
        private NumericUpDown nudTransparencySelection;
        private Label label26;
        private GroupBox groupBox2;
        private RadioButton rbLandHabitat;
        private RadioButton rbSeaHabitat;
        private RadioButton rbAllHabitats;
        private ToolTip toolTip1;
        private CheckBox cbShowScale;
        private GroupBox gbScaleFormat;
        private Label label4;
        private NumericUpDown nudDecimals;
        private Label label5;
        private Label label1;
        private NumericUpDown nudScaleLabels;
        private NumericUpDown nudFontSize;
        private ModestRCustomControls.ComboColorScaleSelector comboColorScaleSelector1;
        private GroupBox gbScaleColor;
        private IContainer components = null;

        /// <summary>
        /// Builds an empty default tree and turns its checkboxes on explicitly. OK stays disabled
        /// while the tree has no nodes, so until SetMapProperties fills the tree the user can only
        /// cancel.
        /// </summary>
        public SelectRasterVarsForm(bool showScaleOptions = false)
        {
            InitializeComponent();
            btOK.Enabled = false;
            mapProperties = null;
            gbScaleFormat.Visible = showScaleOptions;
            treeViewVariables = new EnvironmentalVarsDBSelectionTree();
            treeViewVariables.Parent = gbTreeView;
            treeViewVariables.Dock = DockStyle.Fill;
            treeViewVariables.CheckBoxes = true;
            treeViewVariables.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeViewVariables_AfterCheck);
            // Recomputed once the tree exists, which overrides the earlier unconditional disable.
            btOK.Enabled = treeViewVariables.Nodes.Count > 0;
            treeViewVariables.SetPosAtLeftRoot(false);
        }

        /// <summary>
        /// Builds the tree from the given map properties. Unlike the parameterless constructor, it
        /// does not set CheckBoxes itself. The single-node mode is applied after the AfterCheck
        /// handler is attached.
        /// </summary>
        public SelectRasterVarsForm(MapProperties mapProperties, bool CheckOnlySingleNode, bool showScaleOptions = false)
        {
            InitializeComponent();
            btOK.Enabled = false;
            this.mapProperties = mapProperties;
            gbScaleFormat.Visible = showScaleOptions;
            treeViewVariables = new EnvironmentalVarsDBSelectionTree(mapProperties, true, true, false);
            treeViewVariables.Parent = gbTreeView;
            treeViewVariables.Dock = DockStyle.Fill;
            treeViewVariables.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeViewVariables_AfterCheck);
            treeViewVariables.CheckOnlySingleNode = CheckOnlySingleNode;
            btOK.Enabled = treeViewVariables.Nodes.Count > 0;
            treeViewVariables.SetPosAtLeftRoot(false);
        }

        /// <summary>
        /// Reloads the tree from a new ModestREnvDataDB built on these properties, then enables OK
        /// only if the reload produced nodes.
        /// </summary>
        public void SetMapProperties(MapProperties mapProperties)
        {
            treeViewVariables.SetVariablesAmbientales(
                new ModestREnvDataDB(mapProperties), true);
            btOK.Enabled = treeViewVariables.Nodes.Count > 0;
        }

        /// <summary>
        /// This property and the three after it read and write the tree directly, so setting them
        /// before or after construction has the same effect as setting them on the tree.
        /// </summary>
        public bool CheckBoxesOnTypes
        {
            get
            {
                return treeViewVariables.CheckBoxesOnTypes;
            }
            set
            {
                treeViewVariables.CheckBoxesOnTypes = value;
            }
        }

        public bool AllowOnly3DDatasetSelection
        {
            get
            {
                return treeViewVariables.AllowOnly3DDatasetSelection;
            }
            set
            {
                treeViewVariables.AllowOnly3DDatasetSelection = value;
            }
        }

        public bool CheckOnlySingleNode
        {
            get
            {
                return treeViewVariables.CheckOnlySingleNode;
            }
            set
            {
                treeViewVariables.CheckOnlySingleNode = value;
            }
        }

        public bool ShowOnly3DDatasets
        {
            get
            {
                return treeViewVariables.ShowOnly3DDatasets;
            }
            set
            {
                treeViewVariables.ShowOnly3DDatasets = value;
            }
        }

        public String Title
        {
            get
            {
                return Text;
            }
            set
            {
                Text = value;
            }
        }

        /// <summary>
        /// Returns a new set on each call. The three radio buttons share groupBox2, so only one is
        /// checked at a time: All gives {Land, Sea}, "Only land" gives {Land}, and "Only sea" gives
        /// {Sea}.
        /// </summary>
        public HashSet<PolygonType> AssociatedHabitat
        {
            get
            {
                HashSet<PolygonType> habOptions = new HashSet<PolygonType>();
                if (rbAllHabitats.Checked || rbLandHabitat.Checked)
                    habOptions.Add(PolygonType.Land);
                if (rbAllHabitats.Checked || rbSeaHabitat.Checked)
                    habOptions.Add(PolygonType.Sea);
                return habOptions;
            }
        }

        /// <summary>
        /// A 32-bit process must hold all the checked variables in memory at once: when a check
        /// takes their matrices past FileSizeLimitWarningIn32b the user is warned.
        /// </summary>
        private void treeViewVariables_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (Environment.Is64BitProcess || e.Node == null || !e.Node.Checked) return;
            double bytes = 0;
            foreach (ModestRLib.Rasters.IRaster2D v in GetSelectedVars())
                bytes += (v.RightCornerLong - v.LeftCornerLong) * (v.TopCornerLat - v.BottomCornerLat) * 3600.0 / (v.CellSizeMinutes * v.CellSizeMinutes) * sizeof(double);
            if (bytes > FileSizeLimitWarningIn32b)
                MessageBoxWF.Show(this, "The selected variables need more memory than a 32-bit process can safely use. Select fewer variables or use a 64-bit system.",
                    "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public List<ModestRLib.Rasters.IRaster2D> GetSelectedVars()
        {
            return treeViewVariables.GetSelectedVars();
        }

        public ModestRLib.Rasters.Raster3DDataset GetSelected3DVars()
        {
            return treeViewVariables.GetSelected3DDatasets();
        }

        /// <summary>
        /// A null list is ignored and any checks already in the tree are kept. The same holds for
        /// the two single-variable overloads below.
        /// </summary>
        public void SetSelectedVars(IEnumerable<ModestRLib.Rasters.IRaster2D> vlist)
        {
            if (vlist != null)
                treeViewVariables.CheckVariables(vlist);
        }

        public void SetSelectedVar(ModestRLib.Rasters.IRaster2D v)
        {
            if (v != null)
                treeViewVariables.CheckVariable(v);
        }

        /// <summary>
        /// Identifies the variable by a string rather than by an IRaster2D instance.
        /// </summary>
        public void SetSelectedVar(string v)
        {
            if (v != null)
                treeViewVariables.CheckVariable(v);
        }
        
        public bool UseLogScale
        {
            get { return cbUseLogScale.Checked; }
            set { cbUseLogScale.Checked = value; }
        }

        public bool ShowScale
        {
            get { return cbShowScale.Checked; }
            set { cbShowScale.Checked = value; }
        }

        /// <summary>
        /// Converts a transparency percentage into an alpha value from 0 to 255. The percentage
        /// runs 0 to 100, the NumericUpDown defaults. The difference is cast to int before the
        /// integer multiply and divide. For example, 30% gives 70 * 255 / 100 = 17850 / 100 = 178,
        /// 0% gives 255 (fully opaque), and 100% gives 0.
        /// </summary>
        public int TransparencyAlpha
        {
            get {
                return (int)(new decimal(100) - nudTransparencySelection.Value) * 255 / 100;
            }
        }
        
        public int TransparencyPercent
        {
            get { return (int)nudTransparencySelection.Value; }
            // NumericUpDown throws ArgumentOutOfRangeException for values outside its range. The
            // ranges are 0–100 here, 1–60 for font size, 0–10 for decimals and 2–50 for labels.
            set { nudTransparencySelection.Value = value; }
        }

        public int ScaleFontSize
        {
            get { return (int)nudFontSize.Value; }
            set { nudFontSize.Value = value; }
        }

        /// <summary>
        /// Read-only. Maps the combo's current entry to a ColorScale.Style through ColorUtils.
        /// </summary>
        public ModestRLib.ColorUtils.ColorScale.Style ColorScaleStyle
        {
            get { return ModestRLib.ColorUtils.ColorScale.ComboSelectionToStyle(comboColorScaleSelector1.SelectedColorScale); }
        }
        
        public int ScaleDecimals
        {
            get { return (int)nudDecimals.Value; }
            set { nudDecimals.Value = value; }
        }

        public int ScaleNumLabels
        {
            get { return (int)nudScaleLabels.Value; }
            set { nudScaleLabels.Value = value; }
        }

        /// <summary>
        /// btOK has no DialogResult set in the designer, so OK is reported only through this
        /// assignment.
        /// </summary>
        private void btOK_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void btCancel_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Enables or disables the colour and format groups together. The constructor controls
        /// whether gbScaleFormat is visible at all, so when it is hidden this only changes its
        /// Enabled state.
        /// </summary>
        private void cbShowScale_CheckedChanged(object sender, EventArgs e)
        {
            gbScaleFormat.Enabled = cbShowScale.Checked;
            gbScaleColor.Enabled = cbShowScale.Checked;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds the image list and the tooltip. The controls, including the tree
            // added in code, are children of the form and are released by base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Method required for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectRasterVarsForm));
            this.btCancel = new System.Windows.Forms.Button();
            this.btOK = new System.Windows.Forms.Button();
            this.imagelistTree = new System.Windows.Forms.ImageList(this.components);
            this.gbTreeView = new System.Windows.Forms.GroupBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbShowScale = new System.Windows.Forms.CheckBox();
            this.gbScaleFormat = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.nudDecimals = new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.nudScaleLabels = new System.Windows.Forms.NumericUpDown();
            this.nudFontSize = new System.Windows.Forms.NumericUpDown();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.rbLandHabitat = new System.Windows.Forms.RadioButton();
            this.rbSeaHabitat = new System.Windows.Forms.RadioButton();
            this.rbAllHabitats = new System.Windows.Forms.RadioButton();
            this.nudTransparencySelection = new System.Windows.Forms.NumericUpDown();
            this.label26 = new System.Windows.Forms.Label();
            this.cbUseLogScale = new System.Windows.Forms.CheckBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.comboColorScaleSelector1 = new ModestRCustomControls.ComboColorScaleSelector();
            this.gbScaleColor = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            this.gbScaleFormat.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDecimals)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudScaleLabels)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudFontSize)).BeginInit();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudTransparencySelection)).BeginInit();
            this.gbScaleColor.SuspendLayout();
            this.SuspendLayout();
            // 
            // btCancel
            // 
            this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Image = ((System.Drawing.Image)(resources.GetObject("btCancel.Image")));
            this.btCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btCancel.Location = new System.Drawing.Point(350, 388);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(79, 33);
            this.btCancel.TabIndex = 14;
            this.btCancel.Text = "Cancel";
            this.btCancel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btCancel.UseVisualStyleBackColor = true;
            this.btCancel.Click += new System.EventHandler(this.btCancel_Click);
            // 
            // btOK
            // 
            this.btOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btOK.Image = ((System.Drawing.Image)(resources.GetObject("btOK.Image")));
            this.btOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btOK.Location = new System.Drawing.Point(444, 389);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(71, 32);
            this.btOK.TabIndex = 13;
            this.btOK.Text = "Accept";
            this.btOK.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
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
            this.imagelistTree.Images.SetKeyName(15, "COMMS01F.ICO");
            this.imagelistTree.Images.SetKeyName(16, "ruler2.ico");
            this.imagelistTree.Images.SetKeyName(17, "weather3.ico");
            this.imagelistTree.Images.SetKeyName(18, "ruler1.ico");
            // 
            // gbTreeView
            // 
            this.gbTreeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbTreeView.Location = new System.Drawing.Point(12, 4);
            this.gbTreeView.Name = "gbTreeView";
            this.gbTreeView.Size = new System.Drawing.Size(296, 422);
            this.gbTreeView.TabIndex = 15;
            this.gbTreeView.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.gbScaleColor);
            this.groupBox1.Controls.Add(this.cbShowScale);
            this.groupBox1.Controls.Add(this.gbScaleFormat);
            this.groupBox1.Controls.Add(this.groupBox2);
            this.groupBox1.Controls.Add(this.nudTransparencySelection);
            this.groupBox1.Controls.Add(this.label26);
            this.groupBox1.Controls.Add(this.cbUseLogScale);
            this.groupBox1.Location = new System.Drawing.Point(314, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(204, 365);
            this.groupBox1.TabIndex = 16;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Options";
            // 
            // cbShowScale
            // 
            this.cbShowScale.AutoSize = true;
            this.cbShowScale.Checked = true;
            this.cbShowScale.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbShowScale.Location = new System.Drawing.Point(23, 199);
            this.cbShowScale.Name = "cbShowScale";
            this.cbShowScale.Size = new System.Drawing.Size(81, 17);
            this.cbShowScale.TabIndex = 17;
            this.cbShowScale.Text = "Show scale";
            this.cbShowScale.UseVisualStyleBackColor = true;
            this.cbShowScale.CheckedChanged += new System.EventHandler(this.cbShowScale_CheckedChanged);
            // 
            // gbScaleFormat
            // 
            this.gbScaleFormat.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbScaleFormat.Controls.Add(this.label4);
            this.gbScaleFormat.Controls.Add(this.nudDecimals);
            this.gbScaleFormat.Controls.Add(this.label5);
            this.gbScaleFormat.Controls.Add(this.label1);
            this.gbScaleFormat.Controls.Add(this.nudScaleLabels);
            this.gbScaleFormat.Controls.Add(this.nudFontSize);
            this.gbScaleFormat.Location = new System.Drawing.Point(16, 267);
            this.gbScaleFormat.Name = "gbScaleFormat";
            this.gbScaleFormat.Size = new System.Drawing.Size(173, 92);
            this.gbScaleFormat.TabIndex = 63;
            this.gbScaleFormat.TabStop = false;
            this.gbScaleFormat.Text = "Scale options:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(9, 46);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(53, 13);
            this.label4.TabIndex = 27;
            this.label4.Text = "Decimals:";
            // 
            // nudDecimals
            // 
            this.nudDecimals.Location = new System.Drawing.Point(68, 44);
            this.nudDecimals.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nudDecimals.Name = "nudDecimals";
            this.nudDecimals.Size = new System.Drawing.Size(47, 20);
            this.nudDecimals.TabIndex = 26;
            this.nudDecimals.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(10, 20);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(52, 13);
            this.label5.TabIndex = 25;
            this.label5.Text = "Font size:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 72);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Num. labels:";
            // 
            // nudScaleLabels
            // 
            this.nudScaleLabels.Location = new System.Drawing.Point(76, 70);
            this.nudScaleLabels.Maximum = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.nudScaleLabels.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.nudScaleLabels.Name = "nudScaleLabels";
            this.nudScaleLabels.Size = new System.Drawing.Size(39, 20);
            this.nudScaleLabels.TabIndex = 1;
            this.toolTip1.SetToolTip(this.nudScaleLabels, "Number of labels to show in the scale");
            this.nudScaleLabels.Value = new decimal(new int[] {
            6,
            0,
            0,
            0});
            // 
            // nudFontSize
            // 
            this.nudFontSize.Location = new System.Drawing.Point(68, 18);
            this.nudFontSize.Maximum = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.nudFontSize.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudFontSize.Name = "nudFontSize";
            this.nudFontSize.Size = new System.Drawing.Size(47, 20);
            this.nudFontSize.TabIndex = 24;
            this.nudFontSize.Value = new decimal(new int[] {
            15,
            0,
            0,
            0});
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.rbLandHabitat);
            this.groupBox2.Controls.Add(this.rbSeaHabitat);
            this.groupBox2.Controls.Add(this.rbAllHabitats);
            this.groupBox2.Location = new System.Drawing.Point(16, 97);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(173, 92);
            this.groupBox2.TabIndex = 46;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Apply on habitat";
            // 
            // rbLandHabitat
            // 
            this.rbLandHabitat.AutoSize = true;
            this.rbLandHabitat.Location = new System.Drawing.Point(19, 69);
            this.rbLandHabitat.Name = "rbLandHabitat";
            this.rbLandHabitat.Size = new System.Drawing.Size(69, 17);
            this.rbLandHabitat.TabIndex = 2;
            this.rbLandHabitat.Text = "Only land";
            this.toolTip1.SetToolTip(this.rbLandHabitat, "Apply a filter to the raster to show it \r\nonly on some habitats or on all.");
            this.rbLandHabitat.UseVisualStyleBackColor = true;
            // 
            // rbSeaHabitat
            // 
            this.rbSeaHabitat.AutoSize = true;
            this.rbSeaHabitat.Location = new System.Drawing.Point(19, 43);
            this.rbSeaHabitat.Name = "rbSeaHabitat";
            this.rbSeaHabitat.Size = new System.Drawing.Size(66, 17);
            this.rbSeaHabitat.TabIndex = 1;
            this.rbSeaHabitat.Text = "Only sea";
            this.toolTip1.SetToolTip(this.rbSeaHabitat, "Apply a filter to the raster to show it \r\nonly on some habitats or on all.");
            this.rbSeaHabitat.UseVisualStyleBackColor = true;
            // 
            // rbAllHabitats
            // 
            this.rbAllHabitats.AutoSize = true;
            this.rbAllHabitats.Checked = true;
            this.rbAllHabitats.Location = new System.Drawing.Point(19, 20);
            this.rbAllHabitats.Name = "rbAllHabitats";
            this.rbAllHabitats.Size = new System.Drawing.Size(36, 17);
            this.rbAllHabitats.TabIndex = 0;
            this.rbAllHabitats.TabStop = true;
            this.rbAllHabitats.Text = "All";
            this.toolTip1.SetToolTip(this.rbAllHabitats, "Apply a filter to the raster to show it \r\nonly on some habitats or on all.");
            this.rbAllHabitats.UseVisualStyleBackColor = true;
            // 
            // nudTransparencySelection
            // 
            this.nudTransparencySelection.Location = new System.Drawing.Point(20, 53);
            this.nudTransparencySelection.Name = "nudTransparencySelection";
            this.nudTransparencySelection.Size = new System.Drawing.Size(43, 20);
            this.nudTransparencySelection.TabIndex = 45;
            this.toolTip1.SetToolTip(this.nudTransparencySelection, "Apply a transparency % to the raster. This\r\ncan help to attenuate raster layer thus allowing\r\na better visualization of the other elements of\r\nthe map.");
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(69, 55);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(80, 13);
            this.label26.TabIndex = 44;
            this.label26.Text = "%Transparency";
            // 
            // cbUseLogScale
            // 
            this.cbUseLogScale.AutoSize = true;
            this.cbUseLogScale.Location = new System.Drawing.Point(20, 23);
            this.cbUseLogScale.Name = "cbUseLogScale";
            this.cbUseLogScale.Size = new System.Drawing.Size(174, 17);
            this.cbUseLogScale.TabIndex = 0;
            this.cbUseLogScale.Text = "Apply logarithm function to data\r\n";
            this.toolTip1.SetToolTip(this.cbUseLogScale, resources.GetString("cbUseLogScale.ToolTip"));
            this.cbUseLogScale.UseVisualStyleBackColor = true;
            // 
            // comboColorScaleSelector1
            // 
            this.comboColorScaleSelector1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboColorScaleSelector1.FormattingEnabled = true;
            this.comboColorScaleSelector1.Location = new System.Drawing.Point(7, 16);
            this.comboColorScaleSelector1.Name = "comboColorScaleSelector1";
            this.comboColorScaleSelector1.Size = new System.Drawing.Size(149, 21);
            this.comboColorScaleSelector1.TabIndex = 28;
            // 
            // gbScaleColor
            // 
            this.gbScaleColor.Controls.Add(this.comboColorScaleSelector1);
            this.gbScaleColor.Location = new System.Drawing.Point(16, 218);
            this.gbScaleColor.Name = "gbScaleColor";
            this.gbScaleColor.Size = new System.Drawing.Size(173, 43);
            this.gbScaleColor.TabIndex = 30;
            this.gbScaleColor.TabStop = false;
            this.gbScaleColor.Text = "Color scale style:";
            // 
            // SelectRasterVarsForm
            // 
            this.AcceptButton = this.btOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btCancel;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(523, 428);
            this.ControlBox = false;
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.gbTreeView);
            this.Controls.Add(this.btCancel);
            this.Controls.Add(this.btOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectRasterVarsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select environmental variables";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.gbScaleFormat.ResumeLayout(false);
            this.gbScaleFormat.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudDecimals)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudScaleLabels)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudFontSize)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudTransparencySelection)).EndInit();
            this.gbScaleColor.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

    }
}
