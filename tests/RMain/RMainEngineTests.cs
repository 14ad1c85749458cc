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
    /// <summary>One R session for all engine tests (R runs once per process).</summary>
    public class REngineFixture
    {
        public RWizardEngine Engine;
        public ROutput Output = new ROutput();

        public REngineFixture()
        {
            // RGraphicWindow reads its two icons from the start-up folder
            foreach (string icon in new[] { "CloseOne24.png", "CloseAll24.png" })
            {
                string f = Path.Combine(Application.StartupPath, icon);
                if (!File.Exists(f)) using (Bitmap b = new Bitmap(24, 24)) b.Save(f, System.Drawing.Imaging.ImageFormat.Png);
            }
            Engine = new RWizardEngine(ProgramProperties.RPath, Output, null);
            Engine.OutputWindow = Output;
            Engine.GraphicWindow = new RGraphicWindow();
        }
    }

    public class RMainEngineTests : IClassFixture<REngineFixture>
    {
        private readonly REngineFixture R;

        public RMainEngineTests(REngineFixture fixture)
        {
            R = fixture;
        }

        [Fact]
        public void EvaluatePrintsRsOutputAndReturnsValues()
        {
            RConsole.ConsoleOutputEnabled = true;
            R.Output.richTextBox1.Clear();
            bool error = R.Engine.Evaluate("x <- c(3,1,2); print(sort(x))", true, true, R.Output);
            Assert.False(error);
            Assert.Contains("[1] 1 2 3", R.Output.richTextBox1.Text);

            // the value of the last statement comes back as text
            Assert.Equal(new List<string> { "6" }, R.Engine.EvaluateIntern("sum(x)"));
            Assert.Equal(new List<string> { "cba" }, R.Engine.EvaluateIntern("paste(rev(letters[1:3]), collapse = \"\")"));
            RConsole.ConsoleOutputEnabled = false;
        }

        [Fact]
        public void EvaluateReportsAnRError()
        {
            RConsole.ConsoleOutputEnabled = true;
            R.Output.richTextBox1.Clear();
            bool error = R.Engine.Evaluate("stop(\"boom\")", true, true, R.Output);
            RConsole.ConsoleOutputEnabled = false;
            Assert.True(error);
            Assert.Contains("Error: boom", R.Output.richTextBox1.Text);
            Assert.Contains("boom", R.Engine.EvaluateIntern("geterrmessage()")[0]);
        }
    }

    public class RMainCsvTests
    {
        [Fact]
        public void SemicolonFileWithDecimalCommaIsLoadedIntoTheGrid()
        {
            string file = Path.Combine(Path.GetTempPath(), "rmain_" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, "height;name of site\n1,5;north\n2,25;south\n");
            try
            {
                char sep, dec;
                int english;
                Helper.DetermineSeparator(file, "", out sep, out dec, out english);
                Assert.Equal(';', sep);
                Assert.Equal(',', dec);

                DataGridView grid = new DataGridView();
                grid.AllowUserToAddRows = false;
                ArrayList names;
                List<HashSet<string>> values;
                List<bool> isNumeric;
                bool cut = Helper.LoadCSVDataFile(grid, file, dec, sep, -1, -1, out names, out values, out isNumeric);

                Assert.False(cut);
                Assert.Equal(new ArrayList { "height", "name.of.site" }, names);
                Assert.Equal(new List<bool> { true, false }, isNumeric);
                Assert.Equal(2, grid.Rows.Count);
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
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
