/*
 * Runs R code through the editor and checks the results in R itself with Fx.R, which evaluates
 * through the same engine. A test picks an evaluation mode by setting
 * toolStripComboBoxEvalMethod.SelectedIndex, adds a tab, places the caret or a selection and calls
 * Execute_Click on the UI thread. The R session is shared by every test in the collection, so each
 * test uses its own variable names and most set index 1 again when done. Static settings a test
 * changes (UseRParser, ApplicationStartupPath) are put back in finally blocks, and error texts are
 * read from the fixture's DialogTexts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ModestRLib.Geometry;
using RWizard;
using TorleNo;
using Xunit;

namespace Tests.RScripts
{
    /// <summary>
    /// Jobs of the script editor that run R code: the current line, the selection, the whole script,
    /// the evaluation modes, the watched-folder queue, the R parse tree, the VIF macro and the
    /// world-regions macro.
    /// </summary>
    [Collection("RScripts")]
    public class ScriptRunTests
    {
        private readonly RScriptsFixture Fx;
        private RWizard.RScripts S { get { return Fx.Scripts; } }

        public ScriptRunTests(RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        /// <summary>
        /// Puts an empty selection at the start of the given zero-based line, so Execute_Click runs
        /// the statement at the caret rather than a selection.
        /// </summary>
        private void Caret(int Line)
        {
            S.CurrentScriptTextBox.Select(S.CurrentScriptTextBox.GetFirstCharIndexFromLine(Line), 0);
        }

        [Fact]
        public void CurrentLineRunsInEachEvaluationMode()
        {
            string[] Modes = { "Parse", "Eager", "RGui" };
            for (int m = 0; m < Modes.Length; m++)
            {
                // A separate name for each pass keeps a value left by an earlier mode from passing
                // this pass's checks; for m = 1 the script is "rs_line1 <- 6 * 7" then "rs_line1b
                // <- rs_line1 + 1".
                string V = "rs_line" + m;
                Fx.Ui(() =>
                {
                    S.toolStripComboBoxEvalMethod.SelectedIndex = m;
                    S.AddNewScript("", "line" + m, V + " <- 6 * 7\n" + V + "b <- " + V + " + 1\n");
                    Caret(0);
                    S.Execute_Click(null, EventArgs.Empty);
                });
                Assert.Equal(Modes[m], Fx.Ui(() => S.EvaluationMethod.ToString()));
                // 6 * 7 = 42 exists while the b variable does not, so exactly one statement ran.
                Assert.Equal("42", Fx.R(V));
                Assert.Equal("FALSE", Fx.R("exists(\"" + V + "b\")"));
                // the caret has moved on to the next statement, which runs next
                Fx.Ui(() => S.Execute_Click(null, EventArgs.Empty));
                // 42 + 1 = 43 from the second statement.
                Assert.Equal("43", Fx.R(V + "b"));
            }

            // a single-quoted '#' or ';' is text, not a comment or the end of the statement
            Fx.Ui(() =>
            {
                S.toolStripComboBoxEvalMethod.SelectedIndex = 1;
                // The literal 'a#b;c' has five characters, so nchar of 5 shows the whole literal
                // reached R.
                S.AddNewScript("", "quoted", "rs_sq <- 'a#b;c'\n");
                Caret(0);
                S.Execute_Click(null, EventArgs.Empty);
            });
            Assert.Equal("5", Fx.R("nchar(rs_sq)"));
            // Back to index 1 (Eager) for the tests that follow.
            Fx.Ui(() => S.toolStripComboBoxEvalMethod.SelectedIndex = 1);
        }

        [Fact]
        public void SelectionRunsOnlyTheSelectedLines()
        {
            Fx.Ui(() =>
            {
                S.toolStripComboBoxEvalMethod.SelectedIndex = 1;
                S.AddNewScript("", "selection", "rs_c <- 2\nrs_d <- rs_c * 10\nrs_e <- 5\n");
                int End = S.CurrentScriptTextBox.GetFirstCharIndexFromLine(2);
                S.CurrentScriptTextBox.Select(0, End);
                S.Execute_Click(null, EventArgs.Empty);
            });
            // rs_d = 2 * 10 = 20.
            Assert.Equal("20", Fx.R("rs_d"));
            Assert.Equal("FALSE", Fx.R("exists(\"rs_e\")"));
        }

        [Fact]
        public void WholeScriptRunsInScriptMode()
        {
            Fx.Ui(() =>
            {
                // Index 3 runs the whole script: rs_f starts at 3 and is doubled three times to
                // 24, and cat prints "x 24".
                S.toolStripComboBoxEvalMethod.SelectedIndex = 3;
                S.AddNewScript("", "scriptmode", "rs_f <- 3\nfor (i in 1:3) rs_f <- rs_f * 2\ncat('x', rs_f)\n");
                Caret(0);
                S.Execute_Click(null, EventArgs.Empty);
                // The mode is reset inside the same Ui call, right after the run.
                S.toolStripComboBoxEvalMethod.SelectedIndex = 1;
            });
            Assert.Equal("24", Fx.R("rs_f"));
            // the script's printed output reaches the output window
            Assert.Contains("x 24", Fx.Ui(() => S.ROutput.richTextBox1.Text));

            // without its output folder the run gives no output file, and the engine still takes the next command
            string Out = Path.Combine(ProgramProperties.AppDataPath, "ScriptMode");
            // Directory.Delete throws when the folder is missing, so this needs the folder to
            // exist at this point.
            Directory.Delete(Out, true);
            try
            {
                Fx.Ui(() =>
                {
                    S.toolStripComboBoxEvalMethod.SelectedIndex = 3;
                    Caret(0);
                    S.Execute_Click(null, EventArgs.Empty);
                    S.toolStripComboBoxEvalMethod.SelectedIndex = 1;
                });
                // The check is only that the engine is ready for the next command after a run that
                // had no output folder.
                Assert.True(S.Engine.ReadyForEvaluation);
            }
            finally
            {
                // Recreated even when the check fails, so later script-mode runs find their
                // folder.
                Directory.CreateDirectory(Out);
            }
        }

        [Fact]
        public void ScriptFromTheWatchedFolderIsOpenedRunAndClosed()
        {
            // Tab count before the run, to show the watched-folder script's tab is closed again
            // afterwards.
            int Tabs = Fx.Ui(() => RScriptsFixture.Field<TabControl>(S, "tabControlScripts").TabCount);
            // what the engine's watcher does with a new *.r file
            Fx.Ui(() => S.Invoke(S.NewScriptDelegate, "/tmp/auto.r", "auto", "rs_auto <- 99\nrs_auto2 <- rs_auto + 1\n"));
            // The run finishes after the delegate returns, so the test polls R for up to 60
            // seconds and then waits one more second before counting tabs.
            DateTime Until = DateTime.Now.AddSeconds(60);
            while (Fx.R("exists(\"rs_auto2\")") != "TRUE" && DateTime.Now < Until) Thread.Sleep(200);
            Thread.Sleep(1000);
            // rs_auto2 = 99 + 1.
            Assert.Equal("100", Fx.R("rs_auto2"));
            Assert.Equal(Tabs, Fx.Ui(() => RScriptsFixture.Field<TabControl>(S, "tabControlScripts").TabCount));
        }

        [Fact]
        public void RParserTreeKeepsCommentsAndListsTheCalls()
        {
            // Filled inside the Ui lambda and read after it returns.
            TreeView Fns = null, Tree = null;
            try
            {
                Fx.Ui(() =>
                {
                    // UseRParser is static, so it is switched on only around this call and
                    // switched off in finally even if the call throws.
                    ProgramProperties.UseRParser = true;
                    S.AddNewScript("", "rparser", "# keep this comment\nx <- c(1, 2)\nprint(mean(x))\n");
                    // Fills both trees: the function tree and the full parse tree.
                    S.UpdateRParseTree();
                    Fns = RScriptsFixture.Field<TreeView>(S, "treeViewRParseFns");
                    Tree = RScriptsFixture.Field<TreeView>(S, "treeViewRParser");
                });
            }
            finally
            {
                ProgramProperties.UseRParser = false;
            }
            // print is the only top node and mean, called inside it, is its one child.
            Assert.Equal(new[] { "print" }, Fx.Ui(() => Fns.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
            Assert.Equal(new[] { "mean" }, Fx.Ui(() => Fns.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
            // All flattens the parse tree depth-first; each node's Tag is a parse row whose
            // ToString holds the token type and text.
            List<object> Rows = Fx.Ui(() => All(Tree.Nodes).Select(n => n.Tag).ToList());
            Assert.Contains(Rows, r => r != null && Fx.Ui(() => r.ToString()).Contains("COMMENT::# keep this comment"));
            Assert.Contains(Rows, r => r != null && Fx.Ui(() => r.ToString()).Contains("SYMBOL::x"));
            // Every row whose text has ": SYMBOL:" must have its public Terminal field set, read
            // by reflection on the row's own type.
            Assert.True(Fx.Ui(() => Rows.Where(r => r != null && r.ToString().Contains(": SYMBOL:")).All(r => (bool)r.GetType().GetField("Terminal").GetValue(r))));
        }

        [Fact]
        public void RParserErrorNamesTheLine()
        {
            // Cleared before the script is added because with the R parser on, AddNewScript alone
            // already shows the parse error.
            lock (Fx.DialogTexts) Fx.DialogTexts.Clear();
            try
            {
                Fx.Ui(() =>
                {
                    ProgramProperties.UseRParser = true;
                    S.AddNewScript("", "rparsererror", "a <- 1\nb <- (2 +\n");
                });
            }
            finally
            {
                ProgramProperties.UseRParser = false;
            }
            lock (Fx.DialogTexts) Assert.Contains(Fx.DialogTexts, t => t.StartsWith("Parse error") && t.Contains("Line number 3") && t.Contains("unexpected end of input"));
        }

        [Fact]
        public void RParserErrorInASelectionNamesTheScriptLine()
        {
            try
            {
                Fx.Ui(() =>
                {
                    ProgramProperties.UseRParser = true;
                    S.toolStripComboBoxEvalMethod.SelectedIndex = 1;
                    S.AddNewScript("", "rparserselection", "a <- 1\nb <- 2\nc <- 3\nd <- 4 +* 2\n");
                });
                // Cleared after AddNewScript, whose own parse error for this script would
                // otherwise match too, so only the message from running the selection counts.
                lock (Fx.DialogTexts) Fx.DialogTexts.Clear();
                Fx.Ui(() =>
                {
                    int Start = S.CurrentScriptTextBox.GetFirstCharIndexFromLine(2);
                    S.CurrentScriptTextBox.Select(Start, S.CurrentScriptTextBox.TextLength - Start);
                    S.Execute_Click(null, EventArgs.Empty);
                });
            }
            finally
            {
                ProgramProperties.UseRParser = false;
            }
            // Requiring the newline right after the 4 keeps a number such as 40 from matching.
            lock (Fx.DialogTexts) Assert.Contains(Fx.DialogTexts, t => t.StartsWith("Parse error") && t.Contains("Line number 4" + Environment.NewLine));
        }

        /// <summary>
        /// Depth-first with each parent before its children.
        /// </summary>
        private static IEnumerable<TreeNode> All(TreeNodeCollection Nodes)
        {
            foreach (TreeNode N in Nodes)
            {
                yield return N;
                foreach (TreeNode C in All(N.Nodes)) yield return C;
            }
        }

        [Fact]
        public void VIFMacroLeavesTheVIFObjectOfTheDataFrame()
        {
            string Work = Fx.Ui(() => ProgramProperties.Workfolder);
            // File.Delete does nothing for a missing file; removing it first means the later
            // Exists check shows this run wrote it.
            File.Delete(Path.Combine(Work, "VIF_Created.txt"));
            // Three numeric columns and one letter column; VIF_variables names only the numeric
            // ones, which must come back in VIF$Variables.
            Fx.R("vifdata <- data.frame(a = c(1, 2, 3, 4, 5, 6), b = c(2, 1, 4, 3, 6, 5), c = c(5, 3, 2, 6, 1, 1), d = letters[1:6])");
            Fx.R("VIF_variables <- c(\"a\", \"b\", \"c\")");
            lock (Fx.DialogTexts) Fx.DialogTexts.Clear();
            Fx.Ui(() =>
            {
                S.toolStripComboBoxEvalMethod.SelectedIndex = 1;
                S.AddNewScript("", "vif", "@_VIF_[Data=vifdata, Threshold=5]\n");
                Caret(0);
                S.Execute_Click(null, EventArgs.Empty);
            });
            Assert.Equal("a,b,c", Fx.R("paste(VIF$Variables, collapse = \",\")"));
            Assert.True(File.Exists(Path.Combine(Work, "VIF_Created.txt")));
            // The macro must not leave this helper object in the session.
            Assert.Equal("FALSE", Fx.R("exists(\"XX_VIFdata1\")"));
            // With the usdm package installed the VIF values must all be numbers; without it a
            // message naming usdm is expected instead.
            if (Fx.R("requireNamespace(\"usdm\", quietly = TRUE)") == "TRUE")
                Assert.Equal("FALSE", Fx.R("any(is.na(VIF$VIF))"));
            else
                lock (Fx.DialogTexts) Assert.Contains(Fx.DialogTexts, t => t.Contains("usdm"));
        }

        [Fact]
        public void BuildAdworldGivesOneRowPerPointAndNAsBetweenRings()
        {
            // Region "A>B" has two triangles and region "C" has one.
            List<KeyValuePair<string, List<ExPolygonF>>> Regions = new List<KeyValuePair<string, List<ExPolygonF>>>
            {
                new KeyValuePair<string, List<ExPolygonF>>("A>B", new List<ExPolygonF> {
                    new ExPolygonF(new List<PointF> { new PointF(0, 0), new PointF(1, 0), new PointF(1, 1) }),
                    new ExPolygonF(new List<PointF> { new PointF(5, 5), new PointF(6, 5), new PointF(6, 6) }) }),
                new KeyValuePair<string, List<ExPolygonF>>("C", new List<ExPolygonF> {
                    new ExPolygonF(new List<PointF> { new PointF(-2.5f, 3), new PointF(-1, 3), new PointF(-1, 4) }) })
            };
            Fx.Ui(() => Helper.BuildAdworld(S.Engine, Regions, "rs_adworld"));
            // One row per point with an NA row after each ring except the last: 3 points, NA, 3
            // points, NA, 3 points, 11 rows in all.
            Assert.Equal("0,1,1,NA,5,6,6,NA,-2.5,-1,-1", Fx.R("paste(rs_adworld$Lon, collapse = \",\")"));
            Assert.Equal("0,0,1,NA,5,5,6,NA,3,3,4", Fx.R("paste(rs_adworld$Lat, collapse = \",\")"));
            // The NA row between A>B's own rings keeps the area name; only the one between the two
            // regions has NA as its Area.
            Assert.Equal("A>B,A>B,A>B,A>B,A>B,A>B,A>B,NA,C,C,C", Fx.R("paste(rs_adworld$Area, collapse = \",\")"));
        }

        [Fact]
        public void AdworldMacroReadsTheRegionsFromTheSelectionsDB()
        {
            // ModestRPreSelectionsPath follows ApplicationStartupPath, so pointing it at a fresh
            // temp folder gives the macro a new selections database; the old value is restored in
            // finally.
            string OldStart = ProgramProperties.ApplicationStartupPath;
            string Start = Path.Combine(Path.GetTempPath(), "rscripts_adworld_" + Guid.NewGuid().ToString("N"));
            try
            {
                ProgramProperties.ApplicationStartupPath = Start;
                Directory.CreateDirectory(Path.GetDirectoryName(ProgramProperties.ModestRPreSelectionsPath));
                ModestRSelectionsDB DB = ModestRSelectionsDB.CreateSelectionsDB(ProgramProperties.ModestRPreSelectionsPath);
                string Name;
                // Two top-level regions, placed at NODONIVELCERO.
                DB.InsertSelection("Europe", "", ModestRSelectionsDB.NODONIVELCERO, null, null, null, false, false, false, true, out Name);
                DB.InsertSelection("America", "", ModestRSelectionsDB.NODONIVELCERO, null, null, null, false, false, false, true, out Name);
                long Europe = DB.GetKey("Europe"), America = DB.GetKey("America");
                // two regions called Spain: the script's "Europe>Spain" must pick the one below Europe
                DB.InsertSelection("Spain", "", Europe, Square(-9, 36, 3), null, null, false, false, false, true, out Name);
                DB.InsertSelection("Spain", "", America, Square(-70, 10, 1), null, null, false, false, false, true, out Name);
                DB.InsertSelection("France", "", Europe, Square(0, 43, 5), null, null, false, false, false, true, out Name);

                Fx.Ui(() =>
                {
                    S.toolStripComboBoxEvalMethod.SelectedIndex = 1;
                    S.AddNewScript("", "adworld", "@_Build_AdWorld_\nArea=c(\"Europe>Spain\", \"France\")\n");
                    Caret(0);
                    S.Execute_Click(null, EventArgs.Empty);
                });
                // Picking the Spain below Europe gives -9..-6, then an NA separator, then France's
                // square 0, 5, 5, 0; without a list the result goes to adworld1.
                Assert.Equal("-9,-6,-6,-9,NA,0,5,5,0", Fx.R("paste(adworld1$Lon, collapse = \",\")"));
                Assert.Equal("Europe>Spain,Europe>Spain,Europe>Spain,Europe>Spain,NA,France,France,France,France", Fx.R("paste(adworld1$Area, collapse = \",\")"));

                // the regions to leave out go to adworld2
                Fx.Ui(() =>
                {
                    // With a list, the Area entries go to adworld1 and the exclude entries to
                    // adworld2, so adworld1 now holds only Spain.
                    S.AddNewScript("", "adworld2", "@_Build_AdWorld_\nrs_regions <- list(Area=c(\"Europe>Spain\"), exclude=c(\"France\"))\n");
                    Caret(0);
                    S.Execute_Click(null, EventArgs.Empty);
                });
                Assert.Equal("-9,-6,-6,-9", Fx.R("paste(adworld1$Lon, collapse = \",\")"));
                Assert.Equal("0,5,5,0", Fx.R("paste(adworld2$Lon, collapse = \",\")"));
                Assert.Equal("France", Fx.R("paste(unique(adworld2$Area), collapse = \",\")"));
            }
            finally
            {
                ProgramProperties.ApplicationStartupPath = OldStart;
                // Cleanup errors are ignored so they cannot hide the test's result.
                try { Directory.Delete(Start, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// One ring of four corners, (X,Y), (X+Side,Y), (X+Side,Y+Side), (X,Y+Side), without
        /// repeating the first point.
        /// </summary>
        private static List<ExPolygonF> Square(float X, float Y, float Side)
        {
            return new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(X, Y), new PointF(X + Side, Y), new PointF(X + Side, Y + Side), new PointF(X, Y + Side) }) };
        }
    }
}
