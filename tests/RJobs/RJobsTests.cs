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
            string F = Path.Combine(ProgramProperties.ScriptFolder, "rjobs_" + Guid.NewGuid().ToString("N") + ".r");
            File.WriteAllText(F, "rj_drop <- 5 * 8\n");
            try
            {
                DateTime Until = DateTime.Now.AddSeconds(30);
                while (Fx.R("exists(\"rj_drop\")") != "TRUE" && DateTime.Now < Until) Thread.Sleep(200);
                Assert.Equal("40", Fx.R("rj_drop"));
            }
            finally
            {
                File.Delete(F);
            }
        }

        // R10: R's CRAN is the program's repository setting
        [Fact]
        public void RsRepositoryIsTheRepositorySetting()
        {
            Assert.Equal(ProgramProperties.Repository, Fx.R("getOption(\"repos\")[[\"CRAN\"]]"));
        }

        // R27: a click on a call in the function list selects its line
        [Fact]
        public void ClickOnACallInTheFunctionListSelectsItsLine()
        {
            string Script = "x <- c(4, 5, 6)\n# mean of x\nm <- mean(x)\n";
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

        [Fact]
        public void ExploreClicks()
        {
            string Script = "x <- c(4, 5, 6)\n# mean of x\nf <- function(a) {\n  b <- sum(a)\n  b\n}\nif (x[1] > 2) {\n  print(mean(x))\n} else {\n  print(2)\n}\nfor (i in 1:2) {\n  y <- max(x)\n}\nz <- with(data.frame(q = 1), q + abs(-1))\nm <- round(mean(x), 1)\n";
            bool Old = ProgramProperties.UseRParser;
            List<string> Errors = new List<string>();
            try
            {
                foreach (bool Mode in new[] { false, true })
                    Fx.Ui(() =>
                    {
                        ProgramProperties.UseRParser = Mode;
                        RWizard.RScripts S = Fx.Scripts;
                        S.AddNewScript("", "explore", Script);
                        S.UpdateFnTree();
                        TreeView Fns = RScriptsFixture.Field<TreeView>(S, "treeViewRParseFns");
                        List<TreeNode> All = new List<TreeNode>();
                        Action<TreeNodeCollection> Walk = null;
                        Walk = Ns => { foreach (TreeNode N in Ns) { All.Add(N); Walk(N.Nodes); } };
                        Walk(Fns.Nodes);
                        foreach (TreeNode N in All)
                            try
                            {
                                typeof(RWizard.RScripts).GetMethod("treeViewRParseFns_NodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                                    .Invoke(S, new object[] { Fns, new TreeNodeMouseClickEventArgs(N, MouseButtons.Left, 1, 0, 0) });
                            }
                            catch (Exception E) { Errors.Add(Mode + " " + N.Text + ": " + (E.InnerException ?? E).ToString()); }
                    });
            }
            finally
            {
                ProgramProperties.UseRParser = Old;
            }
            Assert.Empty(Errors);
        }

        // R34: a help link to a function with dots in its name asks for that function of the page's package
        [Fact]
        public void HelpLinkWithDotsAsksForTheWholeFunctionName()
        {
            RFunctionMan Man = RFunctionMan.Parse("\\name{f}\\alias{f}\\usage{f(x)}\\arguments{\\item{x}{see \\link{as.data.frame}.}}", new RPackage());
            Man.Package.Name = "base";
            RWFunctionEditor Ed = new RWFunctionEditor(Man, new List<string>(), new Hashtable(), Man.NameSection, new RCommandReference(), new List<string>(),
                null, "", false, new List<string>(), new List<string>(), new List<string>(), new RDataUserControl(), false);
            try
            {
                string[] Asked = null;
                Ed.HelpRequested += (s, a) => Asked = a;
                typeof(RWFunctionEditor).GetMethod("richTextBoxNodeHelp_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Ed, new object[] { Ed, new LinkClickedEventArgs("as.data.frame") });
                Assert.Equal(new[] { "base", "as.data.frame" }, Asked);
            }
            finally
            {
                Ed.Dispose();
            }
        }
    }
}
