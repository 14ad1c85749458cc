/*
 * Builds the main window and wires start-up in a set order: the controls are created, the settings
 * are loaded and the work folder checked, the manual extensions listed, the engine made and handed
 * to every panel, then the package and chart menus added and the window size restored. Shown
 * closes the splash and then checks for new versions; FormClosing saves the window state and
 * settings and closes the engine. The static tables are public and shared by other classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// The main window: command reference (left, collapsible), script editor over the output console,
    /// plots over the data panel (right), the working-directory browser, a wait panel, and all the
    /// start-up wiring of the engine, the panels and the settings.
    /// </summary>
    public partial class RWizardMainForm : Form
    {
        /// <summary>R call text without spaces -> "datafile[|filter]" of the data set chosen for it.</summary>
        public static Hashtable DataHashtable = new Hashtable();
        /// <summary>Function name -> RWizardApplicationsFunction (the application catalogue).</summary>
        public static Hashtable AppFunctions = new Hashtable();
        /// <summary>Commands that are run only once per session (ExecuteCommandOnce) and have run.</summary>
        public static List<string> AlreadyExecuted = new List<string>();

        /// <summary>
        /// Set in the constructor; FormClosing calls Close on it.
        /// </summary>
        public RWizardEngine Engine = null;
        /// <summary>
        /// May be null; it is only closed in Shown.
        /// </summary>
        private SplashWindow Splash = null;

        public MenuStrip menuStrip1;
        public ToolStripMenuItem fileToolStripMenuItem;
        public ToolStripMenuItem exitToolStripMenuItem;
        public ToolStripMenuItem viewToolStripMenuItem;
        public ToolStripMenuItem commandReferenceToolStripMenuItem;
        public ToolStripMenuItem dataToolStripMenuItem;
        public ToolStripMenuItem workingDirectoryToolStripMenuItem;
        public ToolStripMenuItem packagesToolStripMenuItem;
        public SplitContainer splitContainer1;
        public SplitContainer splitContainerMain;
        public SplitContainer splitContainerScripts;
        public SplitContainer splitContainerRight;
        public RCommandReference rCommandReference1;
        public RScripts rScripts1;
        public ROutput rOutput1;
        public RGraphicWindow rGraphicWindow1;
        public RDataUserControl rDataUserControl1;
        public RWorkingDirectoryBrowser rWorkingDirectoryBrowser1;
        public Splitter splitterBrowser;
        public Panel panelWait;
        public Label labelWait;
        public Label labelWaitInfo;

        public RWizardMainForm(SplashWindow Splash)
        {
            this.Splash = Splash;
            // Must come first, because every step below assigns to controls this creates; before
            // it they are null.
            InitializeComponent();

            // 1-2: the settings, which build on the start-up folder
            ProgramProperties.ApplicationStartupPath = Application.StartupPath;
            ProgramProperties.Load(false);
            // A failure here is ignored and start-up goes on.
            try { Directory.CreateDirectory(Path.Combine(ProgramProperties.ApplicationStartupPath, "_Config")); } catch (Exception) { }
            // A saved work folder that no longer exists falls back to DataPath, which is kept even
            // when creating it fails.
            if (!Directory.Exists(ProgramProperties.Workfolder))
            {
                ProgramProperties.Workfolder = ProgramProperties.DataPath;
                try { Directory.CreateDirectory(ProgramProperties.Workfolder); } catch (Exception) { }
            }
            // For example C:\data\work becomes C:/data/work before it reaches setWorkingFolder.
            ProgramProperties.Workfolder = ProgramProperties.Workfolder.Replace('\\', '/');

            // 3: the manual extensions (name -> file) and the current one
            LoadManualExtensionList();
            // The Hashtable indexer gives null for a missing key, so the extension is applied when
            // it has no entry or its file exists. It is skipped only when the entry names a
            // missing file, such as the AppData fallback added by LoadManualExtensionList before
            // that file exists.
            object ManExFile = ProgramProperties.ManualExtensions[ProgramProperties.CurrentManualExtension];
            if (ManExFile == null || File.Exists((string)ManExFile))
                ProgramProperties.SetUsedManualExtension(ProgramProperties.CurrentManualExtension, false);

            // 4-7: R, with its output, plots, scripts and working-directory browser
            Engine = new RWizardEngine(ProgramProperties.RPath, rOutput1, ProgramProperties.ScriptFolder);
            Engine.GraphicWindow = rGraphicWindow1;
            Engine.OutputWindow = rOutput1;
            Engine.RScripts1 = rScripts1;
            Engine.RWorkingDirBrowser = rWorkingDirectoryBrowser1;
            Engine.setWorkingFolder(ProgramProperties.Workfolder);
            rGraphicWindow1.Engine = Engine;
            rDataUserControl1.Engine = Engine;
            rWorkingDirectoryBrowser1.Engine = Engine;

            // 8: the script editor
            rScripts1.MainForm = this;
            rScripts1.Engine = Engine;
            rScripts1.ROutput = rOutput1;
            rScripts1.rDataUC = rDataUserControl1;
            rScripts1.RCommandReference = rCommandReference1;
            rScripts1.rGraphicWindow = rGraphicWindow1;
            rScripts1.SetFont(ProgramProperties.FontSize + 1);
            rScripts1.AddNewScript();

            // 9: the command reference
            rCommandReference1.RWizardEngine = Engine;
            rCommandReference1.LoadPackageManuals();

            // 10: the package menu
            AddPackageMenu();

            // 11: the chart menus (RWizardMainForm.GraphMenus.cs)
            AddGraphicMenus();

            // A saved width or height of 0 opens the window maximized, as WindowStyleFill does.
            if (!ProgramProperties.WindowStyleFill && ProgramProperties.WindowSizeX > 0 && ProgramProperties.WindowSizeY > 0)
                Size = new Size(ProgramProperties.WindowSizeX, ProgramProperties.WindowSizeY);
            else
                WindowState = FormWindowState.Maximized;

            // Handlers run in the order added, so the splash closes before the version check can
            // show its message box.
            Shown += new EventHandler(RWizardMainForm_Shown);
            Shown += (s, e) => CheckForNewVersions();
            FormClosing += new FormClosingEventHandler(RWizardMainForm_FormClosing);
        }

        /// <summary>Adds the package menu (RWizardMainForm.Packages.cs, with RPackages).</summary>
        partial void AddPackageMenu();

        /// <summary>Adds the chart menus and checks for new versions (RWizardMainForm.GraphMenus.cs).</summary>
        partial void AddGraphicMenus();
        /// <summary>
        /// Partial methods: when no part implements one, its call in the constructor compiles to
        /// nothing.
        /// </summary>
        partial void CheckForNewVersions();

        /// <summary>
        /// Fills ProgramProperties.ManualExtensions from the files in ManualExtensionsFolder (name = file name
        /// without extension). The current extension always gets an entry (a file in AppData when it has none),
        /// so that saving it has a file to write.
        /// </summary>
        private void LoadManualExtensionList()
        {
            // Errors while listing the folder are ignored, which can leave the list partial or
            // empty.
            try
            {
                // Names collide across extensions: a.mex and a.txt both map to "a", and the later
                // file wins.
                if (Directory.Exists(ProgramProperties.ManualExtensionsFolder))
                    foreach (string f in Directory.GetFiles(ProgramProperties.ManualExtensionsFolder))
                        ProgramProperties.ManualExtensions[Path.GetFileNameWithoutExtension(f)] = f;
            }
            catch (Exception) { }
            string Current = ProgramProperties.CurrentManualExtension;
            // "" and "_default" get no fallback file.
            if (Current != "" && Current != "_default" && ProgramProperties.ManualExtensions[Current] == null)
                ProgramProperties.ManualExtensions[Current] = Path.Combine(ProgramProperties.AppDataPath, Current + ".mex");
        }

        private void RWizardMainForm_Shown(object sender, EventArgs e)
        {
            // The splash may already be closed and disposed.
            if (Splash != null && !Splash.IsDisposed)
            {
                Splash.Temporizador.Stop();
                Splash.Close();
            }
        }

        private void RWizardMainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The size is stored only in the Normal state, so a maximized or minimized window does
            // not overwrite the restored size.
            ProgramProperties.WindowStyleFill = WindowState == FormWindowState.Maximized;
            if (WindowState == FormWindowState.Normal)
            {
                ProgramProperties.WindowSizeX = Width;
                ProgramProperties.WindowSizeY = Height;
            }
            // A save error is shown but closing goes on, and the engine is still closed.
            try
            {
                ProgramProperties.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            Engine.Close();
        }

        #region wait panel

        public void ShowWait()
        {
            // Centred in the client area: for 1200×760 with the 320×80 panel the location is (440,
            // 340).
            panelWait.Location = new Point((ClientSize.Width - panelWait.Width) / 2, (ClientSize.Height - panelWait.Height) / 2);
            panelWait.Visible = true;
            // Lifts the panel above the docked split containers it overlaps.
            panelWait.BringToFront();
            Cursor = Cursors.WaitCursor;
            // Lets the panel paint before the caller's work blocks the UI thread.
            Application.DoEvents();
        }

        public void HideWait()
        {
            // Clears the text so the next ShowWait does not show stale info.
            labelWaitInfo.Text = "";
            panelWait.Visible = false;
            Cursor = Cursors.Default;
            Application.DoEvents();
        }

        public void SetWaitInfo(string Info)
        {
            labelWaitInfo.Text = Info;
            Application.DoEvents();
        }

        #endregion

        #region view

        /// <summary>Shows or hides the data panel below the plots.</summary>
        public void toolStripButtonShowHideData_Click(object sender, EventArgs e)
        {
            // The variables are refreshed only when the panel is opened, not when it is collapsed.
            splitContainerRight.Panel2Collapsed = !splitContainerRight.Panel2Collapsed;
            dataToolStripMenuItem.Checked = !splitContainerRight.Panel2Collapsed;
            if (!splitContainerRight.Panel2Collapsed) rDataUserControl1.RefreshVariables();
        }

        private void workingDirectoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The browser and its splitter are shown and hidden together.
            bool Show = !rWorkingDirectoryBrowser1.Visible;
            rWorkingDirectoryBrowser1.Visible = Show;
            splitterBrowser.Visible = Show;
            workingDirectoryToolStripMenuItem.Checked = Show;
            if (Show) rWorkingDirectoryBrowser1.UpdateList();
        }

        private void commandReferenceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Runs on every toggle, including when the reference is being hidden.
            rCommandReference1.LoadPackageManuals();
            splitContainer1.Panel1Collapsed = !splitContainer1.Panel1Collapsed;
            commandReferenceToolStripMenuItem.Checked = !splitContainer1.Panel1Collapsed;
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Docking follows reverse z-order, so the controls added last dock first: the menu strip
        /// takes the top edge, then the browser and its splitter the right edge, and
        /// splitContainer1 fills the rest. The undocked wait panel, added first, stays on top. The
        /// splitter distances are set only after the client size and layout are done, so they fit
        /// the sized containers.
        /// </summary>
        private void InitializeComponent()
        {
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem("&File");
            exitToolStripMenuItem = new ToolStripMenuItem("E&xit");
            viewToolStripMenuItem = new ToolStripMenuItem("&View");
            commandReferenceToolStripMenuItem = new ToolStripMenuItem("Command reference");
            dataToolStripMenuItem = new ToolStripMenuItem("Data");
            workingDirectoryToolStripMenuItem = new ToolStripMenuItem("Working directory");
            packagesToolStripMenuItem = new ToolStripMenuItem("&Packages");
            splitContainer1 = new SplitContainer();
            splitContainerMain = new SplitContainer();
            splitContainerScripts = new SplitContainer();
            splitContainerRight = new SplitContainer();
            rCommandReference1 = new RCommandReference();
            rScripts1 = new RScripts();
            rOutput1 = new ROutput();
            rGraphicWindow1 = new RGraphicWindow();
            rDataUserControl1 = new RDataUserControl();
            rWorkingDirectoryBrowser1 = new RWorkingDirectoryBrowser();
            splitterBrowser = new Splitter();
            panelWait = new Panel();
            labelWait = new Label();
            labelWaitInfo = new Label();
            SuspendLayout();

            exitToolStripMenuItem.Click += new EventHandler(exitToolStripMenuItem_Click);
            fileToolStripMenuItem.DropDownItems.Add(exitToolStripMenuItem);
            commandReferenceToolStripMenuItem.Click += new EventHandler(commandReferenceToolStripMenuItem_Click);
            dataToolStripMenuItem.Click += new EventHandler(toolStripButtonShowHideData_Click);
            workingDirectoryToolStripMenuItem.Click += new EventHandler(workingDirectoryToolStripMenuItem_Click);
            viewToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { commandReferenceToolStripMenuItem, dataToolStripMenuItem, workingDirectoryToolStripMenuItem });
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, viewToolStripMenuItem, packagesToolStripMenuItem });
            menuStrip1.Dock = DockStyle.Top;

            // working-directory browser: right edge, hidden until the menu shows it
            rWorkingDirectoryBrowser1.Dock = DockStyle.Right;
            rWorkingDirectoryBrowser1.Width = 260;
            rWorkingDirectoryBrowser1.Visible = false;
            splitterBrowser.Dock = DockStyle.Right;
            splitterBrowser.Visible = false;

            // left: command reference | rest
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Panel1.Controls.Add(rCommandReference1);
            rCommandReference1.Dock = DockStyle.Fill;
            splitContainer1.Panel2.Controls.Add(splitContainerMain);
            splitContainer1.Panel1Collapsed = true;

            // scripts and output | plots and data
            splitContainerMain.Dock = DockStyle.Fill;
            splitContainerMain.Panel1.Controls.Add(splitContainerScripts);
            splitContainerMain.Panel2.Controls.Add(splitContainerRight);

            splitContainerScripts.Dock = DockStyle.Fill;
            splitContainerScripts.Orientation = Orientation.Horizontal;
            rScripts1.Dock = DockStyle.Fill;
            rOutput1.Dock = DockStyle.Fill;
            splitContainerScripts.Panel1.Controls.Add(rScripts1);
            splitContainerScripts.Panel2.Controls.Add(rOutput1);

            splitContainerRight.Dock = DockStyle.Fill;
            splitContainerRight.Orientation = Orientation.Horizontal;
            rGraphicWindow1.Dock = DockStyle.Fill;
            rDataUserControl1.Dock = DockStyle.Fill;
            splitContainerRight.Panel1.Controls.Add(rGraphicWindow1);
            splitContainerRight.Panel2.Controls.Add(rDataUserControl1);
            splitContainerRight.Panel2Collapsed = true;

            // wait panel, floating on top
            panelWait.Size = new Size(320, 80);
            panelWait.BorderStyle = BorderStyle.FixedSingle;
            panelWait.BackColor = Color.LightYellow;
            panelWait.Visible = false;
            labelWait.Text = "Please wait ...";
            labelWait.Font = new Font("Arial", 10F, FontStyle.Bold);
            labelWait.Dock = DockStyle.Top;
            labelWait.Height = 36;
            labelWait.TextAlign = ContentAlignment.MiddleCenter;
            labelWaitInfo.Dock = DockStyle.Fill;
            labelWaitInfo.TextAlign = ContentAlignment.MiddleCenter;
            panelWait.Controls.Add(labelWaitInfo);
            panelWait.Controls.Add(labelWait);

            Controls.Add(panelWait);
            Controls.Add(splitContainer1);
            Controls.Add(splitterBrowser);
            Controls.Add(rWorkingDirectoryBrowser1);
            Controls.Add(menuStrip1);
            MainMenuStrip = menuStrip1;
            ClientSize = new Size(1200, 760);
            Name = "RWizardMainForm";
            Text = "RWizard";
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
            PerformLayout();

            splitContainerMain.SplitterDistance = 640;
            splitContainerScripts.SplitterDistance = 380;
            splitContainerRight.SplitterDistance = 420;
        }
    }
}
