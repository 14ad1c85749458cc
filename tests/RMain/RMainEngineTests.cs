/*
 * Runs R code through the main window's engine and checks what reaches the output pane, and loads
 * delimited text files into a grid through Helper. The engine tests run wholly on the UI thread
 * via Fx.Ui, clear the output box first and switch console output on only around Evaluate, so the
 * assertions see just that call's text. The CSV tests write a temporary file, let
 * DetermineSeparator pick the field separator and decimal mark, pass both to LoadCSVDataFile and
 * inspect the column names, each column's distinct values and its numeric flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RWizard;
using Xunit;

namespace Tests.RMain
{
    /// <summary>The engine and R output of the program's main window (R runs once per process): the shared RScripts fixture.</summary>
    [Collection("RScripts")]
    public class RMainEngineTests
    {
        private readonly Tests.RScripts.RScriptsFixture Fx;

        public RMainEngineTests(Tests.RScripts.RScriptsFixture fixture)
        {
            Fx = fixture;
        }

        [Fact]
        public void EvaluatePrintsRsOutputAndReturnsValues()
        {
            Fx.Ui(() =>
            {
                RWizardEngine Engine = Fx.Main.Engine;
                ROutput Output = Fx.Main.rOutput1;
                // Console output is enabled only for the Evaluate call, so rOutput1 receives the
                // printed text of this statement alone.
                RConsole.ConsoleOutputEnabled = true;
                Output.richTextBox1.Clear();
                // Evaluate returns true on error; x assigned here stays in the R session for the
                // EvaluateIntern calls below, where sum(x) is 6.
                bool error = Engine.Evaluate("x <- c(3,1,2); print(sort(x))", true, true, Output);
                RConsole.ConsoleOutputEnabled = false;
                Assert.False(error);
                Assert.Contains("[1] 1 2 3", Output.richTextBox1.Text);

                // the value of the last statement comes back as text
                Assert.Equal(new List<string> { "6" }, Engine.EvaluateIntern("sum(x)"));
                // rev(letters[1:3]) is c, b, a; collapse joins them into the single string "cba".
                Assert.Equal(new List<string> { "cba" }, Engine.EvaluateIntern("paste(rev(letters[1:3]), collapse = \"\")"));
            });
        }

        [Fact]
        public void EvaluateReportsAnRError()
        {
            Fx.Ui(() =>
            {
                RWizardEngine Engine = Fx.Main.Engine;
                ROutput Output = Fx.Main.rOutput1;
                RConsole.ConsoleOutputEnabled = true;
                Output.richTextBox1.Clear();
                bool error = Engine.Evaluate("stop(\"boom\")", true, true, Output);
                RConsole.ConsoleOutputEnabled = false;
                Assert.True(error);
                // R reports a top-level stop as "Error: boom", and geterrmessage below still holds
                // the same message afterwards.
                Assert.Contains("Error: boom", Output.richTextBox1.Text);
                Assert.Contains("boom", Engine.EvaluateIntern("geterrmessage()")[0]);
            });
        }
    }

    /// <summary>
    /// Takes no fixture but stays in the "RScripts" collection, so it never runs in parallel with
    /// the window tests.
    /// </summary>
    [Collection("RScripts")]
    public class RMainCsvTests
    {
        [Fact]
        public void SemicolonFileWithDecimalCommaIsLoadedIntoTheGrid()
        {
            string file = Path.Combine(Path.GetTempPath(), "rmain_" + Guid.NewGuid().ToString("N") + ".csv");
            // Semicolon-separated fields, decimal commas and a header name containing spaces.
            File.WriteAllText(file, "height;name of site\n1,5;north\n2,25;south\n");
            try
            {
                char sep, dec;
                int english;
                Helper.DetermineSeparator(file, "", out sep, out dec, out english);
                Assert.Equal(';', sep);
                Assert.Equal(',', dec);

                // With AllowUserToAddRows off the grid has no empty new row, so Rows.Count counts
                // data rows only.
                DataGridView grid = new DataGridView();
                grid.AllowUserToAddRows = false;
                ArrayList names;
                List<HashSet<string>> values;
                List<bool> isNumeric;
                bool cut = Helper.LoadCSVDataFile(grid, file, dec, sep, -1, -1, out names, out values, out isNumeric);

                Assert.False(cut);
                // The spaces of "name of site" become dots, as in R column names.
                Assert.Equal(new ArrayList { "height", "name.of.site" }, names);
                Assert.Equal(new List<bool> { true, false }, isNumeric);
                Assert.Equal(2, grid.Rows.Count);
                // "2,25" read with the comma as decimal mark is the double 2.25.
                Assert.Equal(2.25, (double)grid.Rows[1].Cells[0].Value);
                Assert.Equal("south", grid.Rows[1].Cells[1].Value);
                Assert.True(values[1].SetEquals(new[] { "north", "south" }));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CommaFileWithEmptyFirstValueIsStillNumeric()
        {
            string file = Path.Combine(Path.GetTempPath(), "rmain_" + Guid.NewGuid().ToString("N") + ".csv");
            // Column a's first data value is empty; the 3.5 below still makes the column numeric.
            File.WriteAllText(file, "a,b\n,x\n3.5,y\n");
            try
            {
                char sep, dec;
                int english;
                Helper.DetermineSeparator(file, "", out sep, out dec, out english);
                Assert.Equal(',', sep);
                Assert.Equal('.', dec);

                ArrayList names;
                List<HashSet<string>> values;
                List<bool> isNumeric;
                Helper.LoadCSVDataFile(new DataGridView(), file, dec, sep, -1, -1, out names, out values, out isNumeric);
                Assert.Equal(new List<bool> { true, false }, isNumeric);
                // a later row with fewer fields is passed over while the first value is looked for
                File.WriteAllText(file, "a,b\nx,\n1\n2,3\n");
                Helper.LoadCSVDataFile(new DataGridView(), file, dec, sep, -1, -1, out names, out values, out isNumeric);
                Assert.Equal(new List<bool> { false, true }, isNumeric);
                // a trailing separator gives a row one field more than the header; with an end column, a short row stops at its last field
                File.WriteAllText(file, "a,b\n1,2,\n3\n");
                Helper.LoadCSVDataFile(new DataGridView(), file, dec, sep, -1, -1, out names, out values, out isNumeric);
                // Column b holds only "2": neither the extra empty third field nor the missing b
                // of row "3" adds a value.
                Assert.True(values[1].SetEquals(new[] { "2" }));
                // With 3 as end column the names still come only from the two header fields.
                Helper.LoadCSVDataFile(new DataGridView(), file, dec, sep, -1, 3, out names, out values, out isNumeric);
                Assert.Equal(new ArrayList { "a", "b" }, names);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
