namespace ModestRLib.EnvLayer2D
{
    partial class FormEnvLayerForSelectionsViewer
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] {
            "Test1",
            "asdasd"}, 0);
            System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem("Test2", 0);
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormEnvLayerForSelectionsViewer));
            this.lvSelecciones = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.imagelistTree = new System.Windows.Forms.ImageList(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.btExport = new System.Windows.Forms.Button();
            this.btShowonMap = new System.Windows.Forms.Button();
            this.panelBottom = new System.Windows.Forms.Panel();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enabledShowSelection = new System.Windows.Forms.ToolStripMenuItem();
            this.regionDataMapBackgroundColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.regionDensityMapBackgroundColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changeLegendFontSizeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tSCBoxFontSize = new System.Windows.Forms.ToolStripComboBox();
            this.btClose = new System.Windows.Forms.Button();
            this.tabControlFullDataMap = new System.Windows.Forms.TabControl();
            this.tabPageFullDataMap = new System.Windows.Forms.TabPage();
            this.pictureBoxFullDataMap = new System.Windows.Forms.PictureBox();
            this.tabPageRegionDataMap = new System.Windows.Forms.TabPage();
            this.pictureBoxRegionDataMap = new System.Windows.Forms.PictureBox();
            this.tabPageRegionPresenceMap = new System.Windows.Forms.TabPage();
            this.pictureBoxPresence = new System.Windows.Forms.PictureBox();
            this.tabPageRegionDensity = new System.Windows.Forms.TabPage();
            this.pictureBoxDensity = new System.Windows.Forms.PictureBox();
            this.panelList = new System.Windows.Forms.Panel();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.colorDialog1 = new System.Windows.Forms.ColorDialog();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.regionPresenceMapColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.regionPresenceMapBackgroundColorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panelBottom.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.tabControlFullDataMap.SuspendLayout();
            this.tabPageFullDataMap.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxFullDataMap)).BeginInit();
            this.tabPageRegionDataMap.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxRegionDataMap)).BeginInit();
            this.tabPageRegionPresenceMap.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPresence)).BeginInit();
            this.tabPageRegionDensity.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDensity)).BeginInit();
            this.panelList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lvSelecciones
            // 
            this.lvSelecciones.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.lvSelecciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvSelecciones.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lvSelecciones.FullRowSelect = true;
            this.lvSelecciones.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvSelecciones.HideSelection = false;
            listViewItem1.StateImageIndex = 0;
            listViewItem2.StateImageIndex = 0;
            this.lvSelecciones.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1,
            listViewItem2});
            this.lvSelecciones.Location = new System.Drawing.Point(4, 4);
            this.lvSelecciones.MultiSelect = false;
            this.lvSelecciones.Name = "lvSelecciones";
            this.lvSelecciones.ShowItemToolTips = true;
            this.lvSelecciones.Size = new System.Drawing.Size(281, 185);
            this.lvSelecciones.SmallImageList = this.imagelistTree;
            this.lvSelecciones.TabIndex = 2;
            this.lvSelecciones.UseCompatibleStateImageBehavior = false;
            this.lvSelecciones.View = System.Windows.Forms.View.Details;
            this.lvSelecciones.SelectedIndexChanged += new System.EventHandler(this.lvSelecciones_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Areas (Shapes)";
            this.columnHeader1.Width = 335;
            // 
            // imagelistTree
            // 
            // The image strip is not shipped (Mono cannot serialise an ImageListStreamer): 16 blank placeholders instead.
            System.Windows.Forms.ImageListStreamer imagelistTreeStream = resources.GetObject("imagelistTree.ImageStream") as System.Windows.Forms.ImageListStreamer;
            if (imagelistTreeStream != null) this.imagelistTree.ImageStream = imagelistTreeStream;
            else for (int iImage = 0; iImage < 16; iImage++) this.imagelistTree.Images.Add(new System.Drawing.Bitmap(16, 16));
            this.imagelistTree.TransparentColor = System.Drawing.Color.Transparent;
            this.imagelistTree.Images.SetKeyName(0, "shape_polygon.ico");
            this.imagelistTree.Images.SetKeyName(1, "BuscarFiltrar005.ico");
            this.imagelistTree.Images.SetKeyName(2, "BuscarFiltrar037.ico");
            this.imagelistTree.Images.SetKeyName(3, "Directorio084.ico");
            this.imagelistTree.Images.SetKeyName(4, "Directorio003.ico");
            this.imagelistTree.Images.SetKeyName(5, "Aprovisionamiento173.ico");
            this.imagelistTree.Images.SetKeyName(6, "Aprovisionamiento169.ico");
            this.imagelistTree.Images.SetKeyName(7, "Aprovisionamiento170.ico");
            this.imagelistTree.Images.SetKeyName(8, "Aprovisionamiento171.ico");
            this.imagelistTree.Images.SetKeyName(9, "Aprovisionamiento174.ico");
            this.imagelistTree.Images.SetKeyName(10, "BaseDatos016.ico");
            this.imagelistTree.Images.SetKeyName(11, "Usuario009.ico");
            this.imagelistTree.Images.SetKeyName(12, "BuscarFiltrar003.ico");
            this.imagelistTree.Images.SetKeyName(13, "ConMapa.ico");
            this.imagelistTree.Images.SetKeyName(14, "NoMap.bmp");
            this.imagelistTree.Images.SetKeyName(15, "blanck.ico");
            // 
            // btExport
            // 
            this.btExport.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btExport.Image = ((System.Drawing.Image)(resources.GetObject("btExport.Image")));
            this.btExport.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btExport.Location = new System.Drawing.Point(597, 3);
            this.btExport.Name = "btExport";
            this.btExport.Size = new System.Drawing.Size(72, 28);
            this.btExport.TabIndex = 3;
            this.btExport.Text = "Export";
            this.btExport.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btExport, "Generates and exports data and density maps \r\nfor every region (shape) to a folder\r\nas images.");
            this.btExport.UseVisualStyleBackColor = true;
            this.btExport.Click += new System.EventHandler(this.btExport_Click);
            // 
            // btShowonMap
            // 
            this.btShowonMap.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btShowonMap.Image = ((System.Drawing.Image)(resources.GetObject("btShowonMap.Image")));
            this.btShowonMap.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btShowonMap.Location = new System.Drawing.Point(678, 3);
            this.btShowonMap.Name = "btShowonMap";
            this.btShowonMap.Size = new System.Drawing.Size(72, 28);
            this.btShowonMap.TabIndex = 55;
            this.btShowonMap.Text = "Show";
            this.btShowonMap.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.toolTip1.SetToolTip(this.btShowonMap, "Show corresponding data or density map\r\nfrom compounded environmental layer in the world \r\nmap as a raster.");
            this.btShowonMap.UseVisualStyleBackColor = true;
            this.btShowonMap.Click += new System.EventHandler(this.btShowonMap_Click);
            // 
            // panelBottom
            // 
            this.panelBottom.Controls.Add(this.btShowonMap);
            this.panelBottom.Controls.Add(this.menuStrip1);
            this.panelBottom.Controls.Add(this.btExport);
            this.panelBottom.Controls.Add(this.btClose);
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.Location = new System.Drawing.Point(0, 197);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Size = new System.Drawing.Size(833, 35);
            this.panelBottom.TabIndex = 7;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.Left;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.optionsToolStripMenuItem});
            this.menuStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(159, 35);
            this.menuStrip1.TabIndex = 54;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.enabledShowSelection,
            this.regionDataMapBackgroundColorToolStripMenuItem,
            this.regionPresenceMapBackgroundColorToolStripMenuItem,
            this.regionPresenceMapColorToolStripMenuItem,
            this.regionDensityMapBackgroundColorToolStripMenuItem,
            this.changeLegendFontSizeToolStripMenuItem});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(61, 19);
            this.optionsToolStripMenuItem.Text = "Options";
            // 
            // enabledShowSelection
            // 
            this.enabledShowSelection.Checked = true;
            this.enabledShowSelection.CheckState = System.Windows.Forms.CheckState.Checked;
            this.enabledShowSelection.Name = "enabledShowSelection";
            this.enabledShowSelection.Size = new System.Drawing.Size(276, 22);
            this.enabledShowSelection.Text = "Highlight selection in map";
            this.enabledShowSelection.Click += new System.EventHandler(this.enabledShowSelection_Click);
            // 
            // regionDataMapBackgroundColorToolStripMenuItem
            // 
            this.regionDataMapBackgroundColorToolStripMenuItem.Name = "regionDataMapBackgroundColorToolStripMenuItem";
            this.regionDataMapBackgroundColorToolStripMenuItem.Size = new System.Drawing.Size(276, 22);
            this.regionDataMapBackgroundColorToolStripMenuItem.Text = "Region data map background color";
            this.regionDataMapBackgroundColorToolStripMenuItem.Click += new System.EventHandler(this.regionDataMapBackgroundColorToolStripMenuItem_Click);
            // 
            // regionDensityMapBackgroundColorToolStripMenuItem
            // 
            this.regionDensityMapBackgroundColorToolStripMenuItem.Name = "regionDensityMapBackgroundColorToolStripMenuItem";
            this.regionDensityMapBackgroundColorToolStripMenuItem.Size = new System.Drawing.Size(276, 22);
            this.regionDensityMapBackgroundColorToolStripMenuItem.Text = "Region density map background color";
            this.regionDensityMapBackgroundColorToolStripMenuItem.Click += new System.EventHandler(this.regionDensityMapBackgroundColorToolStripMenuItem_Click);
            // 
            // changeLegendFontSizeToolStripMenuItem
            // 
            this.changeLegendFontSizeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tSCBoxFontSize});
            this.changeLegendFontSizeToolStripMenuItem.Name = "changeLegendFontSizeToolStripMenuItem";
            this.changeLegendFontSizeToolStripMenuItem.Size = new System.Drawing.Size(276, 22);
            this.changeLegendFontSizeToolStripMenuItem.Text = "Change legend font size";
            this.changeLegendFontSizeToolStripMenuItem.Click += new System.EventHandler(this.changeLegendFontSizeToolStripMenuItem_Click);
            // 
            // tSCBoxFontSize
            // 
            this.tSCBoxFontSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.tSCBoxFontSize.Name = "tSCBoxFontSize";
            this.tSCBoxFontSize.Size = new System.Drawing.Size(121, 23);
            this.tSCBoxFontSize.SelectedIndexChanged += new System.EventHandler(this.tSCBoxFontSize_SelectedIndexChanged);
            // 
            // btClose
            // 
            this.btClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btClose.Image = ((System.Drawing.Image)(resources.GetObject("btClose.Image")));
            this.btClose.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btClose.Location = new System.Drawing.Point(765, 3);
            this.btClose.Name = "btClose";
            this.btClose.Size = new System.Drawing.Size(64, 28);
            this.btClose.TabIndex = 1;
            this.btClose.Text = "Close";
            this.btClose.UseVisualStyleBackColor = true;
            this.btClose.Click += new System.EventHandler(this.btClose_Click);
            // 
            // tabControlFullDataMap
            // 
            this.tabControlFullDataMap.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            this.tabControlFullDataMap.Controls.Add(this.tabPageFullDataMap);
            this.tabControlFullDataMap.Controls.Add(this.tabPageRegionDataMap);
            this.tabControlFullDataMap.Controls.Add(this.tabPageRegionPresenceMap);
            this.tabControlFullDataMap.Controls.Add(this.tabPageRegionDensity);
            this.tabControlFullDataMap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlFullDataMap.Location = new System.Drawing.Point(0, 0);
            this.tabControlFullDataMap.Multiline = true;
            this.tabControlFullDataMap.Name = "tabControlFullDataMap";
            this.tabControlFullDataMap.SelectedIndex = 0;
            this.tabControlFullDataMap.Size = new System.Drawing.Size(532, 193);
            this.tabControlFullDataMap.TabIndex = 63;
            this.tabControlFullDataMap.SelectedIndexChanged += new System.EventHandler(this.tabControlFullDataMap_SelectedIndexChanged);
            this.tabControlFullDataMap.Selecting += new System.Windows.Forms.TabControlCancelEventHandler(this.tabControlFullDataMap_Selecting);
            // 
            // tabPageFullDataMap
            // 
            this.tabPageFullDataMap.BackColor = System.Drawing.Color.White;
            this.tabPageFullDataMap.Controls.Add(this.pictureBoxFullDataMap);
            this.tabPageFullDataMap.Location = new System.Drawing.Point(4, 25);
            this.tabPageFullDataMap.Name = "tabPageFullDataMap";
            this.tabPageFullDataMap.Size = new System.Drawing.Size(524, 164);
            this.tabPageFullDataMap.TabIndex = 2;
            this.tabPageFullDataMap.Text = "Full Layer Data map";
            // 
            // pictureBoxFullDataMap
            // 
            this.pictureBoxFullDataMap.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxFullDataMap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBoxFullDataMap.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxFullDataMap.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBoxFullDataMap.Name = "pictureBoxFullDataMap";
            this.pictureBoxFullDataMap.Size = new System.Drawing.Size(524, 164);
            this.pictureBoxFullDataMap.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxFullDataMap.TabIndex = 1;
            this.pictureBoxFullDataMap.TabStop = false;
            // 
            // tabPageRegionDataMap
            // 
            this.tabPageRegionDataMap.BackColor = System.Drawing.Color.White;
            this.tabPageRegionDataMap.Controls.Add(this.pictureBoxRegionDataMap);
            this.tabPageRegionDataMap.Location = new System.Drawing.Point(4, 25);
            this.tabPageRegionDataMap.Name = "tabPageRegionDataMap";
            this.tabPageRegionDataMap.Size = new System.Drawing.Size(524, 484);
            this.tabPageRegionDataMap.TabIndex = 5;
            this.tabPageRegionDataMap.Text = "Region data map";
            // 
            // pictureBoxRegionDataMap
            // 
            this.pictureBoxRegionDataMap.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxRegionDataMap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBoxRegionDataMap.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxRegionDataMap.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBoxRegionDataMap.Name = "pictureBoxRegionDataMap";
            this.pictureBoxRegionDataMap.Size = new System.Drawing.Size(524, 484);
            this.pictureBoxRegionDataMap.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxRegionDataMap.TabIndex = 2;
            this.pictureBoxRegionDataMap.TabStop = false;
            // 
            // tabPageRegionPresenceMap
            // 
            this.tabPageRegionPresenceMap.Controls.Add(this.pictureBoxPresence);
            this.tabPageRegionPresenceMap.Location = new System.Drawing.Point(4, 25);
            this.tabPageRegionPresenceMap.Margin = new System.Windows.Forms.Padding(0);
            this.tabPageRegionPresenceMap.Name = "tabPageRegionPresenceMap";
            this.tabPageRegionPresenceMap.Size = new System.Drawing.Size(524, 484);
            this.tabPageRegionPresenceMap.TabIndex = 6;
            this.tabPageRegionPresenceMap.Text = "Region Presence Map";
            this.tabPageRegionPresenceMap.UseVisualStyleBackColor = true;
            // 
            // pictureBoxPresence
            // 
            this.pictureBoxPresence.BackColor = System.Drawing.Color.White;
            this.pictureBoxPresence.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxPresence.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBoxPresence.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxPresence.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBoxPresence.Name = "pictureBoxPresence";
            this.pictureBoxPresence.Size = new System.Drawing.Size(524, 484);
            this.pictureBoxPresence.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxPresence.TabIndex = 3;
            this.pictureBoxPresence.TabStop = false;
            // 
            // tabPageRegionDensity
            // 
            this.tabPageRegionDensity.BackColor = System.Drawing.Color.White;
            this.tabPageRegionDensity.Controls.Add(this.pictureBoxDensity);
            this.tabPageRegionDensity.Location = new System.Drawing.Point(4, 25);
            this.tabPageRegionDensity.Name = "tabPageRegionDensity";
            this.tabPageRegionDensity.Size = new System.Drawing.Size(524, 484);
            this.tabPageRegionDensity.TabIndex = 4;
            this.tabPageRegionDensity.Text = "Region density Map";
            // 
            // pictureBoxDensity
            // 
            this.pictureBoxDensity.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxDensity.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBoxDensity.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxDensity.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBoxDensity.Name = "pictureBoxDensity";
            this.pictureBoxDensity.Size = new System.Drawing.Size(524, 484);
            this.pictureBoxDensity.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxDensity.TabIndex = 2;
            this.pictureBoxDensity.TabStop = false;
            // 
            // panelList
            // 
            this.panelList.Controls.Add(this.lvSelecciones);
            this.panelList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelList.Location = new System.Drawing.Point(0, 0);
            this.panelList.Name = "panelList";
            this.panelList.Padding = new System.Windows.Forms.Padding(4);
            this.panelList.Size = new System.Drawing.Size(289, 193);
            this.panelList.TabIndex = 2;
            // 
            // splitContainer1
            // 
            this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.panelList);
            this.splitContainer1.Panel1MinSize = 200;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.tabControlFullDataMap);
            this.splitContainer1.Panel2MinSize = 400;
            this.splitContainer1.Size = new System.Drawing.Size(833, 197);
            this.splitContainer1.SplitterDistance = 293;
            this.splitContainer1.TabIndex = 64;
            this.splitContainer1.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitContainer1_SplitterMoved);
            // 
            // regionPresenceMapColorToolStripMenuItem
            // 
            this.regionPresenceMapColorToolStripMenuItem.Name = "regionPresenceMapColorToolStripMenuItem";
            this.regionPresenceMapColorToolStripMenuItem.Size = new System.Drawing.Size(285, 22);
            this.regionPresenceMapColorToolStripMenuItem.Text = "Region presence color";
            this.regionPresenceMapColorToolStripMenuItem.Click += new System.EventHandler(this.regionPresenceMapColorToolStripMenuItem_Click);
            // 
            // regionPresenceMapBackgroundColorToolStripMenuItem
            // 
            this.regionPresenceMapBackgroundColorToolStripMenuItem.Name = "regionPresenceMapBackgroundColorToolStripMenuItem";
            this.regionPresenceMapBackgroundColorToolStripMenuItem.Size = new System.Drawing.Size(285, 22);
            this.regionPresenceMapBackgroundColorToolStripMenuItem.Text = "Region presence map background color";
            this.regionPresenceMapBackgroundColorToolStripMenuItem.Click += new System.EventHandler(this.regionPresenceMapBackgroundColorToolStripMenuItem_Click);
            // 
            // FormEnvLayerForSelectionsViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(833, 232);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.panelBottom);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(811, 233);
            this.Name = "FormEnvLayerForSelectionsViewer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Polar compounded environmental layer regions viewer";
            this.Resize += new System.EventHandler(this.FormEnvLayerForSelectionsViewer_Resize);
            this.panelBottom.ResumeLayout(false);
            this.panelBottom.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.tabControlFullDataMap.ResumeLayout(false);
            this.tabPageFullDataMap.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxFullDataMap)).EndInit();
            this.tabPageRegionDataMap.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxRegionDataMap)).EndInit();
            this.tabPageRegionPresenceMap.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPresence)).EndInit();
            this.tabPageRegionDensity.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxDensity)).EndInit();
            this.panelList.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button btClose;
        private System.Windows.Forms.ListView lvSelecciones;
        private System.Windows.Forms.ImageList imagelistTree;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Panel panelBottom;
        private System.Windows.Forms.TabControl tabControlFullDataMap;
        private System.Windows.Forms.TabPage tabPageFullDataMap;
        private System.Windows.Forms.PictureBox pictureBoxFullDataMap;
        private System.Windows.Forms.TabPage tabPageRegionDensity;
        private System.Windows.Forms.PictureBox pictureBoxDensity;
        private System.Windows.Forms.Button btExport;
        private System.Windows.Forms.TabPage tabPageRegionDataMap;
        private System.Windows.Forms.PictureBox pictureBoxRegionDataMap;
        private System.Windows.Forms.Panel panelList;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enabledShowSelection;
        private System.Windows.Forms.Button btShowonMap;
        private System.Windows.Forms.ToolStripMenuItem regionDataMapBackgroundColorToolStripMenuItem;
        private System.Windows.Forms.ColorDialog colorDialog1;
        private System.Windows.Forms.ToolStripMenuItem regionDensityMapBackgroundColorToolStripMenuItem;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ToolStripMenuItem changeLegendFontSizeToolStripMenuItem;
        private System.Windows.Forms.ToolStripComboBox tSCBoxFontSize;
        private System.Windows.Forms.TabPage tabPageRegionPresenceMap;
        private System.Windows.Forms.PictureBox pictureBoxPresence;
        private System.Windows.Forms.ToolStripMenuItem regionPresenceMapBackgroundColorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem regionPresenceMapColorToolStripMenuItem;
    }
}
