using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using RWABuilder.Core.MenuComponents;

namespace RWizard
{
    /// <summary>
    /// The chart menus of the main window (GraphMenu2 over the GraphicMenu files in the Graphs folder beside the
    /// program) and the check for new versions against the update catalogue (Helper.ParseUpdateXMLFile).
    /// </summary>
    public partial class RWizardMainForm
    {
        public ToolStripMenuItem graphsToolStripMenuItem;

        /// <summary>Folder of the chart menus: the GraphicMenu files (*.xml) and their images.</summary>
        public static string GraphsFolder
        {
            get { return Path.Combine(Application.StartupPath, "Graphs"); }
        }

        /// <summary>
        /// Reads one chart menu (a GraphicMenu written with XmlSerializer).
        /// </summary>
        public static GraphicMenu LoadGraphicMenu(string FileName)
        {
            XmlSerializer Serializer = new XmlSerializer(typeof(GraphicMenu));
            using (FileStream Fs = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                return (GraphicMenu)Serializer.Deserialize(Fs);
            }
        }

        /// <summary>
        /// Adds the "Graphs" menu with one item per chart menu file; an item shows its menu at the mouse.
        /// </summary>
        partial void AddGraphicMenus()
        {
            graphsToolStripMenuItem = new ToolStripMenuItem("&Graphs");
            string[] Files = new string[0];
            if (Directory.Exists(GraphsFolder))
                Files = Directory.GetFiles(GraphsFolder, "*.xml");
            Array.Sort(Files, StringComparer.OrdinalIgnoreCase);
            foreach (string f in Files)
            {
                GraphicMenu GM = null;
                try
                {
                    GM = LoadGraphicMenu(f);
                }
                catch (Exception ex)
                {
                    rOutput1.AppendText("Chart menu " + Path.GetFileName(f) + " could not be read: " + ex.Message + Environment.NewLine, Color.Red, true);
                    continue;
                }
                string Caption = String.IsNullOrEmpty(GM.Name) ? Path.GetFileNameWithoutExtension(f) : GM.Name;
                ToolStripMenuItem Item = new ToolStripMenuItem(Caption);
                Item.Tag = GM;
                Item.Click += new EventHandler(GraphicMenuItem_Click);
                graphsToolStripMenuItem.DropDownItems.Add(Item);
            }
            graphsToolStripMenuItem.Visible = graphsToolStripMenuItem.DropDownItems.Count > 0;
            menuStrip1.Items.Add(graphsToolStripMenuItem);
        }

        private void GraphicMenuItem_Click(object sender, EventArgs e)
        {
            GraphicMenu GM = (GraphicMenu)((ToolStripMenuItem)sender).Tag;
            GraphMenu2 Menu;
            try
            {
                Menu = new GraphMenu2(this, GM);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The chart menu could not be shown: " + ex.Message);
                return;
            }
            // the pop-up closes when the mouse leaves it, so it opens under the mouse
            Point P = Cursor.Position;
            Menu.Location = new Point(Math.Max(0, P.X - 10), Math.Max(0, P.Y - 10));
            Menu.Show(this);
        }

        /// <summary>
        /// When ProgramProperties.CheckNewVersions is set, reads the update catalogue (ProgramProperties.UpdateInfoURL:
        /// a file, relative to the program folder, or a URL) and tells about a newer version or update of RWizard.
        /// </summary>
        partial void CheckForNewVersions()
        {
            if (!ProgramProperties.CheckNewVersions) return;
            string Newer = GetNewerVersionInfo(ProgramProperties.UpdateInfoURL, Application.ProductName, Application.ProductVersion);
            if (Newer != "")
                MessageBox.Show(this, Newer, "New version", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The text about the newest version or update of Product in the catalogue that is newer than Current,
        /// or "" (also when the catalogue cannot be read).
        /// </summary>
        public static string GetNewerVersionInfo(string Catalogue, string Product, string Current)
        {
            if (String.IsNullOrEmpty(Catalogue)) return "";
            if (!Catalogue.Contains("://") && !Path.IsPathRooted(Catalogue))
                Catalogue = Path.Combine(Application.StartupPath, Catalogue);
            if (!Catalogue.Contains("://") && !File.Exists(Catalogue)) return "";
            List<UIProduct> Products;
            try
            {
                Products = Helper.ParseUpdateXMLFile(Catalogue);
            }
            catch (Exception)
            {
                return "";
            }
            Version Best = ParseVersion(Current);
            if (Best == null) return "";
            string Info = "";
            foreach (UIProduct P in Products)
            {
                if (!String.Equals(P.Name.Trim(), Product, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (UIVersion V in P.Versions)
                {
                    Version N = ParseVersion(V.Number);
                    if (N != null && N > Best)
                    {
                        Best = N;
                        Info = "A new version of " + P.Name.Trim() + " is available: " + V.Name.Trim() + " (" + V.Number.Trim() + ")" + Environment.NewLine + V.Description.Trim() + Environment.NewLine + V.URL.Trim();
                    }
                    foreach (UIUpdate U in V.Updates)
                    {
                        Version NU = ParseVersion(U.Number);
                        if (NU != null && NU > Best)
                        {
                            Best = NU;
                            Info = "An update of " + P.Name.Trim() + " is available: " + U.Name.Trim() + " (" + U.Number.Trim() + ")" + Environment.NewLine + U.Description.Trim() + Environment.NewLine + U.URL.Trim();
                        }
                    }
                }
            }
            return Info;
        }

        private static Version ParseVersion(string s)
        {
            Version V;
            if (s == null || !Version.TryParse(s.Split('+')[0].Trim(), out V)) return null;
            // 1.2 and 1.2.0.0 are the same version
            return new Version(V.Major, V.Minor, Math.Max(V.Build, 0), Math.Max(V.Revision, 0));
        }
    }
}
