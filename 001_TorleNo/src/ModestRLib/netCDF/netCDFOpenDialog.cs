/*
 * Implements a modal dialog that opens a gridded data file and collects import settings: which
 * variables to import, the order in which dimensions group the data, an optional Z value, manual
 * geographic bounds, and whether these settings apply to later files. Loading is deferred to the
 * first timer tick, which runs once the form exists and prompts for a file if none was given.
 * LoadFileData resets the controls through the AllowedFile setter and then refills them from the
 * opened netCDFFile. Callers read the results afterwards through properties such as ImportOptions,
 * which take a fresh snapshot of the controls on each read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Research.Science.Data;
using TorleNo;
using System.Linq;
using System.IO;

namespace ModestRLib.netCDF
{
    /// <summary>
    /// Holds the loaded file and keeps the controls in step with it, so each public property is
    /// computed from the current control state when it is read.
    /// </summary>
    public class netCDFOpenDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Obtiene la ruta del fichero abierto.
        /// </summary>
        public String SelectedFile {
            get
            {
                return currentFile;
            }
        }

        /// <summary>
        /// Write-only switch for the "Multiple files" group, which starts hidden.
        /// </summary>
        public bool ShowMultipleFileSettings
        {
            set { gbMultipleFiles.Visible = value; }
        }

        public bool UseSettingsForNextFiles
        {
            get { return cbUseForNextFiles.Checked; }
            set { cbUseForNextFiles.Checked = value; }
        }

        /// <summary>
        /// Builds a new options object from the controls on each read. AllVarsSelected compares the
        /// checked count with the total count, so it is also true when no variables are listed,
        /// because both counts are 0.
        /// </summary>
        public netCDFImportOptions ImportOptions {
            get
            {
                netCDFImportOptions options = new netCDFImportOptions();

                options.SelectedVars = SelectedVars;
                options.GroupBy = GroupBy;
                options.ZDimension = ZDimension;
                options.CreateTypeByVar = CreateTypeByVar;
                options.ManualBounds = ManualBounds;
                options.UseSettingsForNextFiles = UseSettingsForNextFiles;
                options.AllVarsSelected = listViewVars.CheckedItems.Count == listViewVars.Items.Count;

                return options;
            }
        }


        /// <summary>
        /// Obtiene si debe generarse un directorio para cada variable
        /// </summary>
        public bool CreateTypeByVar {
            get { return cbTypeByVar.Checked; }
        }


        /// <summary>
        /// Stays null until a file opens without throwing, and is reset to null by any failure in
        /// LoadFileData; timer1_Tick checks it to decide whether to close the dialog.
        /// </summary>
        netCDFFile currentnetCDFFile = null;

        /// <summary>
        /// Obtiene el fichero netCFD actualmente cargado.
        /// </summary>
        public netCDFFile CurrentnetCDFFile
        {
            get { return currentnetCDFFile; }
        }


        /// <summary>
        /// Obtiene los nombres de las variables seleccionadas en el dialogo.
        /// </summary>
        public List<String> SelectedVars {
            get
            {
                List<String> list = new List<string>();

                //Obtiene los ítems seleccionados y crea la lista de strings.
                foreach (ListViewItem item in this.listViewVars.CheckedItems)
                {
                    // The item text is the variable name exactly as LoadFileData added it, so this
                    // list maps straight back to dataset variable names.
                    list.Add(item.Text);
                }


                return list;
            }
        }

        /// <summary>
        /// Obtiene el orden de agrupación seleccionado en el dialogo.
        /// </summary>
        public List<netCDFDimId> GroupBy {
            get
            {
                List<netCDFDimId> list = new List<netCDFDimId>();

                //Obtiene los ítems de agrupación y crea la lista de dimensiones.
                foreach (ListViewItem item in this.listViewGroupby.Items)
                {
                    // The display order of the group-by list is the grouping order. Each Tag is
                    // the netCDFDimId attached when the dimension was listed, so the cast does not
                    // produce null for those items.
                    list.Add(item.Tag as netCDFDimId);
                }


                return list;
            }
        }

        public CoordsRectangle ManualBounds
        {
            get
            {
                // The coordinates control is enabled only when the file's bounds were found but
                // were not Complete, so null means the file's own bounds are to be used.
                if (!coordsIntroHorizontalControl1.Enabled)
                    return null;
                else
                    return new CoordsRectangle(coordsIntroHorizontalControl1.LeftCoord,
                                    coordsIntroHorizontalControl1.RightCoord,
                                    coordsIntroHorizontalControl1.TopCoord,
                                    coordsIntroHorizontalControl1.BottomCoord);
            }
        }

        /// <summary>
        /// These plain strings sit in the Z combo beside netCDFDimId entries as the "none" choice
        /// and as section headers; ZDimension treats any string item as no selection.
        /// </summary>
        private const string NONE_Z = "---None----------------";
        private const string DIM_Z = "---Dimensions----------";
        private const string METADATA_VALTITLE = "---Metadata values-----";

        /// <summary>
        /// Obtiene la dimensión cuyos elementos se utilizarán como valor Z.
        /// </summary>
        public netCDFDimId ZDimension
        {
            get {
                // Headers, blank spacer lines and the "None" entry are strings, not netCDFDimId,
                // so selecting any of them yields null.
                if(comboBoxZValue.SelectedItem is netCDFDimId)
                {
                    return(comboBoxZValue.SelectedItem as netCDFDimId);
                }

                return null;
            }
        }



        private bool _AllowedFile = false;

        /// <summary>
        /// Obtiene o asigna si el fichero cargado es validado.
        /// </summary>
        public bool AllowedFile
        {
            get { return _AllowedFile; }
            // Turns the controls that depend on a valid file on or off as a group.
            set
            {
                _AllowedFile = value;
                buttonOK.Enabled = value;
                btAddDim.Enabled = value;
                btDeleteDim.Enabled = value;
                groupBoxGroupBy.Enabled = value;
                groupBoxVars.Enabled = value;
                btShowMetadata.Enabled = value;
                groupBoxZVal.Enabled = value;
                groupBoxFV.Enabled = value;

                //Limpia los datos cargados del fichero.
                if (!value)
                {
                    listViewDimensionList.Items.Clear();
                    listViewGroupby.Items.Clear();
                    comboBoxZValue.Items.Clear();
                    listViewVars.Items.Clear();
                    comboBoxZValue.Items.Add(NONE_Z);
                    coordsIntroHorizontalControl1.Enabled = false;
                }
            }
        }


        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label labelFileName;
        private System.Windows.Forms.Button btSelectFile;
        private System.Windows.Forms.ListView listViewDimensionList;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Label label2;
        /// <summary>
        /// Path of the file being shown. It can be set before loading, through the constructor or
        /// the open prompt, and it holds only the last file that opened without throwing.
        /// </summary>
        private string currentFile;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ListView listViewGroupby;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btAddDim;
        private System.Windows.Forms.Button btDeleteDim;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBoxGroupBy;
        private System.Windows.Forms.GroupBox groupBoxZVal;
        private System.Windows.Forms.ComboBox comboBoxZValue;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ListView listViewVars;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.GroupBox groupBoxVars;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btCheckAll;
        private ToolTip toolTip1;
        private GroupBox groupBoxFV;
        private CheckBox cbTypeByVar;
        private Button btShowMetadata;
        private ModestRCustomControls.CoordsIntroHorizontalControl coordsIntroHorizontalControl1;
        private GroupBox gbMultipleFiles;
        private CheckBox cbUseForNextFiles;


        /// <summary>
        /// Only stores the path; the file is read on the first timer tick, after the form is built.
        /// </summary>
        public netCDFOpenDialog(string fileName)
        {
            this.InitializeComponent();
            this.currentFile = fileName;
        }

        public netCDFOpenDialog()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls. timer1 starts enabled so that the deferred load runs,
        /// and the OK and group-by buttons start disabled until a file is accepted.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(netCDFOpenDialog));
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.buttonOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.labelFileName = new System.Windows.Forms.Label();
            this.btSelectFile = new System.Windows.Forms.Button();
            this.listViewDimensionList = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.listViewGroupby = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.label3 = new System.Windows.Forms.Label();
            this.btAddDim = new System.Windows.Forms.Button();
            this.btDeleteDim = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btShowMetadata = new System.Windows.Forms.Button();
            this.groupBoxGroupBy = new System.Windows.Forms.GroupBox();
            this.groupBoxZVal = new System.Windows.Forms.GroupBox();
            this.comboBoxZValue = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.listViewVars = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.groupBoxVars = new System.Windows.Forms.GroupBox();
            this.btCheckAll = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.cbTypeByVar = new System.Windows.Forms.CheckBox();
            this.cbUseForNextFiles = new System.Windows.Forms.CheckBox();
            this.groupBoxFV = new System.Windows.Forms.GroupBox();
            this.coordsIntroHorizontalControl1 = new ModestRCustomControls.CoordsIntroHorizontalControl();
            this.gbMultipleFiles = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            this.groupBoxGroupBy.SuspendLayout();
            this.groupBoxZVal.SuspendLayout();
            this.groupBoxVars.SuspendLayout();
            this.groupBoxFV.SuspendLayout();
            this.gbMultipleFiles.SuspendLayout();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.DefaultExt = "nc";
            this.openFileDialog1.Filter = "netCFD files (*.nc)|*.nc|All files (*.*)|*.*";
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Enabled = false;
            this.buttonOK.Font = new System.Drawing.Font("Tahoma", 9F);
            this.buttonOK.ForeColor = System.Drawing.Color.MidnightBlue;
            this.buttonOK.Image = ((System.Drawing.Image)(resources.GetObject("buttonOK.Image")));
            this.buttonOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.buttonOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonOK.Location = new System.Drawing.Point(738, 293);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(71, 26);
            this.buttonOK.TabIndex = 20;
            this.buttonOK.Text = "Accept";
            this.buttonOK.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.btnCancel.ForeColor = System.Drawing.Color.MidnightBlue;
            this.btnCancel.Image = ((System.Drawing.Image)(resources.GetObject("btnCancel.Image")));
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancel.Location = new System.Drawing.Point(663, 293);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(69, 26);
            this.btnCancel.TabIndex = 19;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // labelFileName
            // 
            this.labelFileName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFileName.Location = new System.Drawing.Point(12, 16);
            this.labelFileName.Name = "labelFileName";
            this.labelFileName.Size = new System.Drawing.Size(694, 37);
            this.labelFileName.TabIndex = 21;
            this.labelFileName.Text = "No selected file";
            // 
            // btSelectFile
            // 
            this.btSelectFile.Image = ((System.Drawing.Image)(resources.GetObject("btSelectFile.Image")));
            this.btSelectFile.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btSelectFile.Location = new System.Drawing.Point(712, 10);
            this.btSelectFile.Name = "btSelectFile";
            this.btSelectFile.Size = new System.Drawing.Size(90, 26);
            this.btSelectFile.TabIndex = 22;
            this.btSelectFile.Text = "Change file";
            this.btSelectFile.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btSelectFile.UseVisualStyleBackColor = true;
            this.btSelectFile.Click += new System.EventHandler(this.btSelectFile_Click);
            // 
            // listViewDimensionList
            // 
            this.listViewDimensionList.AllowColumnReorder = true;
            this.listViewDimensionList.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(234)))), ((int)(((byte)(220)))));
            this.listViewDimensionList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listViewDimensionList.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listViewDimensionList.ForeColor = System.Drawing.SystemColors.WindowText;
            this.listViewDimensionList.FullRowSelect = true;
            this.listViewDimensionList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewDimensionList.HideSelection = false;
            this.listViewDimensionList.Location = new System.Drawing.Point(12, 40);
            this.listViewDimensionList.MultiSelect = false;
            this.listViewDimensionList.Name = "listViewDimensionList";
            this.listViewDimensionList.ShowItemToolTips = true;
            this.listViewDimensionList.Size = new System.Drawing.Size(207, 154);
            this.listViewDimensionList.SmallImageList = this.imageList1;
            this.listViewDimensionList.TabIndex = 24;
            this.listViewDimensionList.UseCompatibleStateImageBehavior = false;
            this.listViewDimensionList.View = System.Windows.Forms.View.Details;
            this.listViewDimensionList.SelectedIndexChanged += new System.EventHandler(this.listViewDimensionList_SelectedIndexChanged);
            this.listViewDimensionList.DoubleClick += new System.EventHandler(this.listViewDimensionList_DoubleClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Dimension";
            this.columnHeader1.Width = 141;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Count";
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "chart_02.png");
            this.imageList1.Images.SetKeyName(1, "import 1.ico");
            this.imageList1.Images.SetKeyName(2, "chart_pie.ico");
            this.imageList1.Images.SetKeyName(3, "circle check.ico");
            this.imageList1.Images.SetKeyName(4, "OK.ICO");
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(11, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(108, 13);
            this.label2.TabIndex = 25;
            this.label2.Text = "Available dimensions:";
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // listViewGroupby
            // 
            this.listViewGroupby.AllowColumnReorder = true;
            this.listViewGroupby.BackColor = System.Drawing.SystemColors.Info;
            this.listViewGroupby.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3});
            this.listViewGroupby.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listViewGroupby.ForeColor = System.Drawing.SystemColors.WindowText;
            this.listViewGroupby.FullRowSelect = true;
            this.listViewGroupby.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewGroupby.HideSelection = false;
            this.listViewGroupby.Location = new System.Drawing.Point(258, 40);
            this.listViewGroupby.MultiSelect = false;
            this.listViewGroupby.Name = "listViewGroupby";
            this.listViewGroupby.Size = new System.Drawing.Size(148, 154);
            this.listViewGroupby.SmallImageList = this.imageList1;
            this.listViewGroupby.TabIndex = 59;
            this.listViewGroupby.UseCompatibleStateImageBehavior = false;
            this.listViewGroupby.View = System.Windows.Forms.View.Details;
            this.listViewGroupby.DoubleClick += new System.EventHandler(this.listViewGroupby_DoubleClick);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Group by";
            this.columnHeader3.Width = 141;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(255, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(123, 13);
            this.label3.TabIndex = 60;
            this.label3.Text = "Selected group by order:";
            // 
            // btAddDim
            // 
            this.btAddDim.Enabled = false;
            this.btAddDim.Image = ((System.Drawing.Image)(resources.GetObject("btAddDim.Image")));
            this.btAddDim.Location = new System.Drawing.Point(225, 61);
            this.btAddDim.Name = "btAddDim";
            this.btAddDim.Size = new System.Drawing.Size(27, 27);
            this.btAddDim.TabIndex = 61;
            this.btAddDim.UseVisualStyleBackColor = true;
            this.btAddDim.Click += new System.EventHandler(this.btAddDim_Click);
            // 
            // btDeleteDim
            // 
            this.btDeleteDim.Enabled = false;
            this.btDeleteDim.Image = ((System.Drawing.Image)(resources.GetObject("btDeleteDim.Image")));
            this.btDeleteDim.Location = new System.Drawing.Point(225, 94);
            this.btDeleteDim.Name = "btDeleteDim";
            this.btDeleteDim.Size = new System.Drawing.Size(27, 27);
            this.btDeleteDim.TabIndex = 62;
            this.btDeleteDim.UseVisualStyleBackColor = true;
            this.btDeleteDim.Click += new System.EventHandler(this.btDeleteDim_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btShowMetadata);
            this.groupBox1.Controls.Add(this.btSelectFile);
            this.groupBox1.Controls.Add(this.labelFileName);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
            this.groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(821, 67);
            this.groupBox1.TabIndex = 64;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Selected file";
            // 
            // btShowMetadata
            // 
            this.btShowMetadata.Enabled = false;
            this.btShowMetadata.Image = ((System.Drawing.Image)(resources.GetObject("btShowMetadata.Image")));
            this.btShowMetadata.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btShowMetadata.Location = new System.Drawing.Point(712, 38);
            this.btShowMetadata.Name = "btShowMetadata";
            this.btShowMetadata.Size = new System.Drawing.Size(90, 23);
            this.btShowMetadata.TabIndex = 23;
            this.btShowMetadata.Text = "Metadata";
            this.btShowMetadata.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btShowMetadata, "Show netCDF file metadata");
            this.btShowMetadata.UseVisualStyleBackColor = true;
            this.btShowMetadata.Click += new System.EventHandler(this.btShowMetadata_Click);
            // 
            // groupBoxGroupBy
            // 
            this.groupBoxGroupBy.Controls.Add(this.label2);
            this.groupBoxGroupBy.Controls.Add(this.btDeleteDim);
            this.groupBoxGroupBy.Controls.Add(this.label3);
            this.groupBoxGroupBy.Controls.Add(this.listViewDimensionList);
            this.groupBoxGroupBy.Controls.Add(this.listViewGroupby);
            this.groupBoxGroupBy.Controls.Add(this.btAddDim);
            this.groupBoxGroupBy.Enabled = false;
            this.groupBoxGroupBy.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxGroupBy.Location = new System.Drawing.Point(206, 73);
            this.groupBoxGroupBy.Name = "groupBoxGroupBy";
            this.groupBoxGroupBy.Size = new System.Drawing.Size(426, 208);
            this.groupBoxGroupBy.TabIndex = 65;
            this.groupBoxGroupBy.TabStop = false;
            this.groupBoxGroupBy.Text = "Group by:";
            // 
            // groupBoxZVal
            // 
            this.groupBoxZVal.Controls.Add(this.comboBoxZValue);
            this.groupBoxZVal.Controls.Add(this.label1);
            this.groupBoxZVal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxZVal.Location = new System.Drawing.Point(646, 73);
            this.groupBoxZVal.Name = "groupBoxZVal";
            this.groupBoxZVal.Size = new System.Drawing.Size(163, 88);
            this.groupBoxZVal.TabIndex = 66;
            this.groupBoxZVal.TabStop = false;
            this.groupBoxZVal.Text = "Z Value";
            // 
            // comboBoxZValue
            // 
            this.comboBoxZValue.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxZValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxZValue.FormattingEnabled = true;
            this.comboBoxZValue.Location = new System.Drawing.Point(9, 40);
            this.comboBoxZValue.Name = "comboBoxZValue";
            this.comboBoxZValue.Size = new System.Drawing.Size(145, 21);
            this.comboBoxZValue.TabIndex = 64;
            this.toolTip1.SetToolTip(this.comboBoxZValue, resources.GetString("comboBoxZValue.ToolTip"));
            this.comboBoxZValue.SelectedIndexChanged += new System.EventHandler(this.comboBoxZValue_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(6, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(132, 13);
            this.label1.TabIndex = 63;
            this.label1.Text = "Select dim/var as Z value:";
            // 
            // listViewVars
            // 
            this.listViewVars.AllowColumnReorder = true;
            this.listViewVars.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(232)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.listViewVars.CheckBoxes = true;
            this.listViewVars.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader4});
            this.listViewVars.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listViewVars.ForeColor = System.Drawing.SystemColors.WindowText;
            this.listViewVars.FullRowSelect = true;
            this.listViewVars.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewVars.HideSelection = false;
            this.listViewVars.Location = new System.Drawing.Point(12, 40);
            this.listViewVars.MultiSelect = false;
            this.listViewVars.Name = "listViewVars";
            this.listViewVars.ShowItemToolTips = true;
            this.listViewVars.Size = new System.Drawing.Size(182, 153);
            this.listViewVars.SmallImageList = this.imageList1;
            this.listViewVars.TabIndex = 63;
            this.listViewVars.UseCompatibleStateImageBehavior = false;
            this.listViewVars.View = System.Windows.Forms.View.Details;
            this.listViewVars.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listViewVars_ItemChecked);
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Variables";
            this.columnHeader4.Width = 174;
            // 
            // groupBoxVars
            // 
            this.groupBoxVars.Controls.Add(this.btCheckAll);
            this.groupBoxVars.Controls.Add(this.label4);
            this.groupBoxVars.Controls.Add(this.listViewVars);
            this.groupBoxVars.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxVars.Location = new System.Drawing.Point(0, 73);
            this.groupBoxVars.Name = "groupBoxVars";
            this.groupBoxVars.Size = new System.Drawing.Size(200, 208);
            this.groupBoxVars.TabIndex = 67;
            this.groupBoxVars.TabStop = false;
            this.groupBoxVars.Text = "Variables to import";
            // 
            // btCheckAll
            // 
            this.btCheckAll.ImageIndex = 4;
            this.btCheckAll.ImageList = this.imageList1;
            this.btCheckAll.Location = new System.Drawing.Point(151, 42);
            this.btCheckAll.Name = "btCheckAll";
            this.btCheckAll.Size = new System.Drawing.Size(24, 23);
            this.btCheckAll.TabIndex = 23;
            this.toolTip1.SetToolTip(this.btCheckAll, "Check/Uncheck All");
            this.btCheckAll.UseVisualStyleBackColor = true;
            this.btCheckAll.Click += new System.EventHandler(this.btCheckAll_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(12, 24);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(156, 13);
            this.label4.TabIndex = 63;
            this.label4.Text = "Check variables to be imported:";
            // 
            // cbTypeByVar
            // 
            this.cbTypeByVar.AutoSize = true;
            this.cbTypeByVar.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbTypeByVar.Location = new System.Drawing.Point(9, 19);
            this.cbTypeByVar.Name = "cbTypeByVar";
            this.cbTypeByVar.Size = new System.Drawing.Size(153, 17);
            this.cbTypeByVar.TabIndex = 0;
            this.cbTypeByVar.Text = "Set folder for each variable";
            this.toolTip1.SetToolTip(this.cbTypeByVar, resources.GetString("cbTypeByVar.ToolTip"));
            this.cbTypeByVar.UseVisualStyleBackColor = true;
            // 
            // cbUseForNextFiles
            // 
            this.cbUseForNextFiles.AutoSize = true;
            this.cbUseForNextFiles.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbUseForNextFiles.Location = new System.Drawing.Point(9, 19);
            this.cbUseForNextFiles.Name = "cbUseForNextFiles";
            this.cbUseForNextFiles.Size = new System.Drawing.Size(143, 17);
            this.cbUseForNextFiles.TabIndex = 0;
            this.cbUseForNextFiles.Text = "Use settings for next files";
            this.toolTip1.SetToolTip(this.cbUseForNextFiles, resources.GetString("cbUseForNextFiles.ToolTip"));
            this.cbUseForNextFiles.UseVisualStyleBackColor = true;
            // 
            // groupBoxFV
            // 
            this.groupBoxFV.Controls.Add(this.cbTypeByVar);
            this.groupBoxFV.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxFV.Location = new System.Drawing.Point(646, 166);
            this.groupBoxFV.Name = "groupBoxFV";
            this.groupBoxFV.Size = new System.Drawing.Size(163, 56);
            this.groupBoxFV.TabIndex = 68;
            this.groupBoxFV.TabStop = false;
            this.groupBoxFV.Text = "Variable type";
            // 
            // coordsIntroHorizontalControl1
            // 
            this.coordsIntroHorizontalControl1.DecimalPlaces = 4;
            this.coordsIntroHorizontalControl1.Enabled = false;
            this.coordsIntroHorizontalControl1.Location = new System.Drawing.Point(4, 282);
            this.coordsIntroHorizontalControl1.Name = "coordsIntroHorizontalControl1";
            this.coordsIntroHorizontalControl1.ReadOnly = false;
            this.coordsIntroHorizontalControl1.Size = new System.Drawing.Size(626, 40);
            this.coordsIntroHorizontalControl1.TabIndex = 69;
            // 
            // gbMultipleFiles
            // 
            this.gbMultipleFiles.Controls.Add(this.cbUseForNextFiles);
            this.gbMultipleFiles.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbMultipleFiles.Location = new System.Drawing.Point(646, 225);
            this.gbMultipleFiles.Name = "gbMultipleFiles";
            this.gbMultipleFiles.Size = new System.Drawing.Size(163, 56);
            this.gbMultipleFiles.TabIndex = 69;
            this.gbMultipleFiles.TabStop = false;
            this.gbMultipleFiles.Text = "Multiple files";
            this.gbMultipleFiles.Visible = false;
            // 
            // netCDFOpenDialog
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(821, 331);
            this.Controls.Add(this.gbMultipleFiles);
            this.Controls.Add(this.coordsIntroHorizontalControl1);
            this.Controls.Add(this.groupBoxFV);
            this.Controls.Add(this.groupBoxVars);
            this.Controls.Add(this.groupBoxZVal);
            this.Controls.Add(this.groupBoxGroupBy);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "netCDFOpenDialog";
            this.Text = "netCDF reader";
            this.groupBox1.ResumeLayout(false);
            this.groupBoxGroupBy.ResumeLayout(false);
            this.groupBoxGroupBy.PerformLayout();
            this.groupBoxZVal.ResumeLayout(false);
            this.groupBoxZVal.PerformLayout();
            this.groupBoxVars.ResumeLayout(false);
            this.groupBoxVars.PerformLayout();
            this.groupBoxFV.ResumeLayout(false);
            this.groupBoxFV.PerformLayout();
            this.gbMultipleFiles.ResumeLayout(false);
            this.gbMultipleFiles.PerformLayout();
            this.ResumeLayout(false);

        }

        private void btSelectFile_Click(object sender, EventArgs e)
        {
            // Cancelling the picker leaves the file already loaded untouched.
            if (openFileDialog1.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            LoadFileData(openFileDialog1.FileName);
        }

        private void LoadFileData(String file)
        {
            // Everything is cleared before the new file is opened, so a failed open leaves an
            // empty, disabled dialog rather than stale data from the previous file.
            labelFileName.Text = "No selected File";
            currentnetCDFFile = null;
            this.AllowedFile = false;
            try
            {
                currentnetCDFFile = new netCDFFile(file);

                currentFile = file;
                labelFileName.Text = this.currentFile;
                // The metadata button is enabled again here because AllowedFile = false just
                // disabled it; this lets the metadata be viewed even if the bounds check below
                // returns early.
                btShowMetadata.Enabled = true;

                //Inicializa limites geográficos
                netCDFBoundsInfo boundsInfo = currentnetCDFFile.CheckGeoBounds(this,true);
                if (boundsInfo.boundsMode == netCDFBoundsInfo.BoundsMode.NotFound)
                {
                    // Returning here leaves AllowedFile false, so OK stays disabled, while
                    // currentnetCDFFile stays set and the dialog remains open.
                    return;
                }
                // Only incomplete bounds can be edited; when the file's metadata give the bounds, the
                // control just displays the adjusted values.
                coordsIntroHorizontalControl1.Enabled = boundsInfo.boundsMode != netCDFBoundsInfo.BoundsMode.Metadata;
                coordsIntroHorizontalControl1.SetCoordsRegion(boundsInfo.adjustedBounds.Left, boundsInfo.adjustedBounds.Right,
                    boundsInfo.adjustedBounds.Up, boundsInfo.adjustedBounds.Down, false);


                //Si hay valores de datos
                if (currentnetCDFFile.RasterDimensionList().Any())
                {
                    // A blank spacer and a header precede the dimension entries; both are strings
                    // that cannot be chosen as a Z value.
                    comboBoxZValue.Items.Add(" ");
                    comboBoxZValue.Items.Add(DIM_Z);
                }
                //Rellena el combobox con los valores de Z, además obtiene una lista de todas las variables que podemos utilizar
                //(aquellas que sean "rasters").
                foreach (KeyValuePair<string,int> pair in currentnetCDFFile.RasterDimensionList())
                {

                    // The same netCDFDimId object goes into the combo and into the list item's
                    // Tag, and GroupBy later reads it back from the Tag.
                    var dimid = new netCDFDimId(pair.Key,false);
                    comboBoxZValue.Items.Add(dimid);

                    //Añade dimensiones.
                    ListViewItem item = new ListViewItem(pair.Key);
                    item.Tag = dimid;
                    item.ImageIndex = 0;
                    item.SubItems.Add(pair.Value.ToString());

                    item.ToolTipText = currentnetCDFFile.GetVarMetadataAsString(pair.Key);
                    listViewDimensionList.Items.Add(item);

                    //Para los datos de fecha pondremos un agrupar por año.
                    if(netCDFFile.IsTimeDim(pair.Key))
                    {
                        // A time dimension gets a second entry with the same name, a "(Year only)"
                        // label and the flag set to true, and it can be grouped or used as Z
                        // separately from the plain entry.
                        dimid = new netCDFDimId(pair.Key, pair.Key + " (Year only)",true);
                        comboBoxZValue.Items.Add(dimid);

                        //Añade dimensiones.
                        item = new ListViewItem(dimid.Label);
                        item.Tag = dimid;
                        item.ImageIndex = 0;
                        item.SubItems.Add(pair.Value.ToString());

                        item.ToolTipText = currentnetCDFFile.GetVarMetadataAsString(pair.Key);
                        listViewDimensionList.Items.Add(item);
                    }
                }

                //Añadimos como Z value los valores numéricos del metadato
                bool first = false;
                // Despite its name, first becomes true once the metadata header has been added, so
                // the header appears at most once. For example, an entry "depth" = "10.5" adds the
                // item "depth (10.5)" carrying the value 10.5; entries that do not parse as
                // numbers are skipped.
                foreach (var pair in currentnetCDFFile.Dataset.Metadata)
                {
                    double val;
                    // The parse uses the invariant culture, so a value such as "10.5" is read
                    // the same way whatever the system's decimal separator is.
                    if (netCDFFile.TryParseMetadataValue(pair.Value, out val))
                    {
                        if(!first)
                        {
                            comboBoxZValue.Items.Add(" ");
                            comboBoxZValue.Items.Add(METADATA_VALTITLE);
                        }

                        var item = new netCDFDimId(pair.Key, pair.Key + " (" + pair.Value.ToString() + ")", val);
                        comboBoxZValue.Items.Add(item);
                        first = true;
                    }
                }

                //Las variables serán todas las que sean de tipo "raster".
                foreach (var varItem in currentnetCDFFile.RasterVariablesNameList())
                {
                    //Añade elemento.
                    ListViewItem item = new ListViewItem(varItem);
                    item.ImageIndex = 2;
                    // Every variable starts checked, so by default the import covers all listed
                    // variables.
                    item.Checked = true;
                    item.ToolTipText = currentnetCDFFile.GetVarMetadataAsString(varItem);
                    this.listViewVars.Items.Add(item);
                }

                //Por defecto la selección es "None"
                this.comboBoxZValue.SelectedIndex = 0;



                // Reached only when every step above succeeded; this sets buttonOK.Enabled true
                // whatever the checked variable count is.
                this.AllowedFile = true;
            }
            catch (DataSetCreateException)
            {
                // A DataSetCreateException is reported as a missing netCDF installation; every
                // other failure gets the unsupported-format message.
                netCDFFile.ShowInstallnetCDFMessage(this);

                currentnetCDFFile = null;
            }
            catch (Exception err) {
                MessageBoxWF.Show(this, "Error! netCDF file doesn't seem to have a supported data format (such as Copernicus Marine global rasteres). Cannot continue." +
                    Environment.NewLine + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                currentnetCDFFile = null;
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so this startup work runs only once.
            timer1.Enabled = false;

            if (string.IsNullOrWhiteSpace(this.currentFile) || !File.Exists(this.currentFile))
            {
                // A missing or blank path prompts for a file, and cancelling that prompt ends the
                // dialog with Cancel.
                if (openFileDialog1.ShowDialog() != DialogResult.OK)
                {
                    Close();
                    DialogResult = DialogResult.Cancel;
                    return;
                }
                else
                {
                    this.currentFile = openFileDialog1.FileName;
                }
            }


            LoadFileData(this.currentFile);

            // A null file here means LoadFileData failed with an exception, so the dialog closes
            // with Cancel; a file whose bounds were not found stays open with OK disabled.
            if (currentnetCDFFile == null)
            {
                Close();
                DialogResult = DialogResult.Cancel;
            }
        }

        private void listViewDimensionList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(listViewDimensionList.SelectedItems.Count > 0)
            {
                btAddDim.Enabled = true;
            }
        }

        /// <summary>
        /// Moves the selected ListViewItem itself, including its Tag, from the available list to
        /// the end of the group-by list, and swaps its icon to mark it as grouped.
        /// </summary>
        private void AddDimToGroupby()
        {
            if(listViewDimensionList.SelectedItems.Count > 0)
            {
                var item = listViewDimensionList.SelectedItems[0];
                listViewDimensionList.Items.Remove(item);
                item.ImageIndex = 1;
                listViewGroupby.Items.Add(item);

                // Each button stays enabled only while its source list has items to move.
                btAddDim.Enabled = listViewDimensionList.Items.Count > 0;
                btDeleteDim.Enabled = listViewGroupby.Items.Count > 0;
            }
        }

        /// <summary>
        /// Moves the item back to the end of the available list, so the original dimension order is
        /// not restored. For example, available [time, lat, lon]: grouping lat and then removing it
        /// gives [time, lon, lat].
        /// </summary>
        private void RemoveDimFromGroupby()
        {
            if (listViewGroupby.SelectedItems.Count > 0)
            {
                var item = listViewGroupby.SelectedItems[0];
                listViewGroupby.Items.Remove(item);
                item.ImageIndex = 0;
                listViewDimensionList.Items.Add(item);

                btAddDim.Enabled = listViewDimensionList.Items.Count > 0;
                btDeleteDim.Enabled = listViewGroupby.Items.Count > 0;
            }
        }

        private void btAddDim_Click(object sender, EventArgs e)
        {
            AddDimToGroupby();
        }

        private void btDeleteDim_Click(object sender, EventArgs e)
        {
            RemoveDimFromGroupby();
        }

        private void listViewDimensionList_DoubleClick(object sender, EventArgs e)
        {
            AddDimToGroupby();
        }

        private void listViewGroupby_DoubleClick(object sender, EventArgs e)
        {
            RemoveDimFromGroupby();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // A guard for the case where OK is clicked while the file is not accepted; it disables
            // the button and leaves the dialog open.
            if (!this.AllowedFile)
            {
                this.buttonOK.Enabled = false;
                return;
            }
            
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void listViewVars_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // Allows OK only while at least one variable is checked, and switches the check-all
            // icon to show whether the next click will check or uncheck.
            this.buttonOK.Enabled = listViewVars.CheckedIndices.Count > 0;

            if (listViewVars.CheckedIndices.Count == 0)
            {
                btCheckAll.ImageIndex = 3;
            }
            else
            {
                btCheckAll.ImageIndex = 4;
            }
        }

        private void btCheckAll_Click(object sender, EventArgs e)
        {
            // With none checked the button checks all items; otherwise it unchecks all. For
            // example, 2 of 5 checked gives 0 checked, and a second click gives 5 checked.
            var originalval = listViewVars.CheckedIndices.Count == 0;
            for (int i = 0; i < listViewVars.Items.Count; i++)
            {
                listViewVars.Items[i].Checked = originalval;
            }
        }

        private void comboBoxZValue_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing a real Z dimension or metadata value turns on one folder per variable, and
            // returning to "None" turns it off.
            this.cbTypeByVar.Checked = this.ZDimension != null;

            // Selecting a header or blank spacer string snaps the selection back to the "None"
            // entry at index 0.
            if(!(comboBoxZValue.SelectedItem is netCDFDimId))
                comboBoxZValue.SelectedIndex = 0;
        }

        private void btShowMetadata_Click(object sender, EventArgs e)
        {
            // Nothing is shown until a file has opened.
            if (currentnetCDFFile == null) return;

            ModestRLib.Dialogs.LogForm lf = new ModestRLib.Dialogs.LogForm();
            lf.Text = currentFile + " Metadata";
            lf.AddLine(currentnetCDFFile.GetFullMetadataAsString(), false);
            lf.ShowLog(this);
        }
    }
}
