/*
 * Drives jobs of the running main window through the shared RScripts fixture: a script dropped
 * into the watched folder, R's repository option, a click in the function list and a help link,
 * plus Helper and ImageUtils routines for word wrap, unzipping, Rd-to-RTF conversion and image
 * sizes. Work on controls goes through Fx.Ui, which runs it on the window's UI thread and returns
 * its result, while Fx.R evaluates R code and returns the value as text. Both classes are in the
 * "RScripts" collection, so xUnit never runs them in parallel with other tests of that collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RWizard;
using Tests.RScripts;
using Xunit;

namespace Tests.RJobs
{
    /// <summary>Jobs of r-program.md that had no test yet, through the running main window (the shared fixture).</summary>
    [Collection("RScripts")]
    public class RJobsTests
    {
        private readonly RScriptsFixture Fx;

        public RJobsTests(RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        // R12: an R script dropped into the watched folder runs by itself
        [Fact]
        public void ScriptDroppedIntoTheScriptFolderRuns()
        {
            Fx.Ui(() => Fx.Scripts.toolStripComboBoxEvalMethod.SelectedIndex = 1);
            // A Guid in "N" form (32 hex digits, no dashes) makes the name unique, so it cannot
            // clash with a file already in the folder.
            string F = Path.Combine(ProgramProperties.ScriptFolder, "rjobs_" + Guid.NewGuid().ToString("N") + ".r");
            string FR = Path.ChangeExtension(F, ".R");
            File.WriteAllText(F, "rj_drop <- 5 * 8\n");
            File.WriteAllText(FR, "rj_dropR <- 6 * 8\n");
            try
            {
                // Polls every 200 ms for at most 30 seconds until both variables exist; on timeout
                // the loop simply ends and the asserts below fail instead of the test hanging.
                DateTime Until = DateTime.Now.AddSeconds(30);
                while (Fx.R("exists(\"rj_drop\") && exists(\"rj_dropR\")") != "TRUE" && DateTime.Now < Until) Thread.Sleep(200);
                // 5 * 8 from the .r file and 6 * 8 from the .R file, both compared as the text R
                // prints.
                Assert.Equal("40", Fx.R("rj_drop"));
                Assert.Equal("48", Fx.R("rj_dropR"));
            }
            finally
            {
                File.Delete(F);
                File.Delete(FR);
            }
        }

        // R10: R's CRAN is the program's repository setting
        [Fact]
        public void RsRepositoryIsTheRepositorySetting()
        {
            // R's repos option is a named vector; its CRAN element must equal the program's
            // setting character for character.
            Assert.Equal(ProgramProperties.Repository, Fx.R("getOption(\"repos\")[[\"CRAN\"]]"));
        }

        // R27: a click on a call in the function list selects its line
        [Fact]
        public void ClickOnACallInTheFunctionListSelectsItsLine()
        {
            // Two assignments around a comment line; the first node of the function list is
            // expected to select the third line, the one calling mean.
            string Script = "x <- c(4, 5, 6)\n# mean of x\nm <- mean(x)\n";
            // The global parser setting is saved so the finally block can restore it for the other
            // tests.
            bool Old = ProgramProperties.UseRParser;
            try
            {
                string Start = Fx.Ui(() =>
                {
                    ProgramProperties.UseRParser = false;
                    RWizard.RScripts S = Fx.Scripts;
                    S.AddNewScript("", "fnclick", Script);
                    S.UpdateFnTree();
                    TreeView Fns = RScriptsFixture.Field<TreeView>(S, "treeViewRParseFns");
                    // Calls the private click handler directly with the first node and a single
                    // left click at (0, 0), so no real mouse input is needed.
                    typeof(RWizard.RScripts).GetMethod("treeViewRParseFns_NodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(S, new object[] { Fns, new TreeNodeMouseClickEventArgs(Fns.Nodes[0], MouseButtons.Left, 1, 0, 0) });
                    return S.CurrentScriptTextBox.SelectedText.Trim();
                });
                Assert.Equal("m <- mean(x)", Start);
            }
            finally
            {
                ProgramProperties.UseRParser = Old;
            }
        }

        // R34: a help link to a function with dots in its name asks for that function of the page's package
        [Fact]
        public void HelpLinkWithDotsAsksForTheWholeFunctionName()
        {
            // A minimal Rd page whose argument text links to as.data.frame; the package name is
            // set afterwards so the link belongs to base.
            RFunctionMan Man = RFunctionMan.Parse("\\name{f}\\alias{f}\\usage{f(x)}\\arguments{\\item{x}{see \\link{as.data.frame}.}}", new RPackage());
            Man.Package.Name = "base";
            // The editor is created on the UI thread, so it is disposed there too in the finally
            // block.
            RWFunctionEditor Ed = Fx.Ui(() => new RWFunctionEditor(Man, new List<string>(), new Hashtable(), Man.NameSection, new RCommandReference(), new List<string>(),
                null, "", false, new List<string>(), new List<string>(), new List<string>(), new RDataUserControl(), false));
            try
            {
                string[] Asked = null;
                Ed.HelpRequested += (s, a) => Asked = a;
                // Invokes the private link handler as if that link text were clicked; the expected
                // array is package then function, with the dots kept in the name.
                Fx.Ui(() => typeof(RWFunctionEditor).GetMethod("richTextBoxNodeHelp_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Ed, new object[] { Ed, new LinkClickedEventArgs("as.data.frame") }));
                Assert.Equal(new[] { "base", "as.data.frame" }, Asked);
            }
            finally
            {
                Fx.Ui(() => Ed.Dispose());
            }
        }
    }

    /// <summary>Helper jobs; controls are made on the main window's UI thread (one GUI thread in the process).</summary>
    [Collection("RScripts")]
    public class RJobsHelperTests
    {
        private readonly RScriptsFixture Fx;

        public RJobsHelperTests(RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        // R4: word wrap at the given width
        [Fact]
        public void AdjustStringWrapsAfterTheWordThatReachesTheWidth()
        {
            // Width 7: "aaa bbb" is exactly 7 characters, so the line breaks after bbb and "ccc
            // dd" starts the next line.
            Assert.Equal("aaa bbb" + Environment.NewLine + "ccc dd", Helper.AdjustString("aaa bbb ccc dd", 7));
        }

        // R4: a zip whose file sits in a folder that has no entry of its own
        [Fact]
        public void UnZipFileCreatesTheFolderOfAnEntry()
        {
            string Dir = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            try
            {
                string Zip = Path.Combine(Dir, "pkg.zip");
                // Only the entry pkg/DESCRIPTION is written, with no entry for the pkg folder, so
                // extraction has to create that folder itself.
                using (var Z = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(Zip)))
                {
                    Z.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("pkg/DESCRIPTION"));
                    Z.Write(new byte[] { 65, 66 }, 0, 2);
                }
                // UnZipFile reports success with true, and the entry is expected under the zip's
                // own folder, in Dir/pkg.
                Assert.True(Fx.Ui(() => Helper.UnZipFile(Zip)));
                Assert.Equal("AB", File.ReadAllText(Path.Combine(Dir, "pkg", "DESCRIPTION")));
            }
            finally
            {
                Directory.Delete(Dir, true);
            }
        }

        // R6: Rd markup to RTF; the links come back apart, with their place in the text
        [Fact]
        public void LatexToRtfKeepsTheTextAndGivesTheLinks()
        {
            List<LatexElement> Links = null;
            string Rtf = Fx.Ui(() => Helper.LatexToRtf("see \\code{lm} and \\link{mean}", ref Links));
            LatexElement Link = Links.Single(l => l.Type == "link");
            Assert.Equal("mean", Link.LinkText);
            // 11 is the length of "see lm and ": the position counts characters of the plain text,
            // after the \code markup is gone.
            Assert.Equal(11, Link.StartPosition);
            // Loading the RTF into a RichTextBox gives the text before the link; any trailing line
            // feed is trimmed before comparing.
            Assert.Equal("see lm and ", Fx.Ui(() =>
            {
                using (RichTextBox R = new RichTextBox())
                {
                    R.Rtf = Rtf;
                    return R.Text.TrimEnd('\n');
                }
            }));
        }

        // R8: the size is read from the file header
        [Fact]
        public void ImageSizeIsReadFromJpegAndBmpFiles()
        {
            string Jpg = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N") + ".jpg");
            string Bmp = Path.ChangeExtension(Jpg, ".bmp");
            try
            {
                using (System.Drawing.Bitmap B = new System.Drawing.Bitmap(30, 20)) ImageUtils.saveJpegFile(Jpg, B, 90L);
                using (System.Drawing.Bitmap B = new System.Drawing.Bitmap(12, 7)) B.Save(Bmp, System.Drawing.Imaging.ImageFormat.Bmp);
                int W, H;
                // Only the returned size is compared; the out values W and H are filled but not
                // checked.
                Assert.Equal(new System.Drawing.Size(30, 20), ImageUtils.GetImageSize(Jpg, out W, out H));
                Assert.Equal(new System.Drawing.Size(12, 7), ImageUtils.GetImageSize(Bmp, out W, out H));
            }
            finally
            {
                File.Delete(Jpg);
                File.Delete(Bmp);
            }
        }
    }
}
