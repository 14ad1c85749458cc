namespace RWizard
{
    partial class RWFunctionEditor
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the controls of the form.
        /// Layout: a bottom panel (panel1) with the current command and the OK/Cancel buttons; above it
        /// splitContainer5 (left strip with the button that shows the function documentation again)
        /// holding splitContainer2: Panel1 is the function side (help buttons on top, then
        /// splitContainer3 / splitContainer4, whose 20 px right strips hold the hide-data and
        /// hide-documentation buttons, around splitContainer1 = arguments | documentation), Panel2 is
        /// the data side (toolbar, data file, preview grid). panelWait floats on top while busy.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RWFunctionEditor));
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.richTextBoxCurrentCommand = new System.Windows.Forms.RichTextBox();
            this.panel4 = new System.Windows.Forms.Panel();
            this.btAccept = new System.Windows.Forms.Button();
            this.btcancel = new System.Windows.Forms.Button();
            this.splitContainer5 = new System.Windows.Forms.SplitContainer();
            this.buttonShowFunctionDocumentation = new System.Windows.Forms.Button();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonHtmlHelp = new System.Windows.Forms.Button();
            this.buttonPDFHelp = new System.Windows.Forms.Button();
            this.splitContainer3 = new System.Windows.Forms.SplitContainer();
            this.buttonHideDataV2 = new System.Windows.Forms.Button();
            this.splitContainer4 = new System.Windows.Forms.SplitContainer();
            this.buttonHideFunctionDocumentation = new System.Windows.Forms.Button();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.panelSingleFn = new System.Windows.Forms.Panel();
            this.panelParameters = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.labelFunction = new System.Windows.Forms.Label();
            this.panelMultiFns = new System.Windows.Forms.Panel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.labelFN2 = new System.Windows.Forms.Label();
            this.labelSelManExt = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panelFnDocInfoPanel = new System.Windows.Forms.Panel();
            this.treeViewFunction = new System.Windows.Forms.TreeView();
            this.splitContainer6 = new System.Windows.Forms.SplitContainer();
            this.panelDData = new System.Windows.Forms.Panel();
            this.dataGridView111 = new System.Windows.Forms.DataGridView();
            this.panel5 = new System.Windows.Forms.Panel();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonOpen = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSave = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSaveAs = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonFilter = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDefaultData = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonFetchData = new System.Windows.Forms.ToolStripButton();
            this.textBoxDataFile = new System.Windows.Forms.TextBox();
            this.buttonLoadData = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.labelDataIncomplete = new System.Windows.Forms.Label();
            this.panelWait = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label4 = new System.Windows.Forms.Label();
            this.labelWaitInfo = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.panel1.SuspendLayout();
            this.panel4.SuspendLayout();
            this.splitContainer5.Panel1.SuspendLayout();
            this.splitContainer5.Panel2.SuspendLayout();
            this.splitContainer5.SuspendLayout();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.splitContainer3.Panel1.SuspendLayout();
            this.splitContainer3.Panel2.SuspendLayout();
            this.splitContainer3.SuspendLayout();
            this.splitContainer4.Panel1.SuspendLayout();
            this.splitContainer4.Panel2.SuspendLayout();
            this.splitContainer4.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.panelSingleFn.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panelMultiFns.SuspendLayout();
            this.panel2.SuspendLayout();
            this.splitContainer6.Panel1.SuspendLayout();
            this.splitContainer6.Panel2.SuspendLayout();
            this.splitContainer6.SuspendLayout();
            this.panelDData.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView111)).BeginInit();
            this.panel5.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.panelWait.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.richTextBoxCurrentCommand);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.panel4);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 388);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new System.Windows.Forms.Padding(4, 0, 0, 4);
            this.panel1.Size = new System.Drawing.Size(1184, 80);
            this.panel1.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Location = new System.Drawing.Point(4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(1000, 18);
            this.label1.TabIndex = 0;
            this.label1.Text = "R command:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // richTextBoxCurrentCommand
            // 
            this.richTextBoxCurrentCommand.BackColor = System.Drawing.Color.White;
            this.richTextBoxCurrentCommand.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxCurrentCommand.Font = new System.Drawing.Font("Courier New", 9F);
            this.richTextBoxCurrentCommand.Location = new System.Drawing.Point(4, 18);
            this.richTextBoxCurrentCommand.Name = "richTextBoxCurrentCommand";
            this.richTextBoxCurrentCommand.ReadOnly = true;
            this.richTextBoxCurrentCommand.Size = new System.Drawing.Size(1000, 58);
            this.richTextBoxCurrentCommand.TabIndex = 1;
            this.richTextBoxCurrentCommand.Text = "";
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.btAccept);
            this.panel4.Controls.Add(this.btcancel);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel4.Location = new System.Drawing.Point(1004, 0);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(180, 76);
            this.panel4.TabIndex = 2;
            // 
            // btAccept
            // 
            this.btAccept.Location = new System.Drawing.Point(10, 40);
            this.btAccept.Name = "btAccept";
            this.btAccept.Size = new System.Drawing.Size(75, 26);
            this.btAccept.TabIndex = 0;
            this.btAccept.Text = "OK";
            this.btAccept.UseVisualStyleBackColor = true;
            this.btAccept.Click += new System.EventHandler(this.btAccept_Click);
            // 
            // btcancel
            // 
            this.btcancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btcancel.Location = new System.Drawing.Point(93, 40);
            this.btcancel.Name = "btcancel";
            this.btcancel.Size = new System.Drawing.Size(75, 26);
            this.btcancel.TabIndex = 1;
            this.btcancel.Text = "Cancel";
            this.btcancel.UseVisualStyleBackColor = true;
            this.btcancel.Click += new System.EventHandler(this.btcancel_Click);
            // 
            // splitContainer5
            // 
            this.splitContainer5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer5.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer5.IsSplitterFixed = true;
            this.splitContainer5.Location = new System.Drawing.Point(0, 0);
            this.splitContainer5.Name = "splitContainer5";
            this.splitContainer5.Panel1.Controls.Add(this.buttonShowFunctionDocumentation);
            this.splitContainer5.Panel1Collapsed = true;
            this.splitContainer5.Panel1MinSize = 0;
            this.splitContainer5.Panel2.Controls.Add(this.splitContainer2);
            this.splitContainer5.Size = new System.Drawing.Size(1184, 388);
            this.splitContainer5.SplitterDistance = 20;
            this.splitContainer5.SplitterWidth = 1;
            this.splitContainer5.TabIndex = 0;
            // 
            // buttonShowFunctionDocumentation
            // 
            this.buttonShowFunctionDocumentation.Location = new System.Drawing.Point(0, 170);
            this.buttonShowFunctionDocumentation.Name = "buttonShowFunctionDocumentation";
            this.buttonShowFunctionDocumentation.Size = new System.Drawing.Size(18, 40);
            this.buttonShowFunctionDocumentation.TabIndex = 0;
            this.buttonShowFunctionDocumentation.Text = ">";
            this.toolTip1.SetToolTip(this.buttonShowFunctionDocumentation, "show function documentation");
            this.buttonShowFunctionDocumentation.UseVisualStyleBackColor = true;
            this.buttonShowFunctionDocumentation.Click += new System.EventHandler(this.buttonShowFunctionDocumentation_Click);
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Panel1.Controls.Add(this.splitContainer3);
            this.splitContainer2.Panel1.Controls.Add(this.buttonPDFHelp);
            this.splitContainer2.Panel1.Controls.Add(this.buttonHtmlHelp);
            this.splitContainer2.Panel1.Controls.Add(this.label2);
            this.splitContainer2.Panel1.Padding = new System.Windows.Forms.Padding(0, 30, 0, 0);
            this.splitContainer2.Panel1.Resize += new System.EventHandler(this.splitContainer2_Panel1_Resize);
            // Mono does not always raise Resize once the panels have their final size: layout passes reposition too
            this.splitContainer2.Panel1.Layout += new System.Windows.Forms.LayoutEventHandler(this.splitContainer2_Panel1_Resize);
            this.splitContainer2.Panel2.Controls.Add(this.splitContainer6);
            this.splitContainer2.Panel2.Resize += new System.EventHandler(this.splitContainer2_Panel2_Resize);
            this.splitContainer2.Panel2.Layout += new System.Windows.Forms.LayoutEventHandler(this.splitContainer2_Panel2_Resize);
            this.splitContainer2.Size = new System.Drawing.Size(1184, 388);
            this.splitContainer2.SplitterDistance = 940;
            this.splitContainer2.TabIndex = 0;
            this.splitContainer2.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitContainer2_SplitterMoved);
            this.splitContainer2.Resize += new System.EventHandler(this.splitContainer2_Resize);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(150, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Arguments and documentation";
            // 
            // buttonHtmlHelp
            // 
            this.buttonHtmlHelp.Location = new System.Drawing.Point(840, 3);
            this.buttonHtmlHelp.Name = "buttonHtmlHelp";
            this.buttonHtmlHelp.Size = new System.Drawing.Size(95, 24);
            this.buttonHtmlHelp.TabIndex = 1;
            this.buttonHtmlHelp.Text = "R help";
            this.toolTip1.SetToolTip(this.buttonHtmlHelp, "show the R help of the function");
            this.buttonHtmlHelp.UseVisualStyleBackColor = true;
            this.buttonHtmlHelp.Click += new System.EventHandler(this.buttonHtmlHelp_Click);
            // 
            // buttonPDFHelp
            // 
            this.buttonPDFHelp.Location = new System.Drawing.Point(745, 3);
            this.buttonPDFHelp.Name = "buttonPDFHelp";
            this.buttonPDFHelp.Size = new System.Drawing.Size(95, 24);
            this.buttonPDFHelp.TabIndex = 2;
            this.buttonPDFHelp.Text = "PDF help";
            this.buttonPDFHelp.UseVisualStyleBackColor = true;
            this.buttonPDFHelp.Visible = false;
            // 
            // splitContainer3
            // 
            this.splitContainer3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer3.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer3.IsSplitterFixed = true;
            this.splitContainer3.Location = new System.Drawing.Point(0, 30);
            this.splitContainer3.Name = "splitContainer3";
            this.splitContainer3.Panel1.Controls.Add(this.splitContainer4);
            this.splitContainer3.Panel2.Controls.Add(this.buttonHideDataV2);
            this.splitContainer3.Panel2MinSize = 0;
            this.splitContainer3.Size = new System.Drawing.Size(940, 358);
            this.splitContainer3.SplitterDistance = 919;
            this.splitContainer3.SplitterWidth = 1;
            this.splitContainer3.TabIndex = 3;
            // 
            // buttonHideDataV2
            // 
            this.buttonHideDataV2.Location = new System.Drawing.Point(0, 160);
            this.buttonHideDataV2.Name = "buttonHideDataV2";
            this.buttonHideDataV2.Size = new System.Drawing.Size(18, 40);
            this.buttonHideDataV2.TabIndex = 0;
            this.buttonHideDataV2.Text = ">";
            this.toolTip1.SetToolTip(this.buttonHideDataV2, "hide data");
            this.buttonHideDataV2.UseVisualStyleBackColor = true;
            this.buttonHideDataV2.Click += new System.EventHandler(this.buttonHideDataV2_Click);
            // 
            // splitContainer4
            // 
            this.splitContainer4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer4.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer4.IsSplitterFixed = true;
            this.splitContainer4.Location = new System.Drawing.Point(0, 0);
            this.splitContainer4.Name = "splitContainer4";
            this.splitContainer4.Panel1.Controls.Add(this.splitContainer1);
            this.splitContainer4.Panel2.Controls.Add(this.buttonHideFunctionDocumentation);
            this.splitContainer4.Panel2MinSize = 0;
            this.splitContainer4.Size = new System.Drawing.Size(919, 358);
            this.splitContainer4.SplitterDistance = 898;
            this.splitContainer4.SplitterWidth = 1;
            this.splitContainer4.TabIndex = 0;
            // 
            // buttonHideFunctionDocumentation
            // 
            this.buttonHideFunctionDocumentation.Location = new System.Drawing.Point(0, 160);
            this.buttonHideFunctionDocumentation.Name = "buttonHideFunctionDocumentation";
            this.buttonHideFunctionDocumentation.Size = new System.Drawing.Size(18, 40);
            this.buttonHideFunctionDocumentation.TabIndex = 0;
            this.buttonHideFunctionDocumentation.Text = "<";
            this.toolTip1.SetToolTip(this.buttonHideFunctionDocumentation, "hide function documentation");
            this.buttonHideFunctionDocumentation.UseVisualStyleBackColor = true;
            this.buttonHideFunctionDocumentation.Click += new System.EventHandler(this.buttonHideFunctionDocumentation_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.panelSingleFn);
            this.splitContainer1.Panel1.Controls.Add(this.panelMultiFns);
            this.splitContainer1.Panel2.Controls.Add(this.panel2);
            this.splitContainer1.Size = new System.Drawing.Size(898, 358);
            this.splitContainer1.SplitterDistance = 470;
            this.splitContainer1.TabIndex = 0;
            this.splitContainer1.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitContainer1_SplitterMoved);
            this.splitContainer1.Resize += new System.EventHandler(this.splitContainer1_Resize);
            // 
            // panelSingleFn
            // 
            this.panelSingleFn.Controls.Add(this.panelParameters);
            this.panelSingleFn.Controls.Add(this.panel3);
            this.panelSingleFn.Controls.Add(this.labelSelManExt);
            this.panelSingleFn.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelSingleFn.Location = new System.Drawing.Point(0, 0);
            this.panelSingleFn.Name = "panelSingleFn";
            this.panelSingleFn.Size = new System.Drawing.Size(470, 358);
            this.panelSingleFn.TabIndex = 0;
            // 
            // panelParameters
            // 
            this.panelParameters.AutoScroll = true;
            this.panelParameters.BackColor = System.Drawing.Color.White;
            this.panelParameters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelParameters.Location = new System.Drawing.Point(0, 26);
            this.panelParameters.Name = "panelParameters";
            this.panelParameters.Size = new System.Drawing.Size(470, 314);
            this.panelParameters.TabIndex = 1;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.labelFunction);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel3.Location = new System.Drawing.Point(0, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(470, 26);
            this.panel3.TabIndex = 0;
            // 
            // labelFunction
            // 
            this.labelFunction.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.labelFunction.Location = new System.Drawing.Point(4, 5);
            this.labelFunction.Name = "labelFunction";
            this.labelFunction.Size = new System.Drawing.Size(300, 18);
            this.labelFunction.TabIndex = 0;
            this.labelFunction.Text = "Parameters:";
            // 
            // labelSelManExt
            // 
            this.labelSelManExt.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelSelManExt.ForeColor = System.Drawing.Color.DimGray;
            this.labelSelManExt.Location = new System.Drawing.Point(0, 340);
            this.labelSelManExt.Name = "labelSelManExt";
            this.labelSelManExt.Size = new System.Drawing.Size(470, 18);
            this.labelSelManExt.TabIndex = 2;
            this.labelSelManExt.Text = "Selected manual extension:";
            // 
            // panelMultiFns
            // 
            this.panelMultiFns.Controls.Add(this.tabControl1);
            this.panelMultiFns.Controls.Add(this.labelFN2);
            this.panelMultiFns.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMultiFns.Location = new System.Drawing.Point(0, 0);
            this.panelMultiFns.Name = "panelMultiFns";
            this.panelMultiFns.Size = new System.Drawing.Size(470, 358);
            this.panelMultiFns.TabIndex = 1;
            this.panelMultiFns.Visible = false;
            // 
            // tabControl1
            // 
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 26);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(470, 332);
            this.tabControl1.TabIndex = 1;
            // 
            // labelFN2
            // 
            this.labelFN2.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelFN2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.labelFN2.Location = new System.Drawing.Point(0, 0);
            this.labelFN2.Name = "labelFN2";
            this.labelFN2.Padding = new System.Windows.Forms.Padding(4, 5, 0, 0);
            this.labelFN2.Size = new System.Drawing.Size(470, 26);
            this.labelFN2.TabIndex = 0;
            this.labelFN2.Text = "Parameters:";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.panelFnDocInfoPanel);
            this.panel2.Controls.Add(this.treeViewFunction);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(424, 358);
            this.panel2.TabIndex = 0;
            // 
            // panelFnDocInfoPanel
            // 
            this.panelFnDocInfoPanel.BackColor = System.Drawing.Color.White;
            this.panelFnDocInfoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFnDocInfoPanel.Location = new System.Drawing.Point(150, 0);
            this.panelFnDocInfoPanel.Name = "panelFnDocInfoPanel";
            this.panelFnDocInfoPanel.Size = new System.Drawing.Size(274, 358);
            this.panelFnDocInfoPanel.TabIndex = 1;
            // 
            // treeViewFunction
            // 
            this.treeViewFunction.Dock = System.Windows.Forms.DockStyle.Left;
            this.treeViewFunction.HideSelection = false;
            this.treeViewFunction.Location = new System.Drawing.Point(0, 0);
            this.treeViewFunction.Name = "treeViewFunction";
            this.treeViewFunction.Size = new System.Drawing.Size(150, 358);
            this.treeViewFunction.TabIndex = 0;
            this.treeViewFunction.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewFunction_AfterSelect);
            this.treeViewFunction.DoubleClick += new System.EventHandler(this.treeViewFunction_DoubleClick);
            this.treeViewFunction.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewFunction_MouseDown);
            // 
            // splitContainer6
            // 
            this.splitContainer6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer6.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer6.IsSplitterFixed = true;
            this.splitContainer6.Location = new System.Drawing.Point(0, 0);
            this.splitContainer6.Name = "splitContainer6";
            this.splitContainer6.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer6.Panel1.Controls.Add(this.panel5);
            this.splitContainer6.Panel2.Controls.Add(this.panelDData);
            this.splitContainer6.Size = new System.Drawing.Size(240, 388);
            this.splitContainer6.SplitterDistance = 58;
            this.splitContainer6.SplitterWidth = 1;
            this.splitContainer6.TabIndex = 0;
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.toolStrip1);
            this.panel5.Controls.Add(this.textBoxDataFile);
            this.panel5.Controls.Add(this.buttonLoadData);
            this.panel5.Controls.Add(this.label3);
            this.panel5.Controls.Add(this.labelDataIncomplete);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Location = new System.Drawing.Point(0, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(240, 58);
            this.panel5.TabIndex = 0;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonOpen,
            this.toolStripButtonSave,
            this.toolStripButtonSaveAs,
            this.toolStripLabel1,
            this.toolStripButtonFilter,
            this.toolStripButtonDefaultData,
            this.toolStripButtonFetchData});
            this.toolStrip1.Location = new System.Drawing.Point(0, 4);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(170, 25);
            this.toolStrip1.TabIndex = 0;
            // 
            // toolStripButtonOpen
            // 
            this.toolStripButtonOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonOpen.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonOpen.Image")));
            this.toolStripButtonOpen.Name = "toolStripButtonOpen";
            this.toolStripButtonOpen.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonOpen.Text = "Open data file";
            this.toolStripButtonOpen.Click += new System.EventHandler(this.buttonLoadData_Click);
            // 
            // toolStripButtonSave
            // 
            this.toolStripButtonSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSave.Enabled = false;
            this.toolStripButtonSave.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSave.Image")));
            this.toolStripButtonSave.Name = "toolStripButtonSave";
            this.toolStripButtonSave.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonSave.Text = "Save data";
            this.toolStripButtonSave.Click += new System.EventHandler(this.toolStripButtonSave_Click);
            // 
            // toolStripButtonSaveAs
            // 
            this.toolStripButtonSaveAs.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSaveAs.Enabled = false;
            this.toolStripButtonSaveAs.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSaveAs.Image")));
            this.toolStripButtonSaveAs.Name = "toolStripButtonSaveAs";
            this.toolStripButtonSaveAs.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonSaveAs.Text = "Save data as";
            this.toolStripButtonSaveAs.Click += new System.EventHandler(this.toolStripButtonSaveAs_Click);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(10, 22);
            this.toolStripLabel1.Text = "|";
            // 
            // toolStripButtonFilter
            // 
            this.toolStripButtonFilter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonFilter.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonFilter.Image")));
            this.toolStripButtonFilter.Name = "toolStripButtonFilter";
            this.toolStripButtonFilter.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonFilter.Text = "Filter data";
            this.toolStripButtonFilter.Click += new System.EventHandler(this.toolStripButtonFilter_Click);
            // 
            // toolStripButtonDefaultData
            // 
            this.toolStripButtonDefaultData.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDefaultData.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonDefaultData.Image")));
            this.toolStripButtonDefaultData.Name = "toolStripButtonDefaultData";
            this.toolStripButtonDefaultData.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonDefaultData.Text = "Load example data";
            this.toolStripButtonDefaultData.Visible = false;
            this.toolStripButtonDefaultData.Click += new System.EventHandler(this.toolStripButtonDefaultData_Click);
            // 
            // toolStripButtonFetchData
            // 
            this.toolStripButtonFetchData.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonFetchData.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonFetchData.Image")));
            this.toolStripButtonFetchData.Name = "toolStripButtonFetchData";
            this.toolStripButtonFetchData.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonFetchData.Text = "Use the current data";
            this.toolStripButtonFetchData.Click += new System.EventHandler(this.toolStripButtonFetchData_Click);
            // 
            // textBoxDataFile
            // 
            this.textBoxDataFile.Location = new System.Drawing.Point(176, 8);
            this.textBoxDataFile.Name = "textBoxDataFile";
            this.textBoxDataFile.ReadOnly = true;
            this.textBoxDataFile.Size = new System.Drawing.Size(30, 20);
            this.textBoxDataFile.TabIndex = 1;
            // 
            // buttonLoadData
            // 
            this.buttonLoadData.Location = new System.Drawing.Point(207, 7);
            this.buttonLoadData.Name = "buttonLoadData";
            this.buttonLoadData.Size = new System.Drawing.Size(28, 22);
            this.buttonLoadData.TabIndex = 2;
            this.buttonLoadData.Text = "...";
            this.toolTip1.SetToolTip(this.buttonLoadData, "load data file");
            this.buttonLoadData.UseVisualStyleBackColor = true;
            this.buttonLoadData.Click += new System.EventHandler(this.buttonLoadData_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(4, 38);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(30, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Data";
            // 
            // labelDataIncomplete
            // 
            this.labelDataIncomplete.AutoSize = true;
            this.labelDataIncomplete.ForeColor = System.Drawing.Color.DarkRed;
            this.labelDataIncomplete.Location = new System.Drawing.Point(44, 38);
            this.labelDataIncomplete.Name = "labelDataIncomplete";
            this.labelDataIncomplete.Size = new System.Drawing.Size(100, 13);
            this.labelDataIncomplete.TabIndex = 4;
            this.labelDataIncomplete.Text = "";
            this.labelDataIncomplete.Visible = false;
            // 
            // panelDData
            // 
            this.panelDData.Controls.Add(this.dataGridView111);
            this.panelDData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelDData.Location = new System.Drawing.Point(0, 0);
            this.panelDData.Name = "panelDData";
            this.panelDData.Size = new System.Drawing.Size(240, 329);
            this.panelDData.TabIndex = 0;
            this.panelDData.Resize += new System.EventHandler(this.panelDData_Resize);
            // 
            // dataGridView111
            // 
            this.dataGridView111.AllowUserToAddRows = false;
            this.dataGridView111.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView111.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView111.Location = new System.Drawing.Point(0, 0);
            this.dataGridView111.Name = "dataGridView111";
            this.dataGridView111.RowHeadersWidth = 10;
            this.dataGridView111.Size = new System.Drawing.Size(240, 329);
            this.dataGridView111.TabIndex = 0;
            // 
            // panelWait
            // 
            this.panelWait.BackColor = System.Drawing.Color.White;
            this.panelWait.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelWait.Controls.Add(this.pictureBox1);
            this.panelWait.Controls.Add(this.label4);
            this.panelWait.Controls.Add(this.labelWaitInfo);
            this.panelWait.Controls.Add(this.progressBar1);
            this.panelWait.Location = new System.Drawing.Point(440, 150);
            this.panelWait.Name = "panelWait";
            this.panelWait.Size = new System.Drawing.Size(300, 90);
            this.panelWait.TabIndex = 2;
            this.panelWait.Visible = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(10, 10);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(24, 24);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.label4.Location = new System.Drawing.Point(44, 14);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(100, 15);
            this.label4.TabIndex = 1;
            this.label4.Text = "Please wait ...";
            // 
            // labelWaitInfo
            // 
            this.labelWaitInfo.Location = new System.Drawing.Point(10, 40);
            this.labelWaitInfo.Name = "labelWaitInfo";
            this.labelWaitInfo.Size = new System.Drawing.Size(278, 18);
            this.labelWaitInfo.TabIndex = 2;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(10, 62);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(278, 14);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 3;
            // 
            // RWFunctionEditor
            // 
            this.AcceptButton = this.btAccept;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btcancel;
            this.ClientSize = new System.Drawing.Size(1184, 468);
            this.Controls.Add(this.panelWait);
            this.Controls.Add(this.splitContainer5);
            this.Controls.Add(this.panel1);
            this.MinimumSize = new System.Drawing.Size(600, 400);
            this.Name = "RWFunctionEditor";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Editing R function";
            this.DoubleClick += new System.EventHandler(this.RWFunctionEditor_DoubleClick);
            this.panel1.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.splitContainer5.Panel1.ResumeLayout(false);
            this.splitContainer5.Panel2.ResumeLayout(false);
            this.splitContainer5.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel1.PerformLayout();
            this.splitContainer2.Panel2.ResumeLayout(false);
            this.splitContainer2.ResumeLayout(false);
            this.splitContainer3.Panel1.ResumeLayout(false);
            this.splitContainer3.Panel2.ResumeLayout(false);
            this.splitContainer3.ResumeLayout(false);
            this.splitContainer4.Panel1.ResumeLayout(false);
            this.splitContainer4.Panel2.ResumeLayout(false);
            this.splitContainer4.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.panelSingleFn.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panelMultiFns.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.splitContainer6.Panel1.ResumeLayout(false);
            this.splitContainer6.Panel2.ResumeLayout(false);
            this.splitContainer6.ResumeLayout(false);
            this.panelDData.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView111)).EndInit();
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.panelWait.ResumeLayout(false);
            this.panelWait.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
