/*
 * Exercises the script editor's features that do not run R, on the shared main window from the
 * collection fixture. Each test adds a fresh tab with AddNewScript inside Fx.Ui, then reads
 * CurrentScriptTextBox at once, relying on the new tab being the current one. It then drives the
 * editor's own handlers or public methods and reads back tab titles, text and private tree views
 * through reflection. Error messages are checked through Fx.DialogTexts, which the fixture fills
 * as its timer closes modal dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RWizard;
using Xunit;

namespace Tests.RScripts
{
    /// <summary>
    /// Jobs of the script editor (RScripts) that do not run R code: tabs, save/open, undo/redo, select
    /// all, search and replace, the function tree of the script and the show/hide buttons.
    /// </summary>
    [Collection("RScripts")]
    public class ScriptEditorTests
    {
        /// <summary>
        /// xUnit hands every class in the "RScripts" collection the same fixture, so open tabs, R
        /// variables and the evaluation-mode combo box carry over from one test to the next.
        /// </summary>
        private readonly RScriptsFixture Fx;
        private RWizard.RScripts S { get { return Fx.Scripts; } }

        public ScriptEditorTests(RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        /// <summary>
        /// Texts of the direct nodes only, not their children, trimmed of surrounding spaces;
        /// callers wrap it in Fx.Ui because it reads a control.
        /// </summary>
        private static string[] Texts(TreeNodeCollection Nodes)
        {
            return Nodes.Cast<TreeNode>().Select(n => n.Text.Trim()).ToArray();
        }

        [Fact]
        public void FunctionTreeListsTheCallsOfTheScript()
        {
            string Script = "x <- c(4, 5, 6)\n# mean of x\nm <- mean(x)\nprint(sum(x))\n";
            TreeView Fns = Fx.Ui(() =>
            {
                S.AddNewScript("", "fntree", Script);
                S.UpdateFnTree();
                // The tree view is private, so Field reads it by reflection; the control is
                // returned and its nodes are read in later Ui calls.
                return RScriptsFixture.Field<TreeView>(S, "treeViewRParseFns");
            });
            Assert.Equal(new[] { "mean", "print" }, Fx.Ui(() => Texts(Fns.Nodes)));
            // Index 1 is print's node, whose only child is sum.
            Assert.Equal(new[] { "sum" }, Fx.Ui(() => Texts(Fns.Nodes[1].Nodes)));

            // a double quote inside single quotes opens no string, nor does an apostrophe in a comment
            TreeView Quoted = Fx.Ui(() =>
            {
                S.AddNewScript("", "fntreequoted", "s <- 'x \"y'; print(s)\nplot(1,  # don't\n  2)\n");
                S.UpdateFnTree();
                return RScriptsFixture.Field<TreeView>(S, "treeViewRParseFns");
            });
            // If either quote had opened a string, print or plot would be lost from the top level.
            Assert.Equal(new[] { "print", "plot" }, Fx.Ui(() => Texts(Quoted.Nodes)));
        }

        [Fact]
        public void ParseErrorMarksTheLineAndShowsTheReason()
        {
            Fx.Ui(() => S.AddNewScript("", "parseerror", "a <- 1\nb <- mean(c(1, 2)\n"));
            // The fixture's timer adds to this list on the UI thread, so the list is only touched
            // under its lock.
            lock (Fx.DialogTexts) Fx.DialogTexts.Clear();
            // The error box is modal; it runs inside this Invoke, the timer closes it with OK and
            // records its text, and only then does Invoke return.
            Fx.Ui(() => S.UpdateFnTree());
            lock (Fx.DialogTexts) Assert.Contains(Fx.DialogTexts, t => t.Contains("Line number 2") && t.Contains("\")\" not found"));
        }

        [Fact]
        public void SavedScriptOpensWithTheSameText()
        {
            string Dir = Path.Combine(Path.GetTempPath(), "rscripts_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            string FilePath = Path.Combine(Dir, "roundtrip.R");
            string Text = "a <- 1\nb <- a + 1\n";
            string Tab = Fx.Ui(() =>
            {
                S.AddNewScript(FilePath, "roundtrip", Text);
                // Appending text and calling CurrentScriptChanged marks the tab as changed, so its
                // title gains "*"; saving removes it again, giving "roundtrip*|roundtrip".
                S.CurrentScriptTextBox.Text += "print(b)\n";
                S.CurrentScriptChanged();
                string Before = ((TabPage)S.CurrentScriptTextBox.Tag).Text;
                S.SaveScriptClicked();
                return Before + "|" + ((TabPage)S.CurrentScriptTextBox.Tag).Text;
            });
            Assert.Equal("roundtrip*|roundtrip", Tab);
            // The text was given with "\n" only, yet the file holds "\r\n" line ends.
            Assert.Equal("a <- 1\r\nb <- a + 1\r\nprint(b)\r\n", File.ReadAllText(FilePath));
            // What LoadScriptClicked does once the file dialog has given the path:
            string Reopened = Fx.Ui(() =>
            {
                S.AddNewScript(FilePath, Path.GetFileNameWithoutExtension(FilePath), Helper.ReadTextFile(FilePath));
                // The "\r" is dropped so the reopened text can be compared with the "\n"-only text
                // it started from.
                return S.CurrentScriptTextBox.Text.Replace("\r", "");
            });
            Assert.Equal(Text + "print(b)\n", Reopened);
            Directory.Delete(Dir, true);
        }

        [Fact]
        public void UndoRedoAndSelectAll()
        {
            string[] R = Fx.Ui(() =>
            {
                S.AddNewScript("", "undo", "a <- 1\n");
                SyntaxRichTextBox Box = S.CurrentScriptTextBox;
                // Setting Text directly is one edit, so a single undo goes back to the first line
                // only and redo brings the second one back.
                Box.Text = "a <- 1\nb <- 2\n";
                S.toolStripButtonUndo_Click(null, EventArgs.Empty);
                string AfterUndo = Box.Text;
                S.toolStripButtonRedo_Click(null, EventArgs.Empty);
                string AfterRedo = Box.Text;
                S.toolStripButtonSelectAll_Click(null, EventArgs.Empty);
                return new[] { AfterUndo, AfterRedo, Box.SelectedText };
            });
            Assert.Equal("a <- 1\n", R[0]);
            Assert.Equal("a <- 1\nb <- 2\n", R[1]);
            Assert.Equal("a <- 1\nb <- 2\n", R[2]);
        }

        [Fact]
        public void SearchAndReplaceInTheCurrentScript()
        {
            string[] R = Fx.Ui(() =>
            {
                S.AddNewScript("", "replace", "x <- 1\ny <- X + x\n");
                SearchReplace SR = new SearchReplace(S);
                SR.textBoxSearch.Text = "x";
                SR.textBoxReplace.Text = "value";
                SR.checkBoxMatchCase.Checked = true;
                int Count = SR.ReplaceAll();
                // The dialog is closed inside the same Ui call so no window is left open for later
                // tests.
                SR.Close();
                return new[] { Count.ToString(), S.CurrentScriptTextBox.Text, ((TabPage)S.CurrentScriptTextBox.Tag).Text };
            });
            Assert.Equal(new[] { "2", "value <- 1\ny <- X + value\n", "replace*" }, R);
        }

        [Fact]
        public void ToolbarShowsAndHidesThePanels()
        {
            bool[] R = Fx.Ui(() =>
            {
                // Each state is taken before the first round of clicks, so Changed shows whether
                // each button toggled its own panel.
                bool Ref = Fx.Main.splitContainer1.Panel1Collapsed;
                bool Data = Fx.Main.splitContainerRight.Panel2Collapsed;
                bool Browser = Fx.Main.rWorkingDirectoryBrowser1.Visible;
                bool Tree = S.splitContainer2.Panel2Collapsed;
                foreach (string B in new[] { "toolStripButtonCommandoRef", "toolStripButtonShowHideData", "toolStripButtonShowHideWorkingDirectoryBrowsesr", "toolStripButtonShowHideParseTree" })
                    RScriptsFixture.Field<ToolStripButton>(S, B).PerformClick();
                bool[] Changed = new[] { Ref != Fx.Main.splitContainer1.Panel1Collapsed, Data != Fx.Main.splitContainerRight.Panel2Collapsed,
                    Browser != Fx.Main.rWorkingDirectoryBrowser1.Visible, Tree != S.splitContainer2.Panel2Collapsed };
                // The second round of clicks puts every panel back, so later tests see the layout
                // they started with.
                foreach (string B in new[] { "toolStripButtonCommandoRef", "toolStripButtonShowHideData", "toolStripButtonShowHideWorkingDirectoryBrowsesr", "toolStripButtonShowHideParseTree" })
                    RScriptsFixture.Field<ToolStripButton>(S, B).PerformClick();
                return Changed;
            });
            Assert.Equal(new[] { true, true, true, true }, R);
        }
    }
}
