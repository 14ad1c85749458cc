/*
 * Builds a throwaway CRAN-like repository and R library on disk, then drives the main window's
 * package jobs end to end: install with manuals, unload, load through R's Tk chooser, update to a
 * newer build, uninstall, a failing install, the dialog for a script's packages and a chart menu
 * opening the function wizard. MainWindowFixture is a class fixture, so it is built once for
 * RPackagesTests and its folders are deleted afterwards. Each test's constructor points the
 * repository and manual settings and R's library path at those folders, and Dispose puts the old
 * values back. Modal dialogs are answered by Dialogs.WhenShown, which must be armed before the
 * blocking call that opens them. ChartMenuFileTests and UpdateInformationTests only read files:
 * the chart menu XML files kept beside the sources and a generated update catalogue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RWABuilder.Core.MenuComponents;
using RWizard;
using Xunit;
using Packages = RWizard.RPackages;

namespace Tests.RPackages
{
    /// <summary>
    /// A local CRAN-like repository made here (a source package built with R CMD build, indexed with
    /// tools::write_PACKAGES), a temporary R library in front of R's own ones (so the tests do not change R's
    /// libraries) and a temporary manual folder. The main window (with the one R session of the process) is
    /// the shared RScripts fixture.
    /// </summary>
    public class MainWindowFixture : IDisposable
    {
        /// <summary>
        /// Repo and Lib both live under Temp, so deleting Temp in Dispose removes the whole setup.
        /// </summary>
        public string Temp, Repo, Lib;

        public MainWindowFixture()
        {
            Temp = Path.Combine(Path.GetTempPath(), "rpackages_" + Guid.NewGuid().ToString("N"));
            Repo = Path.Combine(Temp, "cran");
            Lib = Path.Combine(Temp, "lib");
            // The library starts empty; the repository is built by MakeRepository, which runs R
            // and Rscript as external processes.
            Directory.CreateDirectory(Lib);
            MakeRepository(Repo);
        }

        /// <summary>A repository holding the source package rwtestpkg v (function rwtest_double, one Rd page).</summary>
        public static void MakeRepository(string repo, string v = "0.1")
        {
            // The package source lives under repo/build, where R CMD build runs and leaves its
            // tarball.
            string src = Path.Combine(repo, "build", "rwtestpkg");
            Directory.CreateDirectory(Path.Combine(src, "R"));
            Directory.CreateDirectory(Path.Combine(src, "man"));
            // The version v ends up in the tarball name rwtestpkg_v.tar.gz that the copy below
            // expects.
            File.WriteAllText(Path.Combine(src, "DESCRIPTION"), "Package: rwtestpkg\nVersion: " + v + "\nTitle: A Tiny Test Package\nDescription: One function.\nAuthor: tests\nMaintainer: tests <tests@localhost>\nLicense: GPL-2\n");
            File.WriteAllText(Path.Combine(src, "NAMESPACE"), "export(rwtest_double)\n");
            File.WriteAllText(Path.Combine(src, "R", "rwtest.R"), "rwtest_double <- function(x) 2 * x\n");
            // This Rd page is the manual whose copy the install test checks for on disk.
            File.WriteAllText(Path.Combine(src, "man", "rwtest_double.Rd"), "\\name{rwtest_double}\n\\alias{rwtest_double}\n\\title{Double}\n\\description{Twice x.}\n\\usage{rwtest_double(x)}\n\\arguments{\\item{x}{a number}}\n");
            // src/contrib is where a CRAN-like repository keeps source packages and their PACKAGES
            // index.
            string contrib = Path.Combine(repo, "src", "contrib");
            Directory.CreateDirectory(contrib);
            // Vignettes and the PDF manual are skipped, so building needs only R itself.
            Run("R", "CMD build --no-build-vignettes --no-manual rwtestpkg", Path.Combine(repo, "build"));
            File.Copy(Path.Combine(repo, "build", "rwtestpkg_" + v + ".tar.gz"), Path.Combine(contrib, "rwtestpkg_" + v + ".tar.gz"));
            // write_PACKAGES indexes the tarballs in contrib; called again for version 0.2, it
            // indexes the folder with the new tarball in it.
            Run("Rscript", "-e \"tools::write_PACKAGES('" + contrib + "', type = 'source')\"", repo);
            // the package page, as CRAN has it: the manuals are found through its link to the source archive
            Directory.CreateDirectory(Path.Combine(repo, "web", "packages", "rwtestpkg"));
            // From web/packages/rwtestpkg, three levels up reach the repository root, then
            // src/contrib; the page is rewritten for each version.
            File.WriteAllText(Path.Combine(repo, "web", "packages", "rwtestpkg", "index.html"), "<a href=\"../../../src/contrib/rwtestpkg_" + v + ".tar.gz\">rwtestpkg_" + v + ".tar.gz</a>");
        }

        private static void Run(string exe, string args, string dir)
        {
            // Both output streams are redirected so R's messages stay out of the test output and
            // stderr can be reported.
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A failing build or index throws with R's error text, so fixture creation fails
                // with that message.
                if (p.ExitCode != 0) throw new Exception(exe + " " + args + ": " + err);
            }
        }

        public void Dispose()
        {
            // Any failure to delete is ignored so cleanup cannot fail the run.
            try { Directory.Delete(Temp, true); } catch (Exception) { }
        }
    }

    /// <summary>Answers the next dialog of type T that shows up (a modal dialog runs its own message loop).</summary>
    internal static class Dialogs
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread's message loop, including the loop a modal
        /// dialog runs, so it fires while ShowDialog blocks the caller. Every 200 ms it looks for a
        /// visible open form of type T; the first found is answered once, since the timer is
        /// stopped and disposed before answer runs. After 60 seconds without such a form it stops
        /// without answering.
        /// </summary>
        public static void WhenShown<T>(Action<T> answer) where T : Form
        {
            Timer t = new Timer { Interval = 200 };
            DateTime until = DateTime.Now.AddSeconds(60);
            t.Tick += (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null && DateTime.Now < until) return;
                t.Stop();
                t.Dispose();
                if (f != null) answer(f);
            };
            t.Start();
        }
    }

    [Collection("RScripts")]
    public class RPackagesTests : IClassFixture<MainWindowFixture>, IDisposable
    {
        private readonly MainWindowFixture F;
        private readonly Tests.RScripts.RScriptsFixture Fx;
        /// <summary>
        /// The saved settings are restored in Dispose; xUnit makes a new instance of this class for
        /// each test and disposes it afterwards.
        /// </summary>
        private readonly bool OldAuto;
        private readonly string OldRepository, OldManualBase;

        /// <summary>Points the repository and manual settings and R's library path at the fixture's folders.</summary>
        public RPackagesTests(Tests.RScripts.RScriptsFixture Fx, MainWindowFixture fixture)
        {
            F = fixture;
            this.Fx = Fx;
            OldAuto = ProgramProperties.AutoRepository;
            OldRepository = ProgramProperties.Repository;
            OldManualBase = ProgramProperties._ManualBasePath;
            ProgramProperties.AutoRepository = true;
            // R reads the package list from the fixture repository through this file URL.
            ProgramProperties.Repository = "file://" + F.Repo;
            ProgramProperties._ManualBasePath = Path.Combine(F.Temp, "PackageManuals");
            // The temporary library goes first in .libPaths, where install.packages installs by
            // default, leaving R's own libraries untouched.
            R(".libPaths(c(\"" + F.Lib + "\", .libPaths()))");
            // the tests answer the dialogs themselves
            Fx.AutoCloseDialogs = false;
        }

        public void Dispose()
        {
            Fx.AutoCloseDialogs = true;
            ProgramProperties.AutoRepository = OldAuto;
            ProgramProperties.Repository = OldRepository;
            ProgramProperties._ManualBasePath = OldManualBase;
            // setdiff removes exactly the fixture library and keeps R's libraries in their order.
            R(".libPaths(setdiff(.libPaths(), \"" + F.Lib + "\"))");
        }

        private RWizardMainForm MainForm { get { return Fx.Main; } }

        private string R(string code)
        {
            // All result strings are joined with spaces, so a one-element result such as TRUE
            // comes back as that single word.
            return Fx.Ui(() => string.Join(" ", MainForm.Engine.EvaluateIntern(code)));
        }

        /// <summary>
        /// The steps run in order in one UI-thread call: each needs the state the previous one
        /// leaves, from installed to attached to updated.
        /// </summary>
        [Fact]
        public void PackageIsInstalledFromTheLocalRepositoryLoadedUnloadedAndRemoved()
        {
            Fx.Ui(() =>
            {
                Packages Pk = MainForm.RPackages;
                // Checks only the fixture library, so a copy elsewhere in R's libraries cannot
                // make it pass.
                string InLib = "\"rwtestpkg\" %in% rownames(installed.packages(lib.loc = \"" + F.Lib + "\"))";
                string Attached = "\"package:rwtestpkg\" %in% search()";

                // install with its manual: the dialog lists the package with both ticks set
                Dialogs.WhenShown<InstallPackagesForm>(d => d.DialogResult = DialogResult.OK);
                // The handler above is armed first because this call shows the dialog modally and
                // returns only once it closes.
                Assert.True(Pk.ShowInstallPackagesDialog(MainForm, new List<string> { "rwtestpkg" }, new Hashtable()));
                Assert.Equal("TRUE", R(InLib));
                // rwtest_double(3) is 2 * 3.
                Assert.Equal("6", R("rwtest_double(3)"));
                Assert.True(File.Exists(Path.Combine(ProgramProperties.RExtensionPackagesFolder, "rwtestpkg", "man", "rwtest_double.Rd")));

                // unload: the dialog lists the attached packages
                List<string> listed = null;
                Dialogs.WhenShown<PackageUnloadDialog>(d =>
                {
                    // The items are captured before choosing, to check that the attached default
                    // package stats is listed.
                    listed = d.listBox1.Items.Cast<string>().ToList();
                    d.listBox1.SelectedItem = "rwtestpkg";
                    d.DialogResult = DialogResult.OK;
                });
                Pk.UnloadLibrary();
                Assert.Contains("stats", listed);
                Assert.Equal("FALSE", R(Attached));

                // load: R's own list (a Tk window on the display) is answered by a Tcl timer picking the package
                int index = MainForm.Engine.EvaluateIntern("sort(.packages(all.available = TRUE))").IndexOf("rwtestpkg");
                // The Tcl proc rwpick retries every 200 ms until the root has a child window,
                // selects the row at index in its Listbox, then invokes the first child of its
                // Frame, and is scheduled before the menu call below blocks in R's chooser.
                R("tcltk::.Tcl('proc rwpick {} {set d [lindex [winfo children .] end]; if {$d eq {}} {after 200 rwpick; return}; " +
                    "foreach w [winfo children $d] {switch [winfo class $w] Listbox {$w selection set " + index + "} Frame {set ok [winfo children $w]}}; [lindex $ok 0] invoke}; after 200 rwpick')");
                Pk.LoadToolStripMenuItem_Click();
                Assert.Equal("TRUE", R(Attached));

                // update (tcltk is loaded now): R's question for the newer version in the repository is answered
                MainWindowFixture.MakeRepository(F.Repo, "0.2");
                Dialogs.WhenShown<StringDialog>(d => { d.richTextBox1.Text = "y"; d.DialogResult = DialogResult.OK; });
                Pk.updateToolStripMenuItem_Click();
                // The version is read from the fixture library, where the update must have landed.
                Assert.Equal("0.2", R("as.character(packageVersion(\"rwtestpkg\", lib.loc = \"" + F.Lib + "\"))"));

                // unload and uninstall
                Dialogs.WhenShown<PackageUnloadDialog>(d => { d.listBox1.SelectedItem = "rwtestpkg"; d.DialogResult = DialogResult.OK; });
                Pk.UnloadAndUninstallLibrary();
                Assert.Equal("FALSE", R(Attached));
                Assert.Equal("FALSE", R(InLib));
                // The package folder has to be gone from disk as well, not just from R's installed
                // list.
                Assert.False(Directory.Exists(Path.Combine(F.Lib, "rwtestpkg")));
            });
        }

        [Fact]
        public void PackageTheRepositoryLacksIsNamedAsNotInstalled()
        {
            // Here the fixture closes dialogs itself and collects their texts, which the message
            // assertion below reads.
            Fx.AutoCloseDialogs = true;
            lock (Fx.DialogTexts) Fx.DialogTexts.Clear();
            bool Cancel = false;
            // The name is passed with its quotes, as an R string literal.
            Fx.Ui(() => MainForm.RPackages.InstallLibraries(new List<string> { "\"rwnopkg\"" }, false, MainForm, false, ref Cancel, true));
            lock (Fx.DialogTexts) Assert.Contains(Fx.DialogTexts, t => t.Contains("Failed to install the following packages rwnopkg"));
            // a package list that R cannot read hides the wait panel again
            ProgramProperties.Repository = "C:\\xrw";
            // The repository now points at a path without a readable package list; the dialog call
            // returns false instead of opening.
            Fx.Ui(() => Assert.False(MainForm.RPackages.ShowInstallPackagesDialog(MainForm, new List<string> { "rwnopkg" }, new Hashtable())));
            Assert.False(MainForm.panelWait.Visible);
        }

        [Fact]
        public void TheDialogForTheScriptsPackagesOffersWhatIsNotInstalled()
        {
            Fx.Ui(() =>
            {
                // library() and require() calls of the script; stats comes with R, rwnotthere exists nowhere
                MainForm.rScripts1.CurrentScriptTextBox.Text = "library(stats)\nx <- 1\nrequire(rwnotthere)\n";
                List<string> labels = null;
                Dialogs.WhenShown<InstallPackagesForm>(d =>
                {
                    // The label texts of panel1 in order: each package name, followed by
                    // "installed" only when R already has it.
                    labels = d.panel1.Controls.OfType<Label>().Select(l => l.Text).ToList();
                    d.DialogResult = DialogResult.Cancel;
                });
                Packages Pk = MainForm.RPackages;
                Pk.InstallAllScriptPackages(MainForm);
                Assert.Equal(new[] { "stats", "installed", "rwnotthere" }, labels);
                // package ticks only for what R does not have; manual ticks for both (no manuals in the manual folder)
                Assert.Equal(new[] { "rwnotthere" }, Pk.CB1s.Select(c => (string)c.Tag));
                // CB1s are the package checkboxes and CB2s the manual checkboxes, each tagged with
                // its package name.
                Assert.Equal(new[] { "stats", "rwnotthere" }, Pk.CB2s.Select(c => (string)c.Tag));
            });
        }

        [Fact]
        public void AChartMenuEntryOpensTheWizardWithItsArguments()
        {
            Fx.Ui(() =>
            {
                // Image paths in the menu are relative to the Graphs folder beside the program.
                string dir = Path.Combine(Application.StartupPath, "Graphs", "RPackagesTest");
                Directory.CreateDirectory(dir);
                // Two columns of 40 by 30 pictures; the five blank entries f0 to f4 give a 2-2-1
                // layout.
                GraphicMenu GM = new GraphicMenu { MinimumNumberOfColumns = 2, ImageWidth = 40, ImageHeight = 30 };
                for (int i = 0; i < 5; i++)
                {
                    string img = "RPackagesTest/e" + i + ".png";
                    using (Bitmap b = new Bitmap(40, 30)) b.Save(Path.Combine(Application.StartupPath, "Graphs", img), System.Drawing.Imaging.ImageFormat.Png);
                    GM.MenuComponents.Add(new GraphicEntry { ImagePath = img, Function = new Function { Name = "f" + i } });
                }
                Function image = GM.MenuComponents[4].Function;
                image.Name = "image";
                image.PDFName = "charts.pdf";
                image.PDFPageNumber = 4;
                // Blank lines, CR LF breaks and surrounding spaces in the command must end up as
                // two trimmed commands.
                image.PreCommand = "data(volcano)\r\n\r\n par(mar = c(2, 2, 2, 2)) ";
                image.RegularArgumentList.Add(new Function.Argument { Name = "x", Value = "volcano", IsRequired = true });
                // A read-only argument whose viewer is a list of two allowed values.
                image.RegularArgumentList.Add(new Function.Argument { Name = "main", Value = "\"Heat map\"", IsReadOnly = true, Viewer = Function.Argument.ViewerType.ValueList, ValueSet = new List<string> { "\"Heat map\"", "\"Volcano\"" } });
                // col is filled by a nested call, heat.colors(n = 12).
                Function.CallArgument col = new Function.CallArgument { Name = "col", FunctionName = "heat.colors", Variant = "heat.colors" };
                col.ArgumentList.Add(new Function.CallArgument.Arg { Name = "n", Value = "12" });
                image.FunctionCallsArgumentList.Add(col);

                GraphMenu2 Menu = new GraphMenu2(MainForm, GM);
                List<PictureBox> boxes = Menu.Controls.OfType<PictureBox>().ToList();
                // two pictures a row: the fifth starts the third row
                Assert.Equal(new Point(5, 5), boxes[0].Location);
                // Worked layout: box i sits at (5 + 40 * (i % 2), 5 + 30 * (i / 2)), so box 3 is
                // at (45, 35) and box 4 at (5, 65).
                Assert.Equal(new Point(45, 35), boxes[3].Location);
                Assert.Equal(new Point(5, 65), boxes[4].Location);
                // the pointer moving from the margin onto a picture leaves the form, not the menu
                Menu.Location = new Point(100, 100);
                Menu.Show();
                Cursor.Position = boxes[0].PointToScreen(new Point(10, 10));
                // OnMouseLeave is raised directly while the cursor is over box 0; the menu must
                // stay open.
                typeof(Control).GetMethod("OnMouseLeave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Menu, new object[] { EventArgs.Empty });
                Assert.False(Menu.IsDisposed);

                RWFunctionEditor editor = null;
                string command = null;
                // Armed before the click because the wizard opens modally; it records the wizard
                // and its command, then closes it.
                Dialogs.WhenShown<RWFunctionEditor>(d => { editor = d; command = d.CurrentCommand(false); d.Close(); });
                // a click on the picture
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(boxes[4], new object[] { EventArgs.Empty });

                // The click registers the entry under its name in the program's function table.
                RWizardApplicationsFunction fn = (RWizardApplicationsFunction)RWizardMainForm.AppFunctions["image"];
                // PDF file and page number are joined with "$": charts.pdf and 4 give
                // "charts.pdf$4".
                Assert.Equal("charts.pdf$4", fn.PDF);
                Assert.Equal(new List<string> { "data(volcano)", "par(mar = c(2, 2, 2, 2))" }, fn.PreCommands);
                Assert.Equal(new List<string> { "x" }, fn.RequiredArguments);
                Assert.Equal(new List<string> { "main" }, fn.ReadOnlyArguments);
                Assert.Contains(new KeyValuePair<string, string>("x", "volcano"), fn.ArgumentsToSet);
                // A ValueList viewer in the menu becomes the "ValueSet" viewer of the program
                // function.
                Assert.Equal("ValueSet", fn.Arguments[1].Viewer);
                Assert.Equal(2, fn.Arguments[1].PosibleValues.ArgumentValues.Count);
                Assert.Equal("heat.colors", fn.FunctionArguments[0].Function.Name);
                Assert.Contains(new KeyValuePair<string, string>("n", "12"), fn.FunctionArguments[0].Function.ArgumentsToSet);
                Assert.NotNull(editor);
                // The wizard works on the same argument object that the registered function holds.
                Assert.Same(fn.Arguments[1], editor.IsInArguments("main"));
                // The click also writes a call of the function into the current script.
                Assert.Contains("image(", MainForm.rScripts1.CurrentScriptTextBox.Text);
                // the wizard's command has the preset arguments
                Assert.StartsWith("image(", command);
                Assert.Contains("x = volcano", command);
                Assert.Contains("main = \"Heat map\"", command);
            });
        }
    }

    public class ChartMenuFileTests
    {
        /// <summary>
        /// CallerFilePath supplies this source file's path at build time, so the folder is the
        /// test's own source folder.
        /// </summary>
        private static string SourceFolder([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }

        [Fact]
        public void TheShippedChartMenusAreReadAndHaveTheirImages()
        {
            // Two levels up from the test folder, then into the program's project and its Graphs
            // folder.
            string graphs = Path.Combine(SourceFolder(), "..", "..", "002_RWizard", "Graphs");
            string[] files = Directory.GetFiles(graphs, "*.xml");
            Assert.NotEmpty(files);
            foreach (string f in files)
            {
                GraphicMenu GM = RWizardMainForm.LoadGraphicMenu(f);
                Assert.NotEmpty(GM.MenuComponents);
                foreach (GraphicEntry en in GM.MenuComponents)
                {
                    // Each image path, relative to Graphs, has to name an existing file; the path
                    // is the failure message.
                    Assert.True(File.Exists(Path.Combine(graphs, en.ImagePath)), en.ImagePath);
                    Assert.False(string.IsNullOrWhiteSpace(en.Function.Name));
                }
            }
            // the heat map of BasicCharts.xml: a run-once command and a nested call for col
            Function image = RWizardMainForm.LoadGraphicMenu(Path.Combine(graphs, "BasicCharts.xml")).MenuComponents.Select(e => e.Function).Single(fn => fn.Name == "image");
            Assert.Equal(new[] { "library(grDevices)" }, image.PreProgramOnce);
            Function.CallArgument col = Assert.IsType<Function.CallArgument>(Assert.Single(image.FunctionCallsArgumentList));
            Assert.Equal("heat.colors", col.FunctionName);
            Assert.Equal("12", Assert.Single(col.ArgumentList).Value);
        }
    }

    public class UpdateInformationTests
    {
        [Fact]
        public void TheUpdateCatalogueIsReadIntoProductsVersionsAndUpdates()
        {
            string file = Path.Combine(Path.GetTempPath(), "rpackages_update_" + Guid.NewGuid().ToString("N") + ".xml");
            // One package with one version holding one update, and a second package with no
            // version element.
            File.WriteAllText(file,
@"<?xml version=""1.0""?>
<packages>
  <package>
    <name>RWizard</name>
    <description>R desktop</description>
    <version>
      <name>RWizard 2</name>
      <description>second</description>
      <number>2.0.0</number>
      <filetag>rw2</filetag>
      <platform>linux</platform>
      <URL>http://127.0.0.1:8765/rw2.tar.gz</URL>
      <update>
        <name>Fix 1</name>
        <description>first fix</description>
        <number>2.0.1</number>
        <filetag>rw201</filetag>
        <platform>linux</platform>
        <URL>http://127.0.0.1:8765/rw201.tar.gz</URL>
      </update>
    </version>
  </package>
  <package>
    <name>Other</name>
    <description>x</description>
  </package>
</packages>");
            try
            {
                List<UIProduct> products = Helper.ParseUpdateXMLFile(file);
                Assert.Equal(new[] { "RWizard", "Other" }, products.Select(p => p.Name));
                UIVersion v = Assert.Single(products[0].Versions);
                Assert.Equal("2.0.0", v.Number);
                Assert.Equal("http://127.0.0.1:8765/rw2.tar.gz", v.URL);
                // Each version links back to the product object it was read into.
                Assert.Same(products[0], v.Product);
                UIUpdate u = Assert.Single(v.Updates);
                Assert.Equal("2.0.1", u.Number);
                Assert.Equal("rw201", u.Filetag);
                Assert.Empty(products[1].Versions);

                // the main window's check finds the newest entry newer than the running version (Application.ProductVersion: 1.0.0+<commit>)
                Assert.StartsWith("An update of RWizard is available: Fix 1 (2.0.1)", RWizardMainForm.GetNewerVersionInfo(file, "RWizard", "1.0.0+98e8f5f"));
                // An empty string when the running version already equals the newest entry.
                Assert.Equal("", RWizardMainForm.GetNewerVersionInfo(file, "RWizard", "2.0.1"));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
