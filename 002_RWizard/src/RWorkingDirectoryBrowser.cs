/*
 * Shows the contents of the folder in ProgramProperties.Workfolder as a three-column details list
 * and lets the user pick another folder. The constructor builds the toolbar, the path label and
 * the list, and binds UpdateDelegate to UpdateList. UpdateList rereads the folder from scratch
 * each time it runs: on handle creation, after a folder change, or when called through the
 * delegate. Changing the folder writes the new path back to ProgramProperties, passes it to Engine
 * when one is set, and then refills the list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RWizard
{
    /// <summary>
    /// Lists the files of the work folder (ProgramProperties.Workfolder). The engine's folder watcher runs
    /// UpdateDelegate (with Invoke) when a file is created or deleted there.
    /// </summary>
    public class RWorkingDirectoryBrowser : UserControl
    {
        public delegate void Update();
        public Update UpdateDelegate;
        public RWizardEngine Engine = null;

        public ToolStrip toolStrip1;
        public ToolStripLabel toolStripLabel1;
        public ToolStripButton toolStripButtonChangeFolder;
        public Label labelFolder;
        public ListView listViewFiles;

        public RWorkingDirectoryBrowser()
        {
            toolStrip1 = new ToolStrip();
            toolStripLabel1 = new ToolStripLabel();
            toolStripButtonChangeFolder = new ToolStripButton();
            labelFolder = new Label();
            listViewFiles = new ListView();
            SuspendLayout();

            toolStripLabel1.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            toolStripLabel1.Text = "Working directory";
            toolStripButtonChangeFolder.DisplayStyle = ToolStripItemDisplayStyle.Text;
            toolStripButtonChangeFolder.Text = "Change...";
            toolStripButtonChangeFolder.ToolTipText = "Change the working directory";
            toolStripButtonChangeFolder.Click += new EventHandler(toolStripButtonChangeFolder_Click);
            toolStrip1.BackColor = Color.LightGray;
            toolStrip1.Items.AddRange(new ToolStripItem[] { toolStripLabel1, toolStripButtonChangeFolder });
            toolStrip1.Dock = DockStyle.Top;

            labelFolder.Dock = DockStyle.Top;
            labelFolder.Height = 18;
            labelFolder.AutoEllipsis = true;

            listViewFiles.Dock = DockStyle.Fill;
            listViewFiles.View = View.Details;
            listViewFiles.FullRowSelect = true;
            listViewFiles.Columns.Add("Name", 180);
            listViewFiles.Columns.Add("Size", 70, HorizontalAlignment.Right);
            listViewFiles.Columns.Add("Modified", 120);

            // Controls added later are docked first, so the tool strip takes the top edge, the
            // label sits just below it, and the list fills the rest.
            Controls.Add(listViewFiles);
            Controls.Add(labelFolder);
            Controls.Add(toolStrip1);
            Name = "RWorkingDirectoryBrowser";
            Size = new Size(300, 300);
            ResumeLayout(false);
            PerformLayout();

            // Bound here so the delegate can be called even before the control has a handle;
            // UpdateList's own guard then decides whether anything is drawn.
            UpdateDelegate = new Update(UpdateList);
        }

        /// <summary>
        /// This is where the list is first filled. Before a handle exists, UpdateList returns at
        /// once.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateList();
        }

        /// <summary>Fills the list with the sub-folders and files of the work folder.</summary>
        public void UpdateList()
        {
            // Without a handle (never shown), Invoke runs this on the watcher's thread: the list is filled when the handle is made.
            if (!IsHandleCreated) return;
            string Folder = ProgramProperties.Workfolder;
            labelFolder.Text = Folder;
            // Redrawing stays off while the items are rebuilt. EndUpdate runs after the catch, so
            // the list redraws even when reading the folder throws part way through, keeping
            // whatever entries were already added.
            listViewFiles.BeginUpdate();
            listViewFiles.Items.Clear();
            try
            {
                if (Directory.Exists(Folder))
                {
                    DirectoryInfo di = new DirectoryInfo(Folder);
                    foreach (DirectoryInfo sub in di.GetDirectories())
                    {
                        // Subfolders come first, with their name in brackets and an empty size
                        // cell, and they get no Tag. Only file rows carry a full path in Tag.
                        ListViewItem item = new ListViewItem(new string[] { "[" + sub.Name + "]", "", sub.LastWriteTime.ToString("g") });
                        listViewFiles.Items.Add(item);
                    }
                    foreach (FileInfo fi in di.GetFiles())
                    {
                        // N0 prints the byte count with group separators and no decimals, for
                        // example 1234567 as "1,234,567" under an English culture. "g" gives the
                        // culture's short date and short time.
                        ListViewItem item = new ListViewItem(new string[] { fi.Name, fi.Length.ToString("N0"), fi.LastWriteTime.ToString("g") });
                        item.Tag = fi.FullName;
                        listViewFiles.Items.Add(item);
                    }
                }
            }
            catch (Exception) { }
            listViewFiles.EndUpdate();
        }

        private void toolStripButtonChangeFolder_Click(object sender, EventArgs e)
        {
            // An empty result, or a path that does not exist, leaves the setting, the engine and
            // the list untouched.
            string Folder = Helper.DoFolderBrowserDialog(ProgramProperties.Workfolder, "Working directory");
            if (String.IsNullOrEmpty(Folder) || !Directory.Exists(Folder)) return;
            // The path is stored with '/' separators, and that form is also what the engine
            // receives.
            ProgramProperties.Workfolder = Folder.Replace('\\', '/');
            // With no Engine attached, only the stored setting and the list change.
            if (Engine != null) Engine.setWorkingFolder(ProgramProperties.Workfolder);
            UpdateList();
        }
    }
}
