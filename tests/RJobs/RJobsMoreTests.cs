/*
 * Integration tests that drive the running main window and its R engine through the shared
 * fixture, each checking one job end to end against real files, R devices and installed packages.
 * The tests change process-wide state, such as static ProgramProperties, files in the application
 * folders, R's working directory, devices and libraries, and put it back in finally blocks.
 * Dialogs and the file watcher answer asynchronously, so some steps open a form with BeginInvoke
 * and wait for it, or poll with a deadline instead of asserting at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RWizard;
using Tests.RScripts;
using Xunit;

namespace Tests.RJobs
{
    /// <summary>More jobs of r-program.md (settings, manual extensions, graphics panel ...), in the shared collection.</summary>
    [Collection("RScripts")]
    public class RJobsMoreTests
    {
        /// <summary>
        /// One fixture instance is shared by every class in the "RScripts" collection, and xUnit
        /// runs that collection's tests one after another; the tests rely on this, since they all
        /// change the same static settings and the one main window.
        /// </summary>
        private readonly RScriptsFixture Fx;

        public RJobsMoreTests(RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        // R15 + R16: a saved setting comes back on load; the manual extension saved on switching away comes back on switching to it
        [Fact]
        public void SettingsAndManualExtensionComeBackAfterSaveAndLoad()
        {
            // Defaults.sav and UserPaths.dat are read into memory before Save can touch them and
            // written back in finally; a null means the file did not exist, so it is deleted again
            // instead.
            string Sav = Path.Combine(ProgramProperties.AppDataPath, "Defaults.sav");
            byte[] OldSav = File.Exists(Sav) ? File.ReadAllBytes(Sav) : null;
            string Paths = Path.Combine(ProgramProperties.ApplicationStartupPath, "_Config", "UserPaths.dat");
            byte[] OldPaths = File.Exists(Paths) ? File.ReadAllBytes(Paths) : null;
            // The static settings this test changes are kept here to be restored in finally.
            int OldFont = ProgramProperties.FontSize;
            string OldBase = ProgramProperties._ManualBasePath, OldManEx = ProgramProperties.CurrentManualExtension;
            Hashtable OldDesc = RCommandReference.ArgumentDescriptions;
            // Nothing writes this file beforehand, so any description read back later must have
            // been saved by switching away from the extension.
            string ManExFile = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N") + ".manex");
            string OldLayoutFile = ManExFile + ".old";
            try
            {
                ProgramProperties.ManualExtensions["rjobs_manex"] = ManExFile;
                ProgramProperties.CurrentManualExtension = "rjobs_manex";
                RCommandReference.ArgumentDescriptions = new Hashtable { { "stats-lm-0-formula", "model formula" } };
                ProgramProperties.FontSize = 13;
                // Save stores font size 13 and "rjobs_manex"; both are then changed, so Load must
                // bring them back: 9 becomes 13 and "_default" becomes "rjobs_manex" again.
                ProgramProperties.Save();
                ProgramProperties.FontSize = 9;
                ProgramProperties.CurrentManualExtension = "_default";
                ProgramProperties.Load(false);
                Assert.Equal(13, ProgramProperties.FontSize);
                Assert.Equal("rjobs_manex", ProgramProperties.CurrentManualExtension);

                // Switching to "_default" empties ArgumentDescriptions; the one description must
                // by then be in ManExFile, because switching back on the next call reads it from
                // there.
                ProgramProperties.SetUsedManualExtension("_default", true);
                Assert.Empty(RCommandReference.ArgumentDescriptions);
                ProgramProperties.SetUsedManualExtension("rjobs_manex", false);
                Assert.Equal("model formula", RCommandReference.ArgumentDescriptions["stats-lm-0-formula"]);

                // an extension whose file holds another layout is not taken: the data saved next go to the current one's file
                Helper.SaveObjectToFile(OldLayoutFile, new Hashtable());
                // The bytes are kept so that the assertion below can prove switching away from
                // "rjobs_old" wrote nothing into its file.
                byte[] OldLayout = File.ReadAllBytes(OldLayoutFile);
                ProgramProperties.ManualExtensions["rjobs_old"] = OldLayoutFile;
                ProgramProperties.SetUsedManualExtension("rjobs_old", true);
                ProgramProperties.SetUsedManualExtension("_default", true);
                Assert.Equal(OldLayout, File.ReadAllBytes(OldLayoutFile));
            }
            finally
            {
                if (OldSav != null) File.WriteAllBytes(Sav, OldSav); else File.Delete(Sav);
                if (OldPaths != null) File.WriteAllBytes(Paths, OldPaths); else if (File.Exists(Paths)) File.Delete(Paths);
                ProgramProperties.FontSize = OldFont;
                ProgramProperties._ManualBasePath = OldBase;
                ProgramProperties.CurrentManualExtension = OldManEx;
                ProgramProperties.ManualExtensions.Remove("rjobs_manex");
                ProgramProperties.ManualExtensions.Remove("rjobs_old");
                RCommandReference.ArgumentDescriptions = OldDesc;
                File.Delete(ManExFile);
                File.Delete(OldLayoutFile);
            }
        }

        // R18: refreshing copies the current R device into the newest unlocked tab
        [Fact]
        public void RefreshCopiesTheCurrentDeviceIntoTheNewestTab()
        {
            RGraphicWindow G = Fx.Main.rGraphicWindow1;
            // The current R device is remembered so that finally closes only a device this test
            // opened.
            string Dev = Fx.R("dev.cur()");
            try
            {
                System.Drawing.Color Mid = Fx.Ui(() =>
                {
                    G.CleanButtonHit = false;
                    G.NewPlot();
                    // pdf(NULL) opens a device without an output file, and dev.control("enable")
                    // turns on its display list so the plot can be copied into the panel; with
                    // zero margins the rectangle from -1 to 2 overflows the 0..1 plot region, so
                    // the whole picture is red.
                    Fx.Scripts.Engine.EvaluateIntern("pdf(NULL); dev.control(\"enable\"); par(mar=c(0,0,0,0)); plot.new(); rect(-1,-1,2,2,col=\"red\",border=NA)");
                    G.setProportion();
                    G.RefreshGraphic();
                    TabControl T = G.tabControlGraphics;
                    // The newest tab is the last one; its Tag holds the PictureBox whose
                    // BackgroundImage is the copied plot. The centre pixel of a copy of that image
                    // is read.
                    using (System.Drawing.Bitmap B = new System.Drawing.Bitmap(((PictureBox)T.TabPages[T.TabPages.Count - 1].Tag).BackgroundImage))
                        return B.GetPixel(B.Width / 2, B.Height / 2);
                });
                // Colours are compared by ARGB because Color equality also compares names, so a
                // pixel read from a bitmap never equals Color.Red itself.
                Assert.Equal(System.Drawing.Color.Red.ToArgb(), Mid.ToArgb());
            }
            finally
            {
                Fx.R("if (dev.cur() != " + Dev + ") dev.off()");
            }
        }

        // R18: a blank copy drops the plain tab it was aimed at, not the newer tab holding a loaded picture
        [Fact]
        public void BlankCopyDropsThePlainTabAndKeepsTheLoadedPicture()
        {
            RGraphicWindow G = Fx.Main.rGraphicWindow1;
            TabControl T = G.tabControlGraphics;
            string Dev = Fx.R("dev.cur()");
            string Png = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N") + ".png");
            // A blank 30 by 20 PNG serves as the loaded picture.
            using (System.Drawing.Bitmap B = new System.Drawing.Bitmap(30, 20)) B.Save(Png, System.Drawing.Imaging.ImageFormat.Png);
            try
            {
                Fx.Ui(() =>
                {
                    G.CleanButtonHit = false;
                    G.NewPlot(Png);
                    G.NewPlot();
                    TabPage Plain = T.SelectedTab;
                    // Selecting the second-to-last tab before loading the picture again aims the
                    // next copy elsewhere than the newest tab; the refresh must still drop Plain
                    // and keep this newer Loaded tab.
                    T.SelectedIndex = T.TabPages.Count - 2;
                    G.NewPlot(Png);
                    TabPage Loaded = T.SelectedTab;
                    // A white background with an empty plot gives a blank copy.
                    Fx.Scripts.Engine.EvaluateIntern("pdf(NULL, bg = \"white\"); dev.control(\"enable\"); plot.new()");
                    G.setProportion();
                    G.RefreshGraphic();
                    Assert.Contains(Loaded, T.TabPages.Cast<TabPage>());
                    Assert.DoesNotContain(Plain, T.TabPages.Cast<TabPage>());

                    // a blank copy removes the only tab; Save then reports the error and switches the file watcher back on
                    G.Clean();
                    G.CleanButtonHit = false;
                    G.NewPlot();
                    G.RefreshGraphic();
                    Assert.Equal(0, T.TabPages.Count);
                    Fx.AutoCloseDialogs = false;
                    // The save dialog is modal and blocks the invoked handler, so a Windows Forms
                    // timer, which ticks on the UI thread inside the dialog's message loop, looks
                    // for it every 200 ms and answers it.
                    Timer Answer = new Timer { Interval = 200 };
                    Answer.Tick += (s, e) =>
                    {
                        // The dialog is taken to be the modal form with an accept button. Its file
                        // name box is the control of exact type ComboBox with the editable
                        // DropDown style, and it gets a .jpg name beside the PNG.
                        Form D = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.AcceptButton != null);
                        if (D == null) return;
                        // The timer is stopped first so that later ticks do not handle the dialog
                        // a second time, and automatic closing is turned back on before accepting,
                        // so any dialog the failed save opens is not left waiting.
                        Answer.Stop();
                        Fx.AutoCloseDialogs = true;
                        D.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = Png + ".jpg";
                        D.AcceptButton.PerformClick();
                    };
                    Answer.Start();
                    typeof(RGraphicWindow).GetMethod("toolStripButtonSaveGraphicAs_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(G, new object[] { null, EventArgs.Empty });
                    Assert.True(G.Engine.FileSystemWatcher.EnableRaisingEvents);
                });
            }
            finally
            {
                Fx.R("if (dev.cur() != " + Dev + ") dev.off()");
                File.Delete(Png);
            }
        }

        // R11: the working folder becomes R's; a picture written there opens in a new locked plot tab
        [Fact]
        public void PictureWrittenIntoTheWorkingFolderOpensInANewTab()
        {
            string Old = ProgramProperties.Workfolder;
            string Dir = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            TabControl T = Fx.Main.rGraphicWindow1.tabControlGraphics;
            try
            {
                // Both the program setting and R's working directory are pointed at the new
                // folder.
                ProgramProperties.Workfolder = Dir;
                Fx.Ui(() => Fx.Scripts.Engine.setWorkingFolder(Dir));
                Assert.Equal(Dir, Fx.R("getwd()"));
                // The tab count before the picture is written. The loop below polls every 200 ms
                // for a new tab and gives up after 20 seconds, so a missing tab fails the
                // assertions instead of hanging.
                int Tabs = Fx.Ui(() => T.TabPages.Count);
                using (System.Drawing.Bitmap B = new System.Drawing.Bitmap(30, 20)) B.Save(Path.Combine(Dir, "p.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                DateTime Until = DateTime.Now.AddSeconds(20);
                while (Fx.Ui(() => T.TabPages.Count) == Tabs && DateTime.Now < Until) System.Threading.Thread.Sleep(200);
                PictureBox Pb = Fx.Ui(() => (PictureBox)T.TabPages[T.TabPages.Count - 1].Tag);
                // The 30 by 20 size ties the new tab to the picture just written.
                Assert.Equal("locked", Pb.Tag);
                Assert.Equal(new System.Drawing.Size(30, 20), Fx.Ui(() => Pb.BackgroundImage.Size));
            }
            finally
            {
                ProgramProperties.Workfolder = Old;
                Fx.Ui(() => Fx.Scripts.Engine.setWorkingFolder(Old));
                // The recursive delete also removes p.jpg.
                Directory.Delete(Dir, true);
            }
        }

        // R23: a package ticked in the list of the repository's packages is installed from the dialog's URL
        [Fact]
        public void TickedPackageOfTheRepositoryIsInstalled()
        {
            string Repo = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N"));
            string Pkg = Path.Combine(Repo, "rjobspkg");
            // src/contrib is where install.packages looks for source packages under a repository
            // URL.
            Directory.CreateDirectory(Path.Combine(Repo, "src", "contrib"));
            Directory.CreateDirectory(Pkg);
            File.WriteAllText(Path.Combine(Pkg, "DESCRIPTION"), "Package: rjobspkg\nVersion: 0.3\nTitle: T\nDescription: T.\nLicense: GPL-2\nAuthor: T\nMaintainer: T <t@t.org>\n");
            File.WriteAllText(Path.Combine(Pkg, "NAMESPACE"), "");
            Fx.R("local({ od <- setwd(\"" + Repo + "\"); tar(\"src/contrib/rjobspkg_0.3.tar.gz\", \"rjobspkg\", compression=\"gzip\"); setwd(od); tools::write_PACKAGES(\"" + Repo + "/src/contrib\", type=\"source\") })");
            bool OldAuto = ProgramProperties.AutoRepository;
            string OldRepo = ProgramProperties.Repository;
            try
            {
                ProgramProperties.AutoRepository = true;
                ProgramProperties.Repository = "file://" + Repo;
                Fx.AutoCloseDialogs = false;
                // The dialog is opened with BeginInvoke so that its modal call does not block this
                // thread; OpenedForm then waits for the form to appear.
                Fx.Main.BeginInvoke(new Action(() => Fx.Main.RPackages.ShowInstallPackagesDialogCRAN(Fx.Main, new List<string>(), new Hashtable())));
                InstallPackagesFormCRAN D = Fx.OpenedForm<InstallPackagesFormCRAN>(60);
                Assert.NotNull(D);
                Fx.Ui(() =>
                {
                    // Column 0 holds the package name and column 1 its tick; only the row named
                    // rjobspkg is ticked.
                    foreach (DataGridViewRow Row in D.dataGridView1.Rows)
                        if ((string)Row.Cells[0].Value == "rjobspkg") Row.Cells[1].Value = true;
                    D.radioButton2.Checked = true;
                    D.textBoxBaseURL.Text = "file://" + Repo;
                    // Setting DialogResult on a modal form closes it and lets the code that showed
                    // it go on.
                    D.DialogResult = DialogResult.OK;
                });
                // The install runs on after the dialog closes, so R is polled every 500 ms for up
                // to 120 seconds.
                DateTime Until = DateTime.Now.AddSeconds(120);
                while (Fx.R("'rjobspkg' %in% rownames(installed.packages())") != "TRUE" && DateTime.Now < Until) System.Threading.Thread.Sleep(500);
                // Version 0.3 from the DESCRIPTION written above shows the package came from this
                // repository.
                Assert.Equal("0.3", Fx.R("as.character(packageVersion('rjobspkg'))"));
            }
            finally
            {
                Fx.AutoCloseDialogs = true;
                ProgramProperties.AutoRepository = OldAuto;
                ProgramProperties.Repository = OldRepo;
                Fx.R("if ('rjobspkg' %in% rownames(installed.packages())) remove.packages('rjobspkg')");
                Directory.Delete(Repo, true);
            }
        }

        // R9: a KML point becomes a shapefile whose header box is that point
        [Fact]
        public void KmlPointBecomesAShapefile()
        {
            string Dir = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            try
            {
                string Kml = Path.Combine(Dir, "p.kml"), Shp = Path.Combine(Dir, "p.shp");
                // KML coordinates are longitude then latitude, so the point has x = 2.5 and y =
                // 41.25.
                File.WriteAllText(Kml, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><name>A</name>" +
                    "<Point><coordinates>2.5,41.25</coordinates></Point></Placemark></Document></kml>");
                Assert.True(KMLUtils.ConvertKMLToShapeFile(Kml, Shp, "ogr2ogr", false));
                // The shapefile main header holds its bounding box as four little-endian doubles
                // at bytes 36, 44, 52 and 60: Xmin, Ymin, Xmax, Ymax. For one point, minimum and
                // maximum are equal, giving 2.5, 41.25, 2.5, 41.25. BitConverter reads in the
                // machine's byte order.
                byte[] B = File.ReadAllBytes(Shp);
                Assert.Equal(new[] { 2.5, 41.25, 2.5, 41.25 }, new[] { BitConverter.ToDouble(B, 36), BitConverter.ToDouble(B, 44), BitConverter.ToDouble(B, 52), BitConverter.ToDouble(B, 60) });
                // a converter that fails with a message is not taken for a success
                Assert.False(KMLUtils.ConvertKMLToShapeFile(Path.Combine(Dir, "none.kml"), Path.Combine(Dir, "none.shp"), "ogr2ogr", false));
            }
            finally
            {
                // The recursive delete also removes the KML and whatever files the conversion
                // wrote beside the shapefile.
                Directory.Delete(Dir, true);
            }
        }
    }
}
