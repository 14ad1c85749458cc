using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Schema;


namespace RWizard
{
    /// <summary>
    /// This is the R Scripts window.  Scripts are edited in tabs.
    /// On the right of the editor is the parse tree.  One can switch between the parse tree and a
    /// summary of the functions in the program.
    /// 
    /// The toolbar creates, closes, loads and saves scripts, undoes and redoes edits, searches and
    /// replaces, selects all text and executes the script.  The evaluation method is chosen in the
    /// combo box on the right of the toolbar.
    /// 
    /// </summary>
    public partial class RScripts : UserControl
    {
        public SplitContainer splitContainer2;
        private TabControl tabControlScripts;
        private Panel panelParseTreePanel;
        private Panel panelUp;
        private Label labelFunctions;
        private TreeView treeViewParseTree;
        private Panel panel1;
        private ToolStripButton toolStripButtonNewScript;
        private ToolStripButton toolStripButtonLoadScript;
        private ToolStripButton toolStripButtonSaveScript;
        private ToolStripButton toolStripButtonSaveScriptAs;
        public ToolStripButton toolStripButtonUndo;
        public ToolStripButton toolStripButtonRedo;
        public ToolStripButton toolStripButtonSearchReplace;
        private ToolStripButton toolStripButtonCommandoRef;
        private ToolStripButton toolStripButtonShowHideParseTree;
        private ToolStripButton toolStripButtonShowHideData;
        public ToolStripButton toolStripButtonSelectAll;
        private ToolStripButton toolStripButtonExe;
        public ToolStrip toolStrip2;
        public ToolStripComboBox toolStripComboBoxEvalMethod;
        private ToolStripLabel toolStripLabel1;
        private ToolStripLabel toolStripLabel2;
        private ToolStripLabel toolStripLabel3;
        private ToolStripButton toolStripButtonClose;
        private ToolStripLabel toolStripLabel4;
        private ToolStripLabel toolStripLabel5;
        private ToolStripLabel toolStripLabel6;
        private TreeView treeViewRParser;
        private TreeView treeViewRParseFns;
        private ToolStripButton toolStripButtonShowHideWorkingDirectoryBrowsesr;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RScripts));
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.tabControlScripts = new System.Windows.Forms.TabControl();
            this.panelParseTreePanel = new System.Windows.Forms.Panel();
            this.treeViewRParser = new System.Windows.Forms.TreeView();
            this.panelUp = new System.Windows.Forms.Panel();
            this.labelFunctions = new System.Windows.Forms.Label();
            this.treeViewParseTree = new System.Windows.Forms.TreeView();
            this.treeViewRParseFns = new System.Windows.Forms.TreeView();
            this.panel1 = new System.Windows.Forms.Panel();
            this.toolStrip2 = new System.Windows.Forms.ToolStrip();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripLabel2 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonNewScript = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonClose = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonLoadScript = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSaveScript = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSaveScriptAs = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonUndo = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonRedo = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel6 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonSearchReplace = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel3 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonSelectAll = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonExe = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel4 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonCommandoRef = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonShowHideParseTree = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonShowHideData = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr = new System.Windows.Forms.ToolStripButton();
            this.toolStripLabel5 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripComboBoxEvalMethod = new System.Windows.Forms.ToolStripComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.panelParseTreePanel.SuspendLayout();
            this.panelUp.SuspendLayout();
            this.toolStrip2.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer2
            // 
            this.splitContainer2.BackColor = System.Drawing.Color.LightGray;
            this.splitContainer2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 25);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.BackColor = System.Drawing.Color.White;
            this.splitContainer2.Panel1.Controls.Add(this.tabControlScripts);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.BackColor = System.Drawing.Color.LightGray;
            this.splitContainer2.Panel2.Controls.Add(this.panelParseTreePanel);
            this.splitContainer2.Panel2.Controls.Add(this.panel1);
            this.splitContainer2.Panel2.MouseEnter += new System.EventHandler(this.splitContainer2_Panel2_MouseEnter);
            this.splitContainer2.Panel2MinSize = 108;
            this.splitContainer2.Size = new System.Drawing.Size(766, 499);
            this.splitContainer2.SplitterDistance = 654;
            this.splitContainer2.TabIndex = 14;
            this.splitContainer2.Resize += new System.EventHandler(this.splitContainer2_Resize);
            // 
            // tabControlScripts
            // 
            this.tabControlScripts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlScripts.Location = new System.Drawing.Point(0, 0);
            this.tabControlScripts.Name = "tabControlScripts";
            this.tabControlScripts.SelectedIndex = 0;
            this.tabControlScripts.Size = new System.Drawing.Size(652, 497);
            this.tabControlScripts.TabIndex = 11;
            this.tabControlScripts.SelectedIndexChanged += new System.EventHandler(this.tabControlScripts_SelectedIndexChanged_1);
            this.tabControlScripts.MouseDown += new MouseEventHandler(tabControlScripts_MouseDown);
            // 
            // panelParseTreePanel
            // 
            this.panelParseTreePanel.BackColor = System.Drawing.Color.LightGray;
            this.panelParseTreePanel.Controls.Add(this.treeViewRParser);
            this.panelParseTreePanel.Controls.Add(this.panelUp);
            this.panelParseTreePanel.Controls.Add(this.treeViewParseTree);
            this.panelParseTreePanel.Controls.Add(this.treeViewRParseFns);
            this.panelParseTreePanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelParseTreePanel.Location = new System.Drawing.Point(0, 2);
            this.panelParseTreePanel.Name = "panelParseTreePanel";
            this.panelParseTreePanel.Size = new System.Drawing.Size(106, 495);
            this.panelParseTreePanel.TabIndex = 20;
            // 
            // treeViewRParser
            // 
            this.treeViewRParser.BackColor = System.Drawing.Color.White;
            this.treeViewRParser.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeViewRParser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewRParser.Location = new System.Drawing.Point(0, 18);
            this.treeViewRParser.Name = "treeViewRParser";
            this.treeViewRParser.Size = new System.Drawing.Size(106, 477);
            this.treeViewRParser.TabIndex = 19;
            this.treeViewRParser.Visible = false;
            this.treeViewRParser.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.TV2_NodeMouseClick);
            this.treeViewRParser.MouseEnter += new System.EventHandler(this.treeViewRParser_MouseEnter);
            // 
            // panelUp
            // 
            this.panelUp.BackColor = System.Drawing.Color.LightGray;
            this.panelUp.Controls.Add(this.labelFunctions);
            this.panelUp.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelUp.Location = new System.Drawing.Point(0, 0);
            this.panelUp.Name = "panelUp";
            this.panelUp.Size = new System.Drawing.Size(106, 18);
            this.panelUp.TabIndex = 18;
            this.panelUp.Visible = false;
            this.panelUp.Resize += new EventHandler(panelUp_Resize);
            // 
            // labelFunctions
            // 
            this.labelFunctions.AutoSize = true;
            this.labelFunctions.Dock = System.Windows.Forms.DockStyle.Left;
            this.labelFunctions.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFunctions.ForeColor = System.Drawing.Color.Black;
            this.labelFunctions.Location = new System.Drawing.Point(0, 0);
            this.labelFunctions.Name = "labelFunctions";
            this.labelFunctions.Size = new System.Drawing.Size(65, 16);
            this.labelFunctions.TabIndex = 15;
            this.labelFunctions.Text = "Functions";
            // 
            // treeViewParseTree
            // 
            this.treeViewParseTree.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.treeViewParseTree.BackColor = System.Drawing.Color.Khaki;
            this.treeViewParseTree.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.treeViewParseTree.Location = new System.Drawing.Point(0, 19);
            this.treeViewParseTree.Name = "treeViewParseTree";
            this.treeViewParseTree.Size = new System.Drawing.Size(106, 476);
            this.treeViewParseTree.TabIndex = 13;
            this.treeViewParseTree.Visible = false;
            this.treeViewParseTree.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeViewParseTree_NodeMouseDoubleClick_1);
            // 
            // treeViewRParseFns
            // 
            this.treeViewRParseFns.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                            | AnchorStyles.Left)
                            | AnchorStyles.Right)));
            this.treeViewRParseFns.BackColor = System.Drawing.Color.White;
            this.treeViewRParseFns.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeViewRParseFns.Location = new System.Drawing.Point(0, 19);
            this.treeViewRParseFns.Name = "treeViewRParseFns";
            this.treeViewRParseFns.Size = new System.Drawing.Size(106, 476);
            this.treeViewRParseFns.TabIndex = 20;
            this.treeViewRParseFns.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewRParseFns_AfterSelect);
            this.treeViewRParseFns.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeViewRParseFns_NodeMouseClick);
            this.treeViewRParseFns.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeViewRParseFns_NodeMouseDoubleClick);
            this.treeViewRParseFns.MouseEnter += new System.EventHandler(this.treeViewRParser_MouseEnter);
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(106, 2);
            this.panel1.TabIndex = 17;
            // 
            // toolStrip2
            // 
            this.toolStrip2.BackColor = System.Drawing.Color.LightGray;
            this.toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this.toolStripLabel2,
            this.toolStripButtonNewScript,
            this.toolStripButtonClose,
            this.toolStripButtonLoadScript,
            this.toolStripButtonSaveScript,
            this.toolStripButtonSaveScriptAs,
            this.toolStripButtonUndo,
            this.toolStripButtonRedo,
            this.toolStripLabel6,
            this.toolStripButtonSearchReplace,
            this.toolStripLabel3,
            this.toolStripButtonSelectAll,
            this.toolStripButtonExe,
            this.toolStripLabel4,
            this.toolStripButtonCommandoRef,
            this.toolStripButtonShowHideParseTree,
            this.toolStripButtonShowHideData,
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr,
            this.toolStripLabel5,
            this.toolStripComboBoxEvalMethod});
            this.toolStrip2.Location = new System.Drawing.Point(0, 0);
            this.toolStrip2.Name = "toolStrip2";
            this.toolStrip2.Size = new System.Drawing.Size(766, 25);
            this.toolStrip2.TabIndex = 15;
            this.toolStrip2.Text = "toolStrip2";
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(57, 22);
            this.toolStripLabel1.Text = "R Scripts";
            // 
            // toolStripLabel2
            // 
            this.toolStripLabel2.Name = "toolStripLabel2";
            this.toolStripLabel2.Size = new System.Drawing.Size(22, 22);
            this.toolStripLabel2.Text = "     ";
            // 
            // toolStripButtonNewScript
            // 
            this.toolStripButtonNewScript.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonNewScript.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonNewScript.Image")));
            this.toolStripButtonNewScript.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonNewScript.Name = "toolStripButtonNewScript";
            this.toolStripButtonNewScript.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonNewScript.Text = "New";
            this.toolStripButtonNewScript.Click += new System.EventHandler(this.toolStripButtonNewScript_Click_1);
            // 
            // toolStripButtonClose
            // 
            this.toolStripButtonClose.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonClose.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonClose.Image")));
            this.toolStripButtonClose.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonClose.Name = "toolStripButtonClose";
            this.toolStripButtonClose.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonClose.Text = "Close script";
            this.toolStripButtonClose.Click += new EventHandler(this.CloseScriptTab_Click);
            // 
            // toolStripButtonLoadScript
            // 
            this.toolStripButtonLoadScript.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonLoadScript.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonLoadScript.Image")));
            this.toolStripButtonLoadScript.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonLoadScript.Name = "toolStripButtonLoadScript";
            this.toolStripButtonLoadScript.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonLoadScript.Text = "Load";
            this.toolStripButtonLoadScript.Click += new System.EventHandler(this.toolStripButtonLoadScript_Click_1);
            // 
            // toolStripButtonSaveScript
            // 
            this.toolStripButtonSaveScript.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSaveScript.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSaveScript.Image")));
            this.toolStripButtonSaveScript.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonSaveScript.Name = "toolStripButtonSaveScript";
            this.toolStripButtonSaveScript.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonSaveScript.Text = "Save";
            this.toolStripButtonSaveScript.Click += new System.EventHandler(this.toolStripButtonSaveScript_Click_1);
            //
            // toolStripButtonSaveScriptAs
            // 
            this.toolStripButtonSaveScriptAs.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSaveScriptAs.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSaveScriptAs.Image")));
            this.toolStripButtonSaveScriptAs.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonSaveScriptAs.Name = "toolStripButtonSaveScriptAs";
            this.toolStripButtonSaveScriptAs.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonSaveScriptAs.Text = "Save As";
            this.toolStripButtonSaveScriptAs.Click += new System.EventHandler(this.toolStripButtonSaveScriptAs_Click_1);
            // 
            // toolStripButtonUndo
            // 
            this.toolStripButtonUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonUndo.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonUndo.Image")));
            this.toolStripButtonUndo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonUndo.Name = "toolStripButtonUndo";
            this.toolStripButtonUndo.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonUndo.Text = "Undo";
            this.toolStripButtonUndo.Click += new System.EventHandler(this.toolStripButtonUndo_Click_1);
            // 
            // toolStripButtonRedo
            // 
            this.toolStripButtonRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRedo.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonRedo.Image")));
            this.toolStripButtonRedo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonRedo.Name = "toolStripButtonRedo";
            this.toolStripButtonRedo.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonRedo.Text = "Redo";
            this.toolStripButtonRedo.Click += new System.EventHandler(this.toolStripButtonRedo_Click_1);
            // 
            // toolStripLabel6
            // 
            this.toolStripLabel6.Name = "toolStripLabel6";
            this.toolStripLabel6.Size = new System.Drawing.Size(16, 22);
            this.toolStripLabel6.Text = "   ";
            // 
            // toolStripButtonSearchReplace
            // 
            this.toolStripButtonSearchReplace.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.toolStripButtonSearchReplace.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSearchReplace.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSearchReplace.Image")));
            this.toolStripButtonSearchReplace.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonSearchReplace.Name = "toolStripButtonSearchReplace";
            this.toolStripButtonSearchReplace.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonSearchReplace.Text = "Find/Replace";
            this.toolStripButtonSearchReplace.Click += new System.EventHandler(this.toolStripButtonSearchReplace_Click_1);
            // 
            // toolStripLabel3
            // 
            this.toolStripLabel3.Name = "toolStripLabel3";
            this.toolStripLabel3.Size = new System.Drawing.Size(16, 22);
            this.toolStripLabel3.Text = "   ";
            // 
            // toolStripButtonSelectAll
            // 
            this.toolStripButtonSelectAll.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSelectAll.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonSelectAll.Image")));
            this.toolStripButtonSelectAll.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonSelectAll.Name = "toolStripButtonSelectAll";
            this.toolStripButtonSelectAll.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonSelectAll.Text = "Select all";
            this.toolStripButtonSelectAll.Click += new System.EventHandler(this.toolStripButtonSelectAll_Click_1);
            // 
            // toolStripButtonExe
            // 
            this.toolStripButtonExe.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonExe.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonExe.Image")));
            this.toolStripButtonExe.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonExe.Name = "toolStripButtonExe";
            this.toolStripButtonExe.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonExe.Text = "Execute Script";
            this.toolStripButtonExe.Click += new System.EventHandler(this.toolStripButtonExe_Click_1);
            // 
            // toolStripLabel4
            // 
            this.toolStripLabel4.Name = "toolStripLabel4";
            this.toolStripLabel4.Size = new System.Drawing.Size(16, 22);
            this.toolStripLabel4.Text = "   ";
            // 
            // toolStripButtonCommandoRef
            // 
            this.toolStripButtonCommandoRef.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCommandoRef.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonCommandoRef.Image")));
            this.toolStripButtonCommandoRef.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonCommandoRef.Name = "toolStripButtonCommandoRef";
            this.toolStripButtonCommandoRef.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonCommandoRef.Text = "Show/hide command search";
            this.toolStripButtonCommandoRef.Click += new System.EventHandler(this.toolStripButtonCommandoRef_Click);
            // 
            // toolStripButtonShowHideParseTree
            // 
            this.toolStripButtonShowHideParseTree.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonShowHideParseTree.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonShowHideParseTree.Image")));
            this.toolStripButtonShowHideParseTree.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonShowHideParseTree.Name = "toolStripButtonShowHideParseTree";
            this.toolStripButtonShowHideParseTree.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonShowHideParseTree.Text = "Show/Hide function tree";
            this.toolStripButtonShowHideParseTree.Click += new System.EventHandler(this.toolStripButtonShowHideParseTree_Click_1);
            // 
            // toolStripButtonShowHideData
            // 
            this.toolStripButtonShowHideData.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonShowHideData.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonShowHideData.Image")));
            this.toolStripButtonShowHideData.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonShowHideData.Name = "toolStripButtonShowHideData";
            this.toolStripButtonShowHideData.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonShowHideData.Text = "Show/Hide data window";
            this.toolStripButtonShowHideData.Click += new System.EventHandler(this.toolStripButtonShowHideData_Click);
            // 
            // toolStripButtonShowHideWorkingDirectoryBrowsesr
            // 
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButtonShowHideWorkingDirectoryBrowsesr.Image")));
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr.Name = "toolStripButtonShowHideWorkingDirectoryBrowsesr";
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr.Size = new System.Drawing.Size(23, 22);
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr.Text = "Show/Hide working directory browser";
            this.toolStripButtonShowHideWorkingDirectoryBrowsesr.Click += new System.EventHandler(this.toolStripButtonShowHideWorkingDirectoryBrowsesr_Click);
            // 
            // toolStripLabel5
            // 
            this.toolStripLabel5.Name = "toolStripLabel5";
            this.toolStripLabel5.Size = new System.Drawing.Size(16, 22);
            this.toolStripLabel5.Text = "   ";
            // 
            // toolStripComboBoxEvalMethod
            // 
            this.toolStripComboBoxEvalMethod.Items.AddRange(new object[] {
            "Parse",
            "Eager",
            "RGui",
            "ScriptMode"});
            this.toolStripComboBoxEvalMethod.Name = "toolStripComboBoxEvalMethod";
            this.toolStripComboBoxEvalMethod.Size = new System.Drawing.Size(80, 25);
            this.toolStripComboBoxEvalMethod.SelectedIndexChanged += new System.EventHandler(this.toolStripComboBoxEvalMethod_SelectedIndexChanged);
            // 
            // RScripts
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LightGray;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.splitContainer2);
            this.Controls.Add(this.toolStrip2);
            this.Name = "RScripts";
            this.Size = new System.Drawing.Size(766, 524);
            this.Resize += new System.EventHandler(this.RScripts_Resize);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.panelParseTreePanel.ResumeLayout(false);
            this.panelUp.ResumeLayout(false);
            this.panelUp.PerformLayout();
            this.toolStrip2.ResumeLayout(false);
            this.toolStrip2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public static bool GraphicFileInCreation = false;
        public static bool SinkInCreation = false;

        public delegate void NewScriptDel(string Path, string Name, string Text);
        public delegate void ShowVIFDialogDel(string VIFCommand);

    }

    internal class AutoExectueScript
    {
        public string Name = "";
        public string Path = "";
        public string Text = "";
    }

    internal class ParseInfoRow
    {
        public int Line1;
        public int Col1;
        public int Line2;
        public int Col2;
        public int ID;
        public int Parent;
        public string Token;
        public bool Terminal;
        public string Text;

        public bool Used = false; // True when assigned to a parent
        public ParseInfoRow(int Line1, int Col1, int Line2, int Col2, int ID, int Parent,
            string Token, bool Terminal, string Text)
        {
            this.Line1 = Line1;
            this.Col1 = Col1;
            this.Line2 = Line2;
            this.Col2 = Col2;
            this.ID = ID;
            this.Parent = Parent;
            this.Token = Token;         // Identify the primitive, such as NUM_CONST
            this.Terminal = Terminal;   // No children
            this.Text = Text;           // Matching text for terminal
        }
        public override string ToString()
        {
            return Line1 + " ID: " + ID + " : " + Token + ":" + ":" + Text + "   PAR: " + Parent;
        }
    }
}
