namespace ModestRLib
{
    partial class NOO3DOptions
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NOO3DOptions));
            this.tabcontrolZStyles = new System.Windows.Forms.TabControl();
            this.tabPageZnoCustom = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbMaskVariables = new System.Windows.Forms.CheckBox();
            this.gbLayerSelection = new System.Windows.Forms.GroupBox();
            this.rbContribUseAllLayers = new System.Windows.Forms.RadioButton();
            this.rbContribUseOnlyLayersWithOccurrences = new System.Windows.Forms.RadioButton();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.rbZDUseAll = new System.Windows.Forms.RadioButton();
            this.rbZDUseOnlyOccurrencesWithZ = new System.Windows.Forms.RadioButton();
            this.gbRangeZOpts = new System.Windows.Forms.GroupBox();
            this.tbZMaxDate = new System.Windows.Forms.MaskedTextBox();
            this.panelCELRange = new System.Windows.Forms.Panel();
            this.nudZDMaxZ = new System.Windows.Forms.NumericUpDown();
            this.nudZDMinZ = new System.Windows.Forms.NumericUpDown();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.tbZMinDate = new System.Windows.Forms.MaskedTextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.cbZDRangeAdjustMode = new System.Windows.Forms.ComboBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.cbZDZRangeMode = new System.Windows.Forms.ComboBox();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.cbZDUseZIfExists = new System.Windows.Forms.CheckBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.gbZDOcurrencesDefaultValues = new System.Windows.Forms.GroupBox();
            this.rbZDUseMeanEnvValues = new System.Windows.Forms.RadioButton();
            this.tbCustomZValueAsDate = new System.Windows.Forms.MaskedTextBox();
            this.rbZDUseMeanZ = new System.Windows.Forms.RadioButton();
            this.rbZDUseCustomZ = new System.Windows.Forms.RadioButton();
            this.nudZDZCustomValue = new System.Windows.Forms.NumericUpDown();
            this.tabPageZasCustom = new System.Windows.Forms.TabPage();
            this.gbZRangeForCustomZ = new System.Windows.Forms.GroupBox();
            this.label16 = new System.Windows.Forms.Label();
            this.cbZCustomRangeAdjustMode = new System.Windows.Forms.ComboBox();
            this.pictureBox5 = new System.Windows.Forms.PictureBox();
            this.cbZCustomZRangeMode = new System.Windows.Forms.ComboBox();
            this.nudZCustomMaxZ = new System.Windows.Forms.NumericUpDown();
            this.label17 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.nudZCustomMinZ = new System.Windows.Forms.NumericUpDown();
            this.groupBox12 = new System.Windows.Forms.GroupBox();
            this.pictureBox8 = new System.Windows.Forms.PictureBox();
            this.groupBox13 = new System.Windows.Forms.GroupBox();
            this.label21 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.nudZCustomZCustomValue = new System.Windows.Forms.NumericUpDown();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.cbSelectZMeaning = new System.Windows.Forms.ComboBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.panelContribAddOptions = new System.Windows.Forms.Panel();
            this.tabcontrolZStyles.SuspendLayout();
            this.tabPageZnoCustom.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.gbLayerSelection.SuspendLayout();
            this.groupBox5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.gbRangeZOpts.SuspendLayout();
            this.panelCELRange.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudZDMaxZ)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudZDMinZ)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.groupBox6.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.gbZDOcurrencesDefaultValues.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudZDZCustomValue)).BeginInit();
            this.tabPageZasCustom.SuspendLayout();
            this.gbZRangeForCustomZ.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudZCustomMaxZ)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudZCustomMinZ)).BeginInit();
            this.groupBox12.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox8)).BeginInit();
            this.groupBox13.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudZCustomZCustomValue)).BeginInit();
            this.groupBox4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
            this.panelContribAddOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabcontrolZStyles
            // 
            this.tabcontrolZStyles.Controls.Add(this.tabPageZnoCustom);
            this.tabcontrolZStyles.Controls.Add(this.tabPageZasCustom);
            this.tabcontrolZStyles.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tabcontrolZStyles.Location = new System.Drawing.Point(0, 38);
            this.tabcontrolZStyles.Margin = new System.Windows.Forms.Padding(0);
            this.tabcontrolZStyles.Name = "tabcontrolZStyles";
            this.tabcontrolZStyles.SelectedIndex = 0;
            this.tabcontrolZStyles.ShowToolTips = true;
            this.tabcontrolZStyles.Size = new System.Drawing.Size(310, 451);
            this.tabcontrolZStyles.TabIndex = 52;
            // 
            // tabPageZnoCustom
            // 
            this.tabPageZnoCustom.BackColor = System.Drawing.SystemColors.Control;
            this.tabPageZnoCustom.Controls.Add(this.panelContribAddOptions);
            this.tabPageZnoCustom.Controls.Add(this.groupBox5);
            this.tabPageZnoCustom.Controls.Add(this.gbRangeZOpts);
            this.tabPageZnoCustom.Controls.Add(this.groupBox6);
            this.tabPageZnoCustom.Location = new System.Drawing.Point(4, 22);
            this.tabPageZnoCustom.Margin = new System.Windows.Forms.Padding(0);
            this.tabPageZnoCustom.Name = "tabPageZnoCustom";
            this.tabPageZnoCustom.Size = new System.Drawing.Size(302, 425);
            this.tabPageZnoCustom.TabIndex = 0;
            this.tabPageZnoCustom.Text = "Z as depth";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbMaskVariables);
            this.groupBox1.Location = new System.Drawing.Point(6, 45);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(293, 29);
            this.groupBox1.TabIndex = 57;
            this.groupBox1.TabStop = false;
            // 
            // cbMaskVariables
            // 
            this.cbMaskVariables.AutoSize = true;
            this.cbMaskVariables.Location = new System.Drawing.Point(11, 10);
            this.cbMaskVariables.Name = "cbMaskVariables";
            this.cbMaskVariables.Size = new System.Drawing.Size(147, 17);
            this.cbMaskVariables.TabIndex = 55;
            this.cbMaskVariables.Text = "Filter variables by habitats";
            this.toolTip1.SetToolTip(this.cbMaskVariables, resources.GetString("cbMaskVariables.ToolTip"));
            this.cbMaskVariables.UseVisualStyleBackColor = true;
            this.cbMaskVariables.CheckedChanged += new System.EventHandler(this.cbMaskVariables_CheckedChanged);
            // 
            // gbLayerSelection
            // 
            this.gbLayerSelection.Controls.Add(this.rbContribUseAllLayers);
            this.gbLayerSelection.Controls.Add(this.rbContribUseOnlyLayersWithOccurrences);
            this.gbLayerSelection.Location = new System.Drawing.Point(6, -3);
            this.gbLayerSelection.Name = "gbLayerSelection";
            this.gbLayerSelection.Size = new System.Drawing.Size(292, 56);
            this.gbLayerSelection.TabIndex = 59;
            this.gbLayerSelection.TabStop = false;
            this.gbLayerSelection.Text = "Layer selection";
            // 
            // rbContribUseAllLayers
            // 
            this.rbContribUseAllLayers.AutoSize = true;
            this.rbContribUseAllLayers.Location = new System.Drawing.Point(11, 33);
            this.rbContribUseAllLayers.Name = "rbContribUseAllLayers";
            this.rbContribUseAllLayers.Size = new System.Drawing.Size(87, 17);
            this.rbContribUseAllLayers.TabIndex = 53;
            this.rbContribUseAllLayers.Text = "Use all layers";
            this.toolTip1.SetToolTip(this.rbContribUseAllLayers, resources.GetString("rbContribUseAllLayers.ToolTip"));
            this.rbContribUseAllLayers.UseVisualStyleBackColor = true;
            this.rbContribUseAllLayers.CheckedChanged += new System.EventHandler(this.rbContribUseAllLayers_CheckedChanged);
            // 
            // rbContribUseOnlyLayersWithOccurrences
            // 
            this.rbContribUseOnlyLayersWithOccurrences.AutoSize = true;
            this.rbContribUseOnlyLayersWithOccurrences.Checked = true;
            this.rbContribUseOnlyLayersWithOccurrences.Location = new System.Drawing.Point(11, 15);
            this.rbContribUseOnlyLayersWithOccurrences.Name = "rbContribUseOnlyLayersWithOccurrences";
            this.rbContribUseOnlyLayersWithOccurrences.Size = new System.Drawing.Size(180, 17);
            this.rbContribUseOnlyLayersWithOccurrences.TabIndex = 52;
            this.rbContribUseOnlyLayersWithOccurrences.TabStop = true;
            this.rbContribUseOnlyLayersWithOccurrences.Text = "Use only layers with occurrences";
            this.toolTip1.SetToolTip(this.rbContribUseOnlyLayersWithOccurrences, resources.GetString("rbContribUseOnlyLayersWithOccurrences.ToolTip"));
            this.rbContribUseOnlyLayersWithOccurrences.UseVisualStyleBackColor = true;
            this.rbContribUseOnlyLayersWithOccurrences.CheckedChanged += new System.EventHandler(this.rbContribUseOnlyLayersWithOccurrences_CheckedChanged);
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.pictureBox1);
            this.groupBox5.Controls.Add(this.rbZDUseAll);
            this.groupBox5.Controls.Add(this.rbZDUseOnlyOccurrencesWithZ);
            this.groupBox5.Location = new System.Drawing.Point(6, 14);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(292, 63);
            this.groupBox5.TabIndex = 47;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Occurrence selection";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(256, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(23, 19);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 51;
            this.pictureBox1.TabStop = false;
            // 
            // rbZDUseAll
            // 
            this.rbZDUseAll.AutoSize = true;
            this.rbZDUseAll.Location = new System.Drawing.Point(6, 39);
            this.rbZDUseAll.Name = "rbZDUseAll";
            this.rbZDUseAll.Size = new System.Drawing.Size(119, 17);
            this.rbZDUseAll.TabIndex = 49;
            this.rbZDUseAll.Text = "Use all occurrences";
            this.toolTip1.SetToolTip(this.rbZDUseAll, resources.GetString("rbZDUseAll.ToolTip"));
            this.rbZDUseAll.UseVisualStyleBackColor = true;
            this.rbZDUseAll.CheckedChanged += new System.EventHandler(this.rbZDUseAll_CheckedChanged);
            // 
            // rbZDUseOnlyOccurrencesWithZ
            // 
            this.rbZDUseOnlyOccurrencesWithZ.AutoSize = true;
            this.rbZDUseOnlyOccurrencesWithZ.Checked = true;
            this.rbZDUseOnlyOccurrencesWithZ.Location = new System.Drawing.Point(6, 19);
            this.rbZDUseOnlyOccurrencesWithZ.Name = "rbZDUseOnlyOccurrencesWithZ";
            this.rbZDUseOnlyOccurrencesWithZ.Size = new System.Drawing.Size(209, 17);
            this.rbZDUseOnlyOccurrencesWithZ.TabIndex = 48;
            this.rbZDUseOnlyOccurrencesWithZ.TabStop = true;
            this.rbZDUseOnlyOccurrencesWithZ.Text = "Use only occurrences with depth value";
            this.toolTip1.SetToolTip(this.rbZDUseOnlyOccurrencesWithZ, "Only occurrences that have a Z value\r\nwill be used to perform calculations.");
            this.rbZDUseOnlyOccurrencesWithZ.UseVisualStyleBackColor = true;
            this.rbZDUseOnlyOccurrencesWithZ.CheckedChanged += new System.EventHandler(this.rbZDUseOnlyOccurrencesWithDepth_CheckedChanged);
            // 
            // gbRangeZOpts
            // 
            this.gbRangeZOpts.Controls.Add(this.tbZMaxDate);
            this.gbRangeZOpts.Controls.Add(this.panelCELRange);
            this.gbRangeZOpts.Controls.Add(this.tbZMinDate);
            this.gbRangeZOpts.Controls.Add(this.label9);
            this.gbRangeZOpts.Controls.Add(this.cbZDRangeAdjustMode);
            this.gbRangeZOpts.Controls.Add(this.pictureBox3);
            this.gbRangeZOpts.Controls.Add(this.cbZDZRangeMode);
            this.gbRangeZOpts.Location = new System.Drawing.Point(7, 222);
            this.gbRangeZOpts.Name = "gbRangeZOpts";
            this.gbRangeZOpts.Size = new System.Drawing.Size(292, 121);
            this.gbRangeZOpts.TabIndex = 50;
            this.gbRangeZOpts.TabStop = false;
            this.gbRangeZOpts.Text = "Depth (Z) range for NOO calculation ";
            // 
            // tbZMaxDate
            // 
            this.tbZMaxDate.Location = new System.Drawing.Point(174, 76);
            this.tbZMaxDate.Mask = "0000-00-00 00:00";
            this.tbZMaxDate.Name = "tbZMaxDate";
            this.tbZMaxDate.Size = new System.Drawing.Size(98, 20);
            this.tbZMaxDate.TabIndex = 58;
            this.tbZMaxDate.ValidatingType = typeof(System.DateTime);
            this.tbZMaxDate.Visible = false;
            this.tbZMaxDate.TextChanged += new System.EventHandler(this.tbZMaxDate_TextChanged);
            // 
            // panelCELRange
            // 
            this.panelCELRange.Controls.Add(this.nudZDMaxZ);
            this.panelCELRange.Controls.Add(this.nudZDMinZ);
            this.panelCELRange.Controls.Add(this.label8);
            this.panelCELRange.Controls.Add(this.label7);
            this.panelCELRange.Location = new System.Drawing.Point(6, 47);
            this.panelCELRange.Name = "panelCELRange";
            this.panelCELRange.Size = new System.Drawing.Size(280, 29);
            this.panelCELRange.TabIndex = 56;
            // 
            // nudZDMaxZ
            // 
            this.nudZDMaxZ.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nudZDMaxZ.DecimalPlaces = 5;
            this.nudZDMaxZ.Location = new System.Drawing.Point(177, 4);
            this.nudZDMaxZ.Maximum = new decimal(new int[] {
            180,
            0,
            0,
            0});
            this.nudZDMaxZ.Minimum = new decimal(new int[] {
            179,
            0,
            0,
            -2147483648});
            this.nudZDMaxZ.Name = "nudZDMaxZ";
            this.nudZDMaxZ.ReadOnly = true;
            this.nudZDMaxZ.Size = new System.Drawing.Size(104, 20);
            this.nudZDMaxZ.TabIndex = 16;
            this.nudZDMaxZ.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.nudZDMaxZ.ValueChanged += new System.EventHandler(this.nudZDMaxZ_ValueChanged);
            // 
            // nudZDMinZ
            // 
            this.nudZDMinZ.BackColor = System.Drawing.SystemColors.Control;
            this.nudZDMinZ.DecimalPlaces = 5;
            this.nudZDMinZ.Location = new System.Drawing.Point(41, 4);
            this.nudZDMinZ.Maximum = new decimal(new int[] {
            179,
            0,
            0,
            0});
            this.nudZDMinZ.Minimum = new decimal(new int[] {
            180,
            0,
            0,
            -2147483648});
            this.nudZDMinZ.Name = "nudZDMinZ";
            this.nudZDMinZ.ReadOnly = true;
            this.nudZDMinZ.Size = new System.Drawing.Size(104, 20);
            this.nudZDMinZ.TabIndex = 15;
            this.nudZDMinZ.ValueChanged += new System.EventHandler(this.nudZDMinZ_ValueChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(2, 6);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(33, 13);
            this.label8.TabIndex = 17;
            this.label8.Text = "From:";
            // 
            // label7
            // 
            this.label7.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(153, 6);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(19, 13);
            this.label7.TabIndex = 18;
            this.label7.Text = "to ";
            // 
            // tbZMinDate
            // 
            this.tbZMinDate.Location = new System.Drawing.Point(174, 95);
            this.tbZMinDate.Mask = "0000-00-00 00:00";
            this.tbZMinDate.Name = "tbZMinDate";
            this.tbZMinDate.Size = new System.Drawing.Size(98, 20);
            this.tbZMinDate.TabIndex = 57;
            this.tbZMinDate.ValidatingType = typeof(System.DateTime);
            this.tbZMinDate.Visible = false;
            this.tbZMinDate.TextChanged += new System.EventHandler(this.tbZMinDate_TextChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(7, 79);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(125, 13);
            this.label9.TabIndex = 55;
            this.label9.Text = "Range adjustment mode:";
            // 
            // cbZDRangeAdjustMode
            // 
            this.cbZDRangeAdjustMode.FormattingEnabled = true;
            this.cbZDRangeAdjustMode.Items.AddRange(new object[] {
            "Strict",
            "Nearest"});
            this.cbZDRangeAdjustMode.Location = new System.Drawing.Point(10, 95);
            this.cbZDRangeAdjustMode.Name = "cbZDRangeAdjustMode";
            this.cbZDRangeAdjustMode.Size = new System.Drawing.Size(151, 21);
            this.cbZDRangeAdjustMode.TabIndex = 51;
            this.toolTip1.SetToolTip(this.cbZDRangeAdjustMode, resources.GetString("cbZDRangeAdjustMode.ToolTip"));
            this.cbZDRangeAdjustMode.SelectedIndexChanged += new System.EventHandler(this.cbZDRangeAdjustMode_SelectedIndexChanged);
            // 
            // pictureBox3
            // 
            this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
            this.pictureBox3.Location = new System.Drawing.Point(256, 0);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(23, 19);
            this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox3.TabIndex = 54;
            this.pictureBox3.TabStop = false;
            // 
            // cbZDZRangeMode
            // 
            this.cbZDZRangeMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbZDZRangeMode.FormattingEnabled = true;
            this.cbZDZRangeMode.Items.AddRange(new object[] {
            "Use full compounded layer Z range",
            "Use occurrence Z values range",
            "Use custom values"});
            this.cbZDZRangeMode.Location = new System.Drawing.Point(10, 20);
            this.cbZDZRangeMode.Name = "cbZDZRangeMode";
            this.cbZDZRangeMode.Size = new System.Drawing.Size(208, 21);
            this.cbZDZRangeMode.TabIndex = 19;
            this.toolTip1.SetToolTip(this.cbZDZRangeMode, resources.GetString("cbZDZRangeMode.ToolTip"));
            this.cbZDZRangeMode.SelectedIndexChanged += new System.EventHandler(this.cbZRangeMode_SelectedIndexChanged);
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.cbZDUseZIfExists);
            this.groupBox6.Controls.Add(this.pictureBox2);
            this.groupBox6.Controls.Add(this.gbZDOcurrencesDefaultValues);
            this.groupBox6.Location = new System.Drawing.Point(6, 83);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(292, 133);
            this.groupBox6.TabIndex = 50;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Z Value assignation";
            // 
            // cbZDUseZIfExists
            // 
            this.cbZDUseZIfExists.AutoSize = true;
            this.cbZDUseZIfExists.Checked = true;
            this.cbZDUseZIfExists.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbZDUseZIfExists.Location = new System.Drawing.Point(10, 22);
            this.cbZDUseZIfExists.Name = "cbZDUseZIfExists";
            this.cbZDUseZIfExists.Size = new System.Drawing.Size(186, 17);
            this.cbZDUseZIfExists.TabIndex = 54;
            this.cbZDUseZIfExists.Text = "Use occurrences real depth value";
            this.toolTip1.SetToolTip(this.cbZDUseZIfExists, resources.GetString("cbZDUseZIfExists.ToolTip"));
            this.cbZDUseZIfExists.UseVisualStyleBackColor = true;
            this.cbZDUseZIfExists.CheckedChanged += new System.EventHandler(this.cbZDUseDepthIfExists_CheckedChanged);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(256, 0);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(23, 19);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 52;
            this.pictureBox2.TabStop = false;
            // 
            // gbZDOcurrencesDefaultValues
            // 
            this.gbZDOcurrencesDefaultValues.Controls.Add(this.rbZDUseMeanEnvValues);
            this.gbZDOcurrencesDefaultValues.Controls.Add(this.tbCustomZValueAsDate);
            this.gbZDOcurrencesDefaultValues.Controls.Add(this.rbZDUseMeanZ);
            this.gbZDOcurrencesDefaultValues.Controls.Add(this.rbZDUseCustomZ);
            this.gbZDOcurrencesDefaultValues.Controls.Add(this.nudZDZCustomValue);
            this.gbZDOcurrencesDefaultValues.Enabled = false;
            this.gbZDOcurrencesDefaultValues.Location = new System.Drawing.Point(6, 46);
            this.gbZDOcurrencesDefaultValues.Name = "gbZDOcurrencesDefaultValues";
            this.gbZDOcurrencesDefaultValues.Size = new System.Drawing.Size(273, 82);
            this.gbZDOcurrencesDefaultValues.TabIndex = 53;
            this.gbZDOcurrencesDefaultValues.TabStop = false;
            this.gbZDOcurrencesDefaultValues.Text = "For occurrences without depth value...";
            // 
            // rbZDUseMeanEnvValues
            // 
            this.rbZDUseMeanEnvValues.AutoSize = true;
            this.rbZDUseMeanEnvValues.Checked = true;
            this.rbZDUseMeanEnvValues.Location = new System.Drawing.Point(10, 40);
            this.rbZDUseMeanEnvValues.Name = "rbZDUseMeanEnvValues";
            this.rbZDUseMeanEnvValues.Size = new System.Drawing.Size(190, 17);
            this.rbZDUseMeanEnvValues.TabIndex = 57;
            this.rbZDUseMeanEnvValues.TabStop = true;
            this.rbZDUseMeanEnvValues.Text = "Use environmental variable means ";
            this.toolTip1.SetToolTip(this.rbZDUseMeanEnvValues, resources.GetString("rbZDUseMeanEnvValues.ToolTip"));
            this.rbZDUseMeanEnvValues.UseVisualStyleBackColor = true;
            this.rbZDUseMeanEnvValues.CheckedChanged += new System.EventHandler(this.rbZDUseMeanEnvValues_CheckedChanged);
            // 
            // tbCustomZValueAsDate
            // 
            this.tbCustomZValueAsDate.Enabled = false;
            this.tbCustomZValueAsDate.Location = new System.Drawing.Point(135, 43);
            this.tbCustomZValueAsDate.Mask = "0000-00-00 00:00";
            this.tbCustomZValueAsDate.Name = "tbCustomZValueAsDate";
            this.tbCustomZValueAsDate.Size = new System.Drawing.Size(131, 20);
            this.tbCustomZValueAsDate.TabIndex = 56;
            this.tbCustomZValueAsDate.ValidatingType = typeof(System.DateTime);
            this.tbCustomZValueAsDate.Visible = false;
            // 
            // rbZDUseMeanZ
            // 
            this.rbZDUseMeanZ.AutoSize = true;
            this.rbZDUseMeanZ.Checked = true;
            this.rbZDUseMeanZ.Location = new System.Drawing.Point(10, 20);
            this.rbZDUseMeanZ.Name = "rbZDUseMeanZ";
            this.rbZDUseMeanZ.Size = new System.Drawing.Size(103, 17);
            this.rbZDUseMeanZ.TabIndex = 52;
            this.rbZDUseMeanZ.TabStop = true;
            this.rbZDUseMeanZ.Text = "Use mean depth";
            this.toolTip1.SetToolTip(this.rbZDUseMeanZ, resources.GetString("rbZDUseMeanZ.ToolTip"));
            this.rbZDUseMeanZ.UseVisualStyleBackColor = true;
            this.rbZDUseMeanZ.CheckedChanged += new System.EventHandler(this.rbZDUseMeanDepth_CheckedChanged);
            // 
            // rbZDUseCustomZ
            // 
            this.rbZDUseCustomZ.AutoSize = true;
            this.rbZDUseCustomZ.Location = new System.Drawing.Point(10, 59);
            this.rbZDUseCustomZ.Name = "rbZDUseCustomZ";
            this.rbZDUseCustomZ.Size = new System.Drawing.Size(123, 17);
            this.rbZDUseCustomZ.TabIndex = 50;
            this.rbZDUseCustomZ.Text = "Use custom Z value:";
            this.toolTip1.SetToolTip(this.rbZDUseCustomZ, "Use a custom value as depth (Z) value\r\nfor the occurrences that don't have a Z value,\r\nor for all occurrences (depending or the selected option).");
            this.rbZDUseCustomZ.UseVisualStyleBackColor = true;
            this.rbZDUseCustomZ.CheckedChanged += new System.EventHandler(this.rbZDUseCustomZ_CheckedChanged);
            // 
            // nudZDZCustomValue
            // 
            this.nudZDZCustomValue.DecimalPlaces = 5;
            this.nudZDZCustomValue.Enabled = false;
            this.nudZDZCustomValue.Location = new System.Drawing.Point(135, 58);
            this.nudZDZCustomValue.Name = "nudZDZCustomValue";
            this.nudZDZCustomValue.Size = new System.Drawing.Size(120, 20);
            this.nudZDZCustomValue.TabIndex = 48;
            this.toolTip1.SetToolTip(this.nudZDZCustomValue, "Enter value to be used as custom Z value");
            this.nudZDZCustomValue.ValueChanged += new System.EventHandler(this.nudZDZCustomValue_ValueChanged);
            // 
            // tabPageZasCustom
            // 
            this.tabPageZasCustom.BackColor = System.Drawing.SystemColors.Control;
            this.tabPageZasCustom.Controls.Add(this.gbZRangeForCustomZ);
            this.tabPageZasCustom.Controls.Add(this.groupBox12);
            this.tabPageZasCustom.Location = new System.Drawing.Point(4, 22);
            this.tabPageZasCustom.Name = "tabPageZasCustom";
            this.tabPageZasCustom.Size = new System.Drawing.Size(302, 425);
            this.tabPageZasCustom.TabIndex = 2;
            this.tabPageZasCustom.Text = "Custom Z";
            // 
            // gbZRangeForCustomZ
            // 
            this.gbZRangeForCustomZ.Controls.Add(this.label16);
            this.gbZRangeForCustomZ.Controls.Add(this.cbZCustomRangeAdjustMode);
            this.gbZRangeForCustomZ.Controls.Add(this.pictureBox5);
            this.gbZRangeForCustomZ.Controls.Add(this.cbZCustomZRangeMode);
            this.gbZRangeForCustomZ.Controls.Add(this.nudZCustomMaxZ);
            this.gbZRangeForCustomZ.Controls.Add(this.label17);
            this.gbZRangeForCustomZ.Controls.Add(this.label18);
            this.gbZRangeForCustomZ.Controls.Add(this.nudZCustomMinZ);
            this.gbZRangeForCustomZ.Location = new System.Drawing.Point(3, 145);
            this.gbZRangeForCustomZ.Name = "gbZRangeForCustomZ";
            this.gbZRangeForCustomZ.Size = new System.Drawing.Size(292, 133);
            this.gbZRangeForCustomZ.TabIndex = 54;
            this.gbZRangeForCustomZ.TabStop = false;
            this.gbZRangeForCustomZ.Text = "Z range for NOO calculation ";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(7, 87);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(125, 13);
            this.label16.TabIndex = 55;
            this.label16.Text = "Range adjustment mode:";
            // 
            // cbZCustomRangeAdjustMode
            // 
            this.cbZCustomRangeAdjustMode.FormattingEnabled = true;
            this.cbZCustomRangeAdjustMode.Items.AddRange(new object[] {
            "Strict",
            "Nearest"});
            this.cbZCustomRangeAdjustMode.Location = new System.Drawing.Point(10, 103);
            this.cbZCustomRangeAdjustMode.Name = "cbZCustomRangeAdjustMode";
            this.cbZCustomRangeAdjustMode.Size = new System.Drawing.Size(151, 21);
            this.cbZCustomRangeAdjustMode.TabIndex = 51;
            this.toolTip1.SetToolTip(this.cbZCustomRangeAdjustMode, resources.GetString("cbZCustomRangeAdjustMode.ToolTip"));
            this.cbZCustomRangeAdjustMode.SelectedIndexChanged += new System.EventHandler(this.cbZRangeMode_SelectedIndexChanged);
            // 
            // pictureBox5
            // 
            this.pictureBox5.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox5.Image")));
            this.pictureBox5.Location = new System.Drawing.Point(256, 0);
            this.pictureBox5.Name = "pictureBox5";
            this.pictureBox5.Size = new System.Drawing.Size(23, 19);
            this.pictureBox5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox5.TabIndex = 54;
            this.pictureBox5.TabStop = false;
            // 
            // cbZCustomZRangeMode
            // 
            this.cbZCustomZRangeMode.FormattingEnabled = true;
            this.cbZCustomZRangeMode.Items.AddRange(new object[] {
            "Use full compounded layer range",
            "Use custom values"});
            this.cbZCustomZRangeMode.Location = new System.Drawing.Point(10, 25);
            this.cbZCustomZRangeMode.Name = "cbZCustomZRangeMode";
            this.cbZCustomZRangeMode.Size = new System.Drawing.Size(208, 21);
            this.cbZCustomZRangeMode.TabIndex = 19;
            this.toolTip1.SetToolTip(this.cbZCustomZRangeMode, resources.GetString("cbZCustomZRangeMode.ToolTip"));
            this.cbZCustomZRangeMode.SelectedIndexChanged += new System.EventHandler(this.cbZRangeMode_SelectedIndexChanged);
            // 
            // nudZCustomMaxZ
            // 
            this.nudZCustomMaxZ.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nudZCustomMaxZ.DecimalPlaces = 5;
            this.nudZCustomMaxZ.Location = new System.Drawing.Point(182, 55);
            this.nudZCustomMaxZ.Maximum = new decimal(new int[] {
            180,
            0,
            0,
            0});
            this.nudZCustomMaxZ.Minimum = new decimal(new int[] {
            179,
            0,
            0,
            -2147483648});
            this.nudZCustomMaxZ.Name = "nudZCustomMaxZ";
            this.nudZCustomMaxZ.ReadOnly = true;
            this.nudZCustomMaxZ.Size = new System.Drawing.Size(104, 20);
            this.nudZCustomMaxZ.TabIndex = 16;
            this.nudZCustomMaxZ.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.nudZCustomMaxZ.ValueChanged += new System.EventHandler(this.nudZCustomMaxZ_ValueChanged);
            // 
            // label17
            // 
            this.label17.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(158, 57);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(19, 13);
            this.label17.TabIndex = 18;
            this.label17.Text = "to ";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(7, 57);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(33, 13);
            this.label18.TabIndex = 17;
            this.label18.Text = "From:";
            // 
            // nudZCustomMinZ
            // 
            this.nudZCustomMinZ.BackColor = System.Drawing.SystemColors.Control;
            this.nudZCustomMinZ.DecimalPlaces = 5;
            this.nudZCustomMinZ.Location = new System.Drawing.Point(46, 55);
            this.nudZCustomMinZ.Maximum = new decimal(new int[] {
            179,
            0,
            0,
            0});
            this.nudZCustomMinZ.Minimum = new decimal(new int[] {
            180,
            0,
            0,
            -2147483648});
            this.nudZCustomMinZ.Name = "nudZCustomMinZ";
            this.nudZCustomMinZ.ReadOnly = true;
            this.nudZCustomMinZ.Size = new System.Drawing.Size(104, 20);
            this.nudZCustomMinZ.TabIndex = 15;
            this.nudZCustomMinZ.ValueChanged += new System.EventHandler(this.nudZCustomMinZ_ValueChanged);
            // 
            // groupBox12
            // 
            this.groupBox12.Controls.Add(this.pictureBox8);
            this.groupBox12.Controls.Add(this.groupBox13);
            this.groupBox12.Location = new System.Drawing.Point(6, 19);
            this.groupBox12.Name = "groupBox12";
            this.groupBox12.Size = new System.Drawing.Size(292, 120);
            this.groupBox12.TabIndex = 55;
            this.groupBox12.TabStop = false;
            this.groupBox12.Text = "Z Value assignation";
            // 
            // pictureBox8
            // 
            this.pictureBox8.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox8.Image")));
            this.pictureBox8.Location = new System.Drawing.Point(256, 0);
            this.pictureBox8.Name = "pictureBox8";
            this.pictureBox8.Size = new System.Drawing.Size(23, 19);
            this.pictureBox8.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox8.TabIndex = 52;
            this.pictureBox8.TabStop = false;
            // 
            // groupBox13
            // 
            this.groupBox13.Controls.Add(this.label21);
            this.groupBox13.Controls.Add(this.label19);
            this.groupBox13.Controls.Add(this.nudZCustomZCustomValue);
            this.groupBox13.Location = new System.Drawing.Point(3, 39);
            this.groupBox13.Name = "groupBox13";
            this.groupBox13.Size = new System.Drawing.Size(273, 61);
            this.groupBox13.TabIndex = 53;
            this.groupBox13.TabStop = false;
            this.groupBox13.Text = "For all occurrences...";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(6, 30);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(64, 13);
            this.label21.TabIndex = 53;
            this.label21.Text = "Enter value:";
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(202, 31);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(57, 13);
            this.label19.TabIndex = 51;
            this.label19.Text = "as Z value";
            // 
            // nudZCustomZCustomValue
            // 
            this.nudZCustomZCustomValue.DecimalPlaces = 5;
            this.nudZCustomZCustomValue.Location = new System.Drawing.Point(76, 29);
            this.nudZCustomZCustomValue.Maximum = new decimal(new int[] {
            -727379968,
            232,
            0,
            0});
            this.nudZCustomZCustomValue.Minimum = new decimal(new int[] {
            -727379968,
            232,
            0,
            -2147483648});
            this.nudZCustomZCustomValue.Name = "nudZCustomZCustomValue";
            this.nudZCustomZCustomValue.Size = new System.Drawing.Size(120, 20);
            this.nudZCustomZCustomValue.TabIndex = 48;
            this.toolTip1.SetToolTip(this.nudZCustomZCustomValue, "Enter value to be used as custom Z value");
            this.nudZCustomZCustomValue.ValueChanged += new System.EventHandler(this.nudZCustomZCustomValue_ValueChanged);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.pictureBox4);
            this.groupBox4.Controls.Add(this.cbSelectZMeaning);
            this.groupBox4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox4.Location = new System.Drawing.Point(3, 0);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(299, 42);
            this.groupBox4.TabIndex = 55;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Select Z type:";
            // 
            // pictureBox4
            // 
            this.pictureBox4.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox4.Image")));
            this.pictureBox4.Location = new System.Drawing.Point(263, 14);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(23, 19);
            this.pictureBox4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox4.TabIndex = 53;
            this.pictureBox4.TabStop = false;
            // 
            // cbSelectZMeaning
            // 
            this.cbSelectZMeaning.FormattingEnabled = true;
            this.cbSelectZMeaning.Items.AddRange(new object[] {
            "Depth",
            "Date&Time",
            "Year",
            "Other Z value",
            "Custom"});
            this.cbSelectZMeaning.Location = new System.Drawing.Point(13, 14);
            this.cbSelectZMeaning.Name = "cbSelectZMeaning";
            this.cbSelectZMeaning.Size = new System.Drawing.Size(171, 21);
            this.cbSelectZMeaning.TabIndex = 52;
            this.toolTip1.SetToolTip(this.cbSelectZMeaning, resources.GetString("cbSelectZMeaning.ToolTip"));
            this.cbSelectZMeaning.SelectedIndexChanged += new System.EventHandler(this.cbSelectZMeaning_SelectedIndexChanged);
            // 
            // panelContribAddOptions
            // 
            this.panelContribAddOptions.Controls.Add(this.groupBox1);
            this.panelContribAddOptions.Controls.Add(this.gbLayerSelection);
            this.panelContribAddOptions.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelContribAddOptions.Location = new System.Drawing.Point(0, 349);
            this.panelContribAddOptions.Name = "panelContribAddOptions";
            this.panelContribAddOptions.Size = new System.Drawing.Size(302, 76);
            this.panelContribAddOptions.TabIndex = 55;
            // 
            // NOO3DOptions
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.tabcontrolZStyles);
            this.MinimumSize = new System.Drawing.Size(310, 457);
            this.Name = "NOO3DOptions";
            this.Size = new System.Drawing.Size(310, 489);
            this.tabcontrolZStyles.ResumeLayout(false);
            this.tabPageZnoCustom.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.gbLayerSelection.ResumeLayout(false);
            this.gbLayerSelection.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.gbRangeZOpts.ResumeLayout(false);
            this.gbRangeZOpts.PerformLayout();
            this.panelCELRange.ResumeLayout(false);
            this.panelCELRange.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudZDMaxZ)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudZDMinZ)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.gbZDOcurrencesDefaultValues.ResumeLayout(false);
            this.gbZDOcurrencesDefaultValues.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudZDZCustomValue)).EndInit();
            this.tabPageZasCustom.ResumeLayout(false);
            this.gbZRangeForCustomZ.ResumeLayout(false);
            this.gbZRangeForCustomZ.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudZCustomMaxZ)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudZCustomMinZ)).EndInit();
            this.groupBox12.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox8)).EndInit();
            this.groupBox13.ResumeLayout(false);
            this.groupBox13.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudZCustomZCustomValue)).EndInit();
            this.groupBox4.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
            this.panelContribAddOptions.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl tabcontrolZStyles;
        private System.Windows.Forms.TabPage tabPageZnoCustom;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.RadioButton rbZDUseAll;
        private System.Windows.Forms.RadioButton rbZDUseOnlyOccurrencesWithZ;
        private System.Windows.Forms.GroupBox gbRangeZOpts;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ComboBox cbZDRangeAdjustMode;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.ComboBox cbZDZRangeMode;
        private System.Windows.Forms.NumericUpDown nudZDMaxZ;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.NumericUpDown nudZDMinZ;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.CheckBox cbZDUseZIfExists;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.GroupBox gbZDOcurrencesDefaultValues;
        private System.Windows.Forms.RadioButton rbZDUseMeanZ;
        private System.Windows.Forms.RadioButton rbZDUseCustomZ;
        private System.Windows.Forms.NumericUpDown nudZDZCustomValue;
        private System.Windows.Forms.TabPage tabPageZasCustom;
        private System.Windows.Forms.GroupBox gbZRangeForCustomZ;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ComboBox cbZCustomRangeAdjustMode;
        private System.Windows.Forms.PictureBox pictureBox5;
        private System.Windows.Forms.ComboBox cbZCustomZRangeMode;
        private System.Windows.Forms.NumericUpDown nudZCustomMaxZ;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.NumericUpDown nudZCustomMinZ;
        private System.Windows.Forms.GroupBox groupBox12;
        private System.Windows.Forms.PictureBox pictureBox8;
        private System.Windows.Forms.GroupBox groupBox13;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.NumericUpDown nudZCustomZCustomValue;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.PictureBox pictureBox4;
        private System.Windows.Forms.ComboBox cbSelectZMeaning;
        private System.Windows.Forms.Panel panelCELRange;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.MaskedTextBox tbCustomZValueAsDate;
        private System.Windows.Forms.MaskedTextBox tbZMaxDate;
        private System.Windows.Forms.MaskedTextBox tbZMinDate;
        private System.Windows.Forms.GroupBox gbLayerSelection;
        private System.Windows.Forms.RadioButton rbContribUseAllLayers;
        private System.Windows.Forms.RadioButton rbContribUseOnlyLayersWithOccurrences;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox cbMaskVariables;
        private System.Windows.Forms.RadioButton rbZDUseMeanEnvValues;
        private System.Windows.Forms.Panel panelContribAddOptions;
    }
}
