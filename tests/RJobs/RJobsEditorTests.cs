using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RWizard;
using Tests.RScripts;
using Xunit;

namespace Tests.RJobs
{
    /// <summary>Jobs of the function wizard and the script editor (R38, R30), through the running main window.</summary>
    [Collection("RScripts")]
    public class RJobsEditorTests
    {
        private readonly RScriptsFixture Fx;

        public RJobsEditorTests(RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        // R38: a filter hides the grid rows that do not match and becomes an R subset() of the data
        [Fact]
        public void FilterHidesNonMatchingRowsAndWritesASubset()
        {
            string File1 = Path.Combine(Path.GetTempPath(), "rjobs_" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(File1, "dist,speed\n2,4\n10,7\n20,12\n");
            string OldDec = ProgramProperties.DecimalSeparator;
            try
            {
                Fx.Ui(() =>
                {
                    ProgramProperties.DecimalSeparator = ".";
                    RFunctionMan Man = RFunctionMan.Parse("\\name{lm}\\alias{lm}\\usage{lm(formula, data)}\\arguments{\\item{formula}{f.}\\item{data}{d.}}", new RPackage());
                    Man.Package.Name = "stats";
                    RWFunctionEditor Ed = new RWFunctionEditor(Man, new List<string>(), new Hashtable(), Man.NameSection, new RCommandReference(), new List<string>(),
                        null, "", false, new List<string>(), new List<string>(), new List<string>(), new RDataUserControl(), false);
                    try
                    {
                        bool Applied = false, WithFilter = false;
                        typeof(RWFunctionEditor).GetMethod("LoadDataFile", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(Ed, new object[] { File1, true, Applied, File1, WithFilter });
                        typeof(RWFunctionEditor).GetMethod("ApplyFilter", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(Ed, new object[] { "[dist]>5 AND [speed]<9", true });
                        DataGridView Grid = RScriptsFixture.Field<DataGridView>(Ed, "dataGridView111");
                        // by hand: (2,4) fails dist>5, (20,12) fails speed<9; only (10,7) is left
                        Assert.Equal(new[] { "10" }, Grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Visible).Select(r => Convert.ToString(r.Cells[0].Value)).ToArray());
                        Assert.Equal("data<-subset(data,dist>5 & speed<9)" + Environment.NewLine, RScriptsFixture.Field<string>(Ed, "CommandPre2"));
                    }
                    finally
                    {
                        Ed.Dispose();
                    }
                });
            }
            finally
            {
                ProgramProperties.DecimalSeparator = OldDec;
                File.Delete(File1);
            }
        }

        // R30: a help request attaches the package and shows the function's help page in the output window
        [Fact]
        public void HelpRequestAttachesThePackageAndFindsTheHelpPage()
        {
            try
            {
                Fx.Ui(() => typeof(RWizard.RScripts).GetMethod("funcEditor_HelpRequested", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Fx.Scripts, new object[] { Fx.Scripts, new[] { "splines", "interpSpline" } }));
                Assert.Equal("TRUE", Fx.R("\"package:splines\" %in% search()"));
                // help() gives the page's path: <library>/splines/help/interpSpline
                Assert.Equal("splines/help/interpSpline", Fx.R("paste(basename(dirname(dirname(HELP_RETURN99[1]))), \"help\", basename(HELP_RETURN99[1]), sep=\"/\")"));
                // the page's text as R's console shows it: its title and sections
                string Shown = Fx.Ui(() => Fx.Main.rOutput1.richTextBox1.Text);
                Assert.Contains("Create an Interpolation Spline", Shown);
                Assert.Contains("Usage:", Shown);
            }
            finally
            {
                Fx.R("{ if (exists(\"HELP_RETURN99\")) rm(HELP_RETURN99); if (\"package:splines\" %in% search()) detach(\"package:splines\"); \"\" }");
            }
        }
        // R26: a call of the function list, edited in the wizard, is rewritten in the script (also with either parser
        // when an argument holds a with() call without braces), and can be taken from the list and edited again
        [Theory]
        [InlineData(false, "rev(x)", "x <- c(4, 5, 6)\nm <- mean(x = rev(x))")]
        [InlineData(false, "with(list(x = x), rev(x))", "x <- c(4, 5, 6)\nm <- mean(x = with(list(x = x), rev(x)))")]
        [InlineData(true, "with(list(x = x), rev(x))", "x<-c(4, 5, 6)\nm<-mean(x=with(list(x=x), rev(x)))")]
        public void CallEditedInTheWizardIsRewrittenInTheScript(bool UseRParser, string NewX, string Expected)
        {
            bool Old = ProgramProperties.UseRParser;
            Fx.AutoCloseDialogs = false;
            try
            {
                Fx.Ui(() =>
                {
                    ProgramProperties.UseRParser = UseRParser;
                    Fx.Scripts.AddNewScript("", "fnedit", "x <- c(4, 5, 6)\nm <- mean(x)\n");
                    if (UseRParser) Fx.Scripts.UpdateRParseTree(); else Fx.Scripts.UpdateFnTree();
                });
                string Script = null;
                foreach (string Value in new[] { NewX, "sort(x)" })
                {
                    Fx.Main.BeginInvoke(new Action(() =>
                    {
                        TreeView Fns = RScriptsFixture.Field<TreeView>(Fx.Scripts, "treeViewRParseFns");
                        typeof(RWizard.RScripts).GetMethod("treeViewRParseFns_NodeMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(Fx.Scripts, new object[] { Fns, new TreeNodeMouseClickEventArgs(Fns.Nodes[0], MouseButtons.Left, 2, 0, 0) });
                    }));
                    RWFunctionEditor Ed = Fx.OpenedForm<RWFunctionEditor>(30);
                    Assert.NotNull(Ed);
                    Script = Fx.Ui(() =>
                    {
                        // the user changes the argument x of the shown form to rev(x); by hand: mean(x = rev(x))
                        TextBox X = RScriptsFixture.Field<List<TextBox>>(Ed, "TextBoxes").First(t => t.Tag is object[] && ((RFunctionArg)((object[])t.Tag)[0]).Name == "x");
                        X.Text = Value;
                        typeof(RWFunctionEditor).GetMethod("btAccept_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Ed, new object[] { Ed, EventArgs.Empty });
                        if (!Ed.IsDisposed) Ed.Close();
                        return Fx.Scripts.CurrentScriptTextBox.Text;
                    });
                    if (Value == NewX) Assert.Equal(Expected, Script.Replace("\r", "").TrimEnd('\n'));
                }
                // the same call, taken again from the function list: the second value replaces the first
                Assert.Contains("sort(x)", Script);
                Assert.DoesNotContain("rev(x)", Script);
            }
            finally
            {
                Fx.AutoCloseDialogs = true;
                ProgramProperties.UseRParser = Old;
            }
        }
    }
}
