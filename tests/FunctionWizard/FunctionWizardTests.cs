/*
 * These tests cover the R function wizard. `RdFiles` writes small .Rd help pages into package
 * folders and runs R code through Rscript. The parser tests turn such pages into function or data
 * pages with usage variants, arguments, defaults and descriptions. The command reference tests
 * point the static `ManualBasePath` at a temporary folder, reload the package lists, search for
 * commands and restore the setting in `finally`. The editor and value picker tests build windows
 * on the fixture's UI thread through `Fx.Ui`. They call private handlers and fields by reflection,
 * then check the R call that is built and often run it in R.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RWizard;
using Xunit;

namespace Tests.FunctionWizard
{
    /// <summary>Small .Rd pages written by the tests, in a package folder of their own.</summary>
    static class RdFiles
    {
        /// <summary>
        /// This is a verbatim string, so each doubled quote is one quote in the page. The page has
        /// a leading % comment line, two aliases, two usage forms, an argument item shared by
        /// "subset, weights", a `\%` escape and braces inside an R comment in the examples, and the
        /// parser tests check each of these.
        /// </summary>
        public const string Lm = @"% a comment that is not part of the page
\name{lm}
\alias{lm}
\alias{print.lm}
\title{Fitting Linear Models}
\description{
  \code{lm} is used to fit linear models.
}
\usage{
lm(formula, data, subset, weights,
   method = ""qr"", model = TRUE, singular.ok = TRUE, \dots)

\method{print}{lm}(x, digits = max(3L, getOption(""digits"") - 3L), \dots)
}
\arguments{
  \item{formula}{an object of class \code{""\link{formula}""}.}
  \item{data}{an optional data frame.}
  \item{subset, weights}{optional vectors.}
  \item{method}{the method to be used; \code{""qr""} only, 100\% sure.}
  \item{model, singular.ok}{logicals.}
  \item{\dots}{additional arguments.}
  \item{x}{a fitted model.}
  \item{digits}{the number of digits.}
}
\value{An object of class \code{""lm""}.}
\examples{
fit <- lm(dist ~ speed, data = cars) # {braces} in a comment
}
\keyword{regression}
";

        /// <summary>
        /// A page marked `\docType{data}` ends up in the package's data pages, not its functions.
        /// </summary>
        public const string Cars = @"\name{cars}
\docType{data}
\alias{cars}
\title{Speed and Stopping Distances of Cars}
\format{A data frame with 50 observations on 2 variables.}
\usage{cars}
";

        /// <summary>A package folder pkg/man holding the given pages; returns the package folder.</summary>
        public static string MakePackage(string root, string name, params KeyValuePair<string, string>[] pages)
        {
            // The page files go into `man`, but the returned folder is its parent, whose name
            // becomes the package name (for example "stats").
            string man = Path.Combine(root, name, "man");
            Directory.CreateDirectory(man);
            foreach (var p in pages) File.WriteAllText(Path.Combine(man, p.Key), p.Value);
            return Path.Combine(root, name);
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "fwiz_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs R code with Rscript and returns its standard output.</summary>
        public static string RunR(string code)
        {
            // The code goes into a temporary script file that is deleted once R exits.
            string f = Path.Combine(Path.GetTempPath(), "fwiz_" + Guid.NewGuid().ToString("N") + ".R");
            File.WriteAllText(f, code);
            // `--vanilla` starts R without profile files or a saved workspace. Only standard
            // output is redirected.
            var psi = new ProcessStartInfo("Rscript", "--vanilla \"" + f + "\"") { RedirectStandardOutput = true, UseShellExecute = false };
            using (var p = Process.Start(psi))
            {
                // All output is read before waiting for exit, so R never blocks on a full output
                // pipe.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                File.Delete(f);
                // `Trim` drops R's trailing newline so that results compare exactly.
                return o.Trim();
            }
        }
    }

    // In the one collection of the part-002 tests with R and windows (Tests.RScripts.RScriptsCollection), not run
    // in parallel with other areas: these tests change static settings (ManualBasePath, CurrentManualExtension,
    // DecimalSeparator).
    [Collection("RScripts")]
    public class RdParserTests
    {
        [Fact]
        public void PackageFolderIsReadIntoFunctionAndDataPages()
        {
            string root = RdFiles.TempDir();
            string folder = RdFiles.MakePackage(root, "stats",
                new KeyValuePair<string, string>("lm.Rd", RdFiles.Lm),
                new KeyValuePair<string, string>("cars.Rd", RdFiles.Cars));

            RPackage pkg = new RPackage(folder);
            // `Load` returns the collected error text; an empty string means every page was read.
            string errors = pkg.Load();

            Assert.Equal("", errors);
            Assert.Equal("stats", pkg.Name);
            // `Assert.Single` also returns the one element, so the single function page is checked
            // further below.
            RFunctionMan lm = Assert.Single(pkg.Functions);
            Assert.Equal("cars", Assert.Single(pkg.Data).NameSection);

            Assert.Equal("lm", lm.NameSection);
            Assert.Equal("Fitting Linear Models", lm.TitleSection);
            // The description keeps its Rd markup, such as `\code{}`, but loses the surrounding
            // newlines and indentation.
            Assert.Equal("\\code{lm} is used to fit linear models.", lm.DescriptionSection);
            // Aliases are joined with ", " in the order they appear on the page.
            Assert.Equal("lm, print.lm", lm.AliasSection);
            Assert.Equal("regression", lm.KeywordSection);
            // Braces in an R comment inside the examples are kept as text in the section.
            Assert.Contains("{braces} in a comment", lm.ExamplesSection);

            // one usage form per call; the form named as the page is the default
            Assert.Equal(new[] { "lm", "\\method{print}{lm}" }, lm.FunctionVariants.Select(v => v.Name).ToArray());
            Assert.True(lm.FunctionVariants[0].IsDefault);
            Assert.False(lm.FunctionVariants[1].IsDefault);

            RFunctionVariant v0 = lm.FunctionVariants[0];
            // The arguments follow the first usage line in order, including `\dots`.
            Assert.Equal(new[] { "formula", "data", "subset", "weights", "method", "model", "singular.ok", "\\dots" },
                v0.Arguments.Select(a => a.Name).ToArray());
            // An argument without a default gets "", and a quoted default keeps its quotes.
            Assert.Equal(new[] { "", "", "", "", "\"qr\"", "TRUE", "TRUE", "" }, v0.Arguments.Select(a => a.DefaultValue).ToArray());
            // descriptions shared by "subset, weights" go to both; \% is a plain %
            Assert.Equal("optional vectors.", v0.Arguments[3].Description);
            // The stored description still holds `\code{}` and `\%` as written. The editor's help
            // pane, tested further down, shows them rendered.
            Assert.Equal("the method to be used; \\code{\"qr\"} only, 100\\% sure.", v0.Arguments[4].Description);

            RFunctionVariant v1 = lm.FunctionVariants[1];
            // The default contains a comma inside nested calls, yet it stays one argument. The
            // argument list is therefore split only at top-level commas.
            Assert.Equal("max(3L, getOption(\"digits\") - 3L)", v1.Arguments[1].DefaultValue);
            Assert.Equal("the number of digits.", v1.Arguments[1].Description);
            Directory.Delete(root, true);
        }

        [Fact]
        public void DataSetPageOfRsOwnDatabaseIsAData()
        {
            // tools::Rd_db keeps a data set's \docType{data} only as \keyword{datasets}
            RFunctionMan m = RFunctionMan.Parse("\\title{Cars}\\name{cars}\\alias{cars}\\keyword{datasets}\\usage{cars}", new RPackage());
            Assert.Equal(RfuncDocType.data, m.Doctype);
            Assert.Empty(m.FunctionVariants);
        }

        [Fact]
        public void VariantNamesGiveCallHelpAndLinkNames()
        {
            // For `\method{print}{lm}`, the first form gives the generic name "print".
            Assert.Equal("print", RFunctionMan.ExtractFuncionVariantName("\\method{print}{lm}"));
            // The second form joins generic and class as "print.lm".
            Assert.Equal("print.lm", RFunctionMan.ExtractFuncionVariantName2("\\S3method{print}{lm}"));
            Assert.Equal("print", RFunctionMan.ExtractFuncionVariantName3("\\S3method{print}{lm}"));
            // The third form gives the generic name, backquoted when it is not a plain R name,
            // such as `[`. A plain function name passes through unchanged.
            Assert.Equal("`[`", RFunctionMan.ExtractFuncionVariantName3("\\method{[}{data.frame}"));
            Assert.Equal("paste0", RFunctionMan.ExtractFuncionVariantName3("paste0"));
            // The link form returns the link target and drops the package given in square
            // brackets.
            Assert.Equal("formula", RFunctionMan.ExtractFuncionVariantNameLinks("\\link[stats]{formula}"));
        }

        [Fact]
        public void UsageWithoutParenthesesAndReplacementForms()
        {
            // The usage holds a plain call, a replacement call, an infix operator and a bare name.
            RFunctionMan m = RFunctionMan.Parse("\\name{names}\\usage{\nnames(x)\nnames(x) <- value\nx \\%in\\% table\npi\n}", new RPackage());
            // The infix `%in%` line yields no variant, and the replacement line yields a second
            // "names".
            Assert.Equal(new[] { "names", "names", "pi" }, m.FunctionVariants.Select(v => v.Name).ToArray());
            // `pi` is written without parentheses, so its variant is flagged to be used that way.
            Assert.True(m.FunctionVariants[2].UseWithoutParentesis);
            // The replacement form counts only `x` as an argument, not the assigned `value`.
            Assert.Equal("x", Assert.Single(m.FunctionVariants[1].Arguments).Name);
        }
    }

    [Collection("RScripts")]
    public class CommandReferenceTests
    {
        [Fact]
        public void ManualsOfTheInstalledRPackagesAreWrittenAndListed()
        {
            string root = RdFiles.TempDir();
            // The old base path is kept so the `finally` block can restore this static setting for
            // the other tests.
            string old = ProgramProperties._ManualBasePath;
            try
            {
                ProgramProperties.ManualBasePath = root;
                // the R code the browser runs through the engine when its base folder is empty
                Assert.NotEqual("0", RdFiles.RunR("cat(" + RCommandReference.ExportRManualsScript(ProgramProperties.RCoreManFolder) + ")"));

                RCommandReference cr = new RCommandReference();
                // With an empty base folder, reloading fills the core package list from the
                // installed R packages.
                cr.ReloadPackages();
                // R lists the packages whose Priority is set, which are the base and recommended
                // ones.
                string[] installed = RdFiles.RunR("ip <- installed.packages(); cat(sort(rownames(ip)[!is.na(ip[,'Priority'])]), sep='\\n')").Split('\n');
                // The expected list is sorted again without case, because the list box order is
                // compared rather than R's own sort order.
                Assert.Equal(installed.OrderBy(x => x, StringComparer.OrdinalIgnoreCase),
                    cr.listBoxRCorePackages.Items.Cast<RPackage>().Select(p => p.Name));

                ArrayList matches = new ArrayList();
                RFunctionMan lm = cr.SearchCommand2("lm", ref matches);
                Assert.Equal("stats", lm.Package.Name);
                Assert.Equal("formula", lm.FunctionVariants.First(v => v.IsDefault).Arguments[0].Name);
            }
            finally
            {
                ProgramProperties.ManualBasePath = old;
                // The saved manual list is deleted so that a later test does not start from this
                // test's list.
                File.Delete(Path.Combine(ProgramProperties.AppDataPath, "RManuals.sav"));
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void PackagesAreListedAndFunctionsFoundByNameAndVariant()
        {
            string root = RdFiles.TempDir();
            string old = ProgramProperties._ManualBasePath;
            try
            {
                ProgramProperties.ManualBasePath = root;
                // The base path holds `BasePackages` and `ExtensionPackages`, and each package
                // folder within them holds its own `man` folder.
                RdFiles.MakePackage(Path.Combine(root, "BasePackages"), "stats", new KeyValuePair<string, string>("lm.Rd", RdFiles.Lm));
                RdFiles.MakePackage(Path.Combine(root, "BasePackages"), "base",
                    new KeyValuePair<string, string>("paste.Rd", "\\name{paste}\\alias{paste}\\alias{paste0}\\title{Concatenate Strings}\\usage{\npaste (\\dots, sep = \" \", collapse = NULL)\npaste0(\\dots, collapse = NULL)\n}"));
                // The extension package gets a second `lm` page, so a search for "lm" has two
                // candidates.
                RdFiles.MakePackage(Path.Combine(root, "ExtensionPackages"), "mypkg", new KeyValuePair<string, string>("lm.Rd", RdFiles.Lm.Replace("\\name{lm}", "\\name{lm}\n")));

                RCommandReference cr = new RCommandReference();
                cr.ReloadPackages();

                // The core packages are listed sorted by name, so "base" comes before "stats".
                Assert.Equal(new[] { "base", "stats" }, cr.listBoxRCorePackages.Items.Cast<RPackage>().Select(p => p.Name).ToArray());
                Assert.Equal("mypkg", Assert.Single(cr.listBoxExtensionPackages.Items.Cast<RPackage>()).Name);

                ArrayList matches = new ArrayList();
                RFunctionMan lm = cr.SearchCommand2("lm", ref matches);
                Assert.Equal("stats", lm.Package.Name);           // the attached package wins
                // Both the stats page and the mypkg page are added to `matches`.
                Assert.Equal(2, matches.Count);
                matches = new ArrayList();
                // The `package::name` form picks the page of that package.
                Assert.Equal("mypkg", cr.SearchCommand2("mypkg::lm", ref matches).Package.Name);
                matches = new ArrayList();
                // The overload that also takes a variant name finds the `paste` page through its
                // alias `paste0`.
                Assert.Equal("paste", cr.SearchCommand2("paste0", "paste0", ref matches).NameSection);
                matches = new ArrayList();
                // An unknown name returns null instead of throwing.
                Assert.Null(cr.SearchCommand2("nosuchfunction", ref matches));
            }
            finally
            {
                ProgramProperties.ManualBasePath = old;
                File.Delete(Path.Combine(ProgramProperties.AppDataPath, "RManuals.sav"));
                Directory.Delete(root, true);
            }
        }
    }

    [Collection("RScripts")]
    public class FunctionEditorTests
    {
        // windows of the editor live on the main window's UI thread (one GUI thread in the process)
        private readonly Tests.RScripts.RScriptsFixture Fx;

        public FunctionEditorTests(Tests.RScripts.RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        /// <summary>
        /// The package name is set because the editor builds its setting keys from it, such as
        /// "stats-lm-lm-subset".
        /// </summary>
        static RFunctionMan ReadLm()
        {
            RFunctionMan man = RFunctionMan.Parse(RdFiles.Lm, new RPackage());
            man.Package.Name = "stats";
            return man;
        }

        static RWFunctionEditor Open(RFunctionMan man, Hashtable assigned)
        {
            // The hashtable gives preset argument values, and the name picks the usage form to
            // edit. The remaining parameters get empty lists, null or false.
            return new RWFunctionEditor(man, new List<string>(), assigned, man.NameSection, new RCommandReference(), new List<string>(),
                null, "", false, new List<string>(), new List<string>(), new List<string>(), new RDataUserControl(), false);
        }

        static T Field<T>(object o, string name)
        {
            // `GetValue` throws a `NullReferenceException` when no field of that name exists, so a
            // renamed field fails the test.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        static void Call(object o, string name, params object[] args)
        {
            // This lets a test run a private event handler directly, without having to click the
            // control.
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        [Fact]
        public void LmCallIsBuiltFromTheArgumentsAndRunsInR()
        {
            Fx.Ui(() =>
            {
                RWFunctionEditor ed = Open(ReadLm(), new Hashtable { { "formula", "dist ~ speed" }, { "data", "cars" } });
                // the user fills one more argument in its text box
                TextBox method = Field<List<TextBox>>(ed, "TextBoxes").First(t => t.Tag is object[] && ((RFunctionArg)((object[])t.Tag)[0]).Name == "subset");
                method.Text = "speed > 5";

                string cmd = ed.CurrentCommand(false);
                // Only arguments that have a value appear, each written as "name = value" and
                // joined with " , ". Here these are the two preset values and the typed `subset`.
                Assert.Equal("lm(formula = dist ~ speed , data = cars , subset = speed > 5)", cmd);

                // accepted, the command goes to the caller, which stores the result in a variable
                string[] created = null;
                ed.CommandCreated += (s, a) => created = a;
                Call(ed, "btAccept_Click", ed, EventArgs.Empty);
                // The event passes four strings: the package at index 1 and the command at index
                // 3.
                Assert.Equal(new[] { "", "stats", "", cmd }, created);

                string r = RdFiles.RunR("fit <- " + created[3] + "\ncat(round(coef(fit), 3))");
                // R fits `dist ~ speed` on its `cars` data, and the rounded intercept and slope
                // must match.
                Assert.Equal("-20.598 4.102", r);
            });
        }

        [Fact]
        public void DocumentationTreeShowsSectionsAndArgumentHelp()
        {
            Fx.Ui(() =>
            {
                RWFunctionEditor ed = Open(ReadLm(), new Hashtable());
                TreeView tree = Field<TreeView>(ed, "treeViewFunction");
                TreeNode root = tree.Nodes[0];
                Assert.Equal("lm", root.Text);
                // The tree shows twelve fixed sections in this order, even those the lm page does
                // not have.
                Assert.Equal(new[] { "Description", "Usage", "Arguments", "Return Value", "Details", "Examples", "References", "Author", "Alias", "Title", "Keywords", "SeeAlso" },
                    root.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
                // two usage forms: one argument list per form
                TreeNode args = root.Nodes[2];
                Assert.Equal(new[] { "lm", "\\method{print}{lm}" }, args.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());

                string old = ProgramProperties.CurrentManualExtension;
                ProgramProperties.CurrentManualExtension = "_default";
                try
                {
                    tree.SelectedNode = args.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "method");
                    Call(ed, "treeViewFunction_AfterSelect", tree, new TreeViewEventArgs(tree.SelectedNode));
                    RichTextBox help = Field<RichTextBox>(ed, "richTextBoxNodeHelp");
                    // The help text renders `\code{}` and `\%`, then adds a line with the default
                    // value. `\r` is removed so that the line endings compare equal.
                    Assert.Equal("the method to be used; \"qr\" only, 100% sure.\nDefault Value: \"qr\"", help.Text.Replace("\r", "").TrimEnd('\n'));
                }
                finally
                {
                    ProgramProperties.CurrentManualExtension = old;
                }
            });
        }

        [Fact]
        public void PickedVariantBuildsItsOwnCall()
        {
            Fx.Ui(() =>
            {
                RFunctionMan paste = RFunctionMan.Parse("\\name{paste}\\usage{\npaste (\\dots, sep = \" \", collapse = NULL)\npaste0(\\dots, collapse = NULL)\n}", new RPackage());
                // The second list gives the positional values, and the hashtable gives `collapse`.
                RWFunctionEditor ed = new RWFunctionEditor(paste, new List<string> { "\"a\"", "1:2" }, new Hashtable { { "collapse", "\"+\"" } }, "paste0", new RCommandReference(), new List<string>(),
                    null, "", false, new List<string> { "\"a\"", "1:2", "collapse = \"+\"" }, new List<string>(), new List<string>(), new RDataUserControl(), false);
                string cmd = ed.CurrentCommand(false);
                // With "paste0" as the variant, the call uses `paste0`'s own argument list. For
                // example, `paste0("a", 1:2, collapse = "+")` prints "a1+a2" in R.
                Assert.Equal("paste0(\"a\", 1:2 , collapse = \"+\")", cmd);
                Assert.Equal("a1+a2", RdFiles.RunR("cat(" + cmd + ")"));
            });
        }

        [Fact]
        public void LoadedCsvIsBoundToTheDataArgumentAndSaveWritesBackToIt()
        {
            Fx.Ui(() =>
            {
                string file = Path.Combine(Path.GetTempPath(), "fwiz_" + Guid.NewGuid().ToString("N") + ".csv");
                File.WriteAllText(file, "dist,speed\n2,4\n10,7\n");
                string bad = Path.ChangeExtension(file, ".rdata");
                string oldDec = ProgramProperties.DecimalSeparator;
                // The separator is set to "." so that `read.csv` with its default decimal mark is
                // the command expected below.
                ProgramProperties.DecimalSeparator = ".";
                try
                {
                    RWFunctionEditor ed = Open(ReadLm(), new Hashtable { { "formula", "dist ~ speed" } });
                    bool applied = false, withFilter = false;
                    ed.GetType().GetMethod("LoadDataFile", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(ed, new object[] { file, true, applied, file, withFilter });

                    // Loading the file binds the `data` argument to an R variable named `data`,
                    // and `CommandPre` holds the `read.csv` call that creates that variable.
                    Assert.Equal("lm(formula = dist ~ speed , data = data)", ed.CurrentCommand(false));
                    Assert.Equal("data<-read.csv(\"" + file + "\",header=TRUE,encoding=\"latin1\")", Field<string>(ed, "CommandPre"));

                    // an edited cell is saved to the loaded file itself, without asking for a name
                    DataGridView grid = Field<DataGridView>(ed, "dataGridView111");
                    grid.Rows[1].Cells[0].Value = "12";
                    Call(ed, "toolStripButtonSave_Click", ed, EventArgs.Empty);
                    // The file is written with ", " between values, and blank lines are ignored in
                    // the comparison.
                    Assert.Equal(new[] { "dist, speed", "2, 4", "12, 7" }, File.ReadAllLines(file).Where(l => l != "").ToArray());

                    // the values of each column, from a file whose row ends with a separator
                    File.WriteAllText(file, "dist,speed\n2,4,\n");
                    ed.GenerateColumnValues(file);
                    // Column 1 (`speed`) holds only "4". The trailing separator adds no value to
                    // it.
                    Assert.True(Field<List<HashSet<string>>>(ed, "ColumnValues")[1].SetEquals(new[] { "4" }));

                    // a data file that cannot be loaded, named in the call, is reported and the wait panel goes away
                    ed.RWizard = Fx.Scripts.Engine;
                    ed.Show();
                    File.WriteAllText(bad, "");
                    // An empty .rdata file is put in place of the pending data file, so the next
                    // tick fails to load it.
                    ed.GetType().GetField("DataTmp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ed, bad);
                    Call(ed, "DataTimer_Tick", ed, EventArgs.Empty);
                    // The fixture records the text of each dialog shown, and here it must include
                    // the load error.
                    Assert.Contains(Fx.DialogTexts, t => t.Contains("Error loading data file."));
                    Assert.False(Field<Panel>(ed, "panelWait").Visible);
                    ed.Close();
                }
                finally
                {
                    ProgramProperties.DecimalSeparator = oldDec;
                    File.Delete(file);
                    File.Delete(bad);
                }
            });
        }

        [Fact]
        public void TabSeparatedFileTakenAgainFromTheCacheKeepsItsSeparatorAndSortsOncePerClick()
        {
            Fx.Ui(() =>
            {
                string file = Path.Combine(Path.GetTempPath(), "fwiz_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(file, "town\tspeed\nNew York\t4\nOld York\t7\n");
                int oldLimit = ProgramProperties.DataLimitRows;
                ProgramProperties.DataLimitRows = 2;   // shown in part: the filter reads the file itself
                try
                {
                    RWFunctionEditor ed = Open(ReadLm(), new Hashtable { { "formula", "speed ~ town" } });
                    ed.RWizard = Fx.Scripts.Engine;
                    MethodInfo load = ed.GetType().GetMethod("LoadDataFile", BindingFlags.NonPublic | BindingFlags.Instance);
                    load.Invoke(ed, new object[] { file, true, false, file, false });
                    load.Invoke(ed, new object[] { file, true, false, file, false });   // the same file again, from the cache

                    // one click on a column header sorts it ascending
                    DataGridView grid = Field<DataGridView>(ed, "dataGridView111");
                    // `OnColumnHeaderMouseClick` is protected and is raised here for column 0 at
                    // row -1, the header row.
                    typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(0, -1, 1, 1, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)) });
                    Assert.Equal(SortOrder.Ascending, grid.Columns[0].HeaderCell.SortGlyphDirection);

                    // the filter reads the file's columns split at the tabs
                    Call(ed, "toolStripButtonFilter_Click", ed, EventArgs.Empty);
                    // Splitting at tabs keeps "New York" and "Old York" whole even though they
                    // contain spaces.
                    Assert.Equal(new[] { "New York", "Old York" }, Field<List<HashSet<string>>>(ed, "ColumnValues")[0].OrderBy(v => v).ToArray());
                }
                finally
                {
                    ProgramProperties.DataLimitRows = oldLimit;
                    File.Delete(file);
                }
            });
        }

        [Fact]
        public void ColumnPickedForAMultiVariantFunctionKeepsItsQuotes()
        {
            Fx.Ui(() =>
            {
                string file = Path.Combine(Path.GetTempPath(), "fwiz_" + Guid.NewGuid().ToString("N") + ".csv");
                File.WriteAllText(file, "dist,speed\n2,4\n10,7\n");
                // The key has the form package-page-variant-argument. It marks `subset` as taking
                // one column picked from the data.
                RCommandReference.DataColumnArguments["stats-lm-lm-subset"] = "Single";
                // With auto-closing off, the value dialog stays open for the idle handler below to
                // answer.
                Fx.AutoCloseDialogs = false;
                try
                {
                    // lm's page has two usage forms; subset takes a column name picked from the data
                    RWFunctionEditor ed = Open(ReadLm(), new Hashtable());
                    bool applied = false, withFilter = false;
                    ed.GetType().GetMethod("LoadDataFile", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(ed, new object[] { file, true, applied, file, withFilter });
                    Func<Control, IEnumerable<Control>> all = null;
                    all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
                    // The pick button's `Tag` holds the argument at index 0 and, at index 2, the
                    // text box that receives the value.
                    PictureBox pick = all(ed).OfType<PictureBox>().First(p => p.Tag is object[] && ((object[])p.Tag)[0] is RFunctionArg && ((RFunctionArg)((object[])p.Tag)[0]).Name == "subset");
                    EventHandler answer = null;
                    answer = (s, e) =>
                    {
                        SelectValueDialog d = Application.OpenForms.OfType<SelectValueDialog>().FirstOrDefault(f => f.Visible);
                        if (d == null) return;
                        Application.Idle -= answer;
                        d.listBox1.SelectedItem = "speed";
                        // Setting `DialogResult` on the modal dialog closes it with OK, so
                        // `DataVariable_Click` continues.
                        d.DialogResult = DialogResult.OK;
                    };
                    Application.Idle += answer;
                    Call(ed, "DataVariable_Click", pick, EventArgs.Empty);
                    // The picked column name is written with quotes around it.
                    Assert.Equal("\"speed\"", ((TextBox)((object[])pick.Tag)[2]).Text);
                }
                finally
                {
                    Fx.AutoCloseDialogs = true;
                    RCommandReference.DataColumnArguments.Remove("stats-lm-lm-subset");
                    File.Delete(file);
                }
            });
        }

        [Fact]
        public void ManualExtensionItemsStandAfterOkAndResetAssignmentDropsOne()
        {
            Fx.Ui(() =>
            {
                bool oldMessage = ProgramProperties.ShowManExMessage;
                ProgramProperties.ShowManExMessage = false;
                Fx.AutoCloseDialogs = false;
                try
                {
                    // the right-clicked argument, then an item of the editor's right-click menu
                    Action<RWFunctionEditor, string, string> menu = (ed, arg, item) =>
                    {
                        TreeNode args = Field<TreeView>(ed, "treeViewFunction").Nodes[0].Nodes[2].Nodes[0];
                        // Setting `CurrentArg` from the node's `Tag` mimics right-clicking that
                        // argument.
                        ed.GetType().GetField("CurrentArg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ed, args.Nodes.Cast<TreeNode>().First(n => n.Text == arg).Tag);
                        ContextMenu cm = Field<ContextMenu>(ed, "CM");
                        // The item is looked for in the menu's top level and in the submenu at
                        // index 1.
                        cm.MenuItems.Cast<MenuItem>().Concat(cm.MenuItems[1].MenuItems.Cast<MenuItem>()).First(m => m.Text == item).PerformClick();
                    };
                    EventHandler typed = null;
                    // This answers the text dialog opened by "Edit description" with the new
                    // description.
                    typed = (s, e) =>
                    {
                        StringDialog d = Application.OpenForms.OfType<StringDialog>().FirstOrDefault(f => f.Visible);
                        if (d == null) return;
                        Application.Idle -= typed;
                        d.richTextBox1.Text = "the fitting method";
                        d.DialogResult = DialogResult.OK;
                    };
                    Application.Idle += typed;
                    RWFunctionEditor first = Open(ReadLm(), new Hashtable());
                    menu(first, "method", "Edit description");
                    menu(first, "model", "Assign to multi color selection dialog");
                    Call(first, "btAccept_Click", first, EventArgs.Empty);
                    // The edits become visible in the static dictionaries only after
                    // `btAccept_Click`, and are stored under keys such as "stats-lm-lm-method".
                    Assert.Equal("the fitting method", RCommandReference.ArgumentDescriptions["stats-lm-lm-method"]);
                    Assert.Equal("Multi", RCommandReference.ColorDialogArguments["stats-lm-lm-model"]);

                    RWFunctionEditor second = Open(ReadLm(), new Hashtable());
                    menu(second, "singular.ok", "Assign to multi color selection dialog");
                    // "Reset assignment" undoes the assignment made just before in the same
                    // editor, so nothing is stored on accept.
                    menu(second, "singular.ok", "Reset assignment");
                    Call(second, "btAccept_Click", second, EventArgs.Empty);
                    Assert.False(RCommandReference.ColorDialogArguments.ContainsKey("stats-lm-lm-singular.ok"));

                    // moving the last argument down leaves it last
                    RWFunctionEditor third = Open(ReadLm(), new Hashtable());
                    TreeView tree = Field<TreeView>(third, "treeViewFunction");
                    TreeNode lmArgs = tree.Nodes[0].Nodes[2].Nodes[0];
                    string[] order = lmArgs.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                    tree.SelectedNode = lmArgs.LastNode;
                    menu(third, lmArgs.LastNode.Text, "Move Down");
                    // The argument order must be unchanged after moving the last argument down.
                    Assert.Equal(order, lmArgs.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
                }
                finally
                {
                    ProgramProperties.ShowManExMessage = oldMessage;
                    Fx.AutoCloseDialogs = true;
                    RCommandReference.ArgumentDescriptions.Remove("stats-lm-lm-method");
                    RCommandReference.ColorDialogArguments.Remove("stats-lm-lm-model");
                    RCommandReference.ColorDialogArguments.Remove("stats-lm-lm-singular.ok");
                }
            });
        }

        [Fact]
        public void HelpButtonAsksForTheHelpOfTheShownForm()
        {
            Fx.Ui(() =>
            {
                RWFunctionEditor ed = Open(ReadLm(), new Hashtable());
                string[] asked = null;
                ed.HelpRequested += (s, a) => asked = a;
                Call(ed, "buttonHtmlHelp_Click", ed, EventArgs.Empty);
                // The help request passes the package and the function name of the form.
                Assert.Equal(new[] { "stats", "lm" }, asked);

                // a function link in the help text of an argument asks for that function's help
                ed.Show();
                TreeView tree = Field<TreeView>(ed, "treeViewFunction");
                tree.SelectedNode = tree.Nodes[0].Nodes[2].Nodes[0].Nodes[0];   // lm: formula
                Call(ed, "treeViewFunction_AfterSelect", tree, new TreeViewEventArgs(tree.SelectedNode));
                RichTextBox help = Field<RichTextBox>(ed, "richTextBoxNodeHelp");
                Assert.Equal("an object of class \"formula\".", help.Text.TrimEnd('\n'));
                // The click lands inside the word "formula", which the help text shows as a link.
                System.Drawing.Point p = help.GetPositionFromCharIndex(help.Text.IndexOf("formula") + 2);
                typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(help, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X + 1, p.Y + 2, 0) });
                Assert.Equal(new[] { "stats", "formula" }, asked);
                ed.Close();
            });
        }
    }

    [Collection("RScripts")]
    public class ValuePickerTests
    {
        // windows of the editor live on the main window's UI thread (one GUI thread in the process)
        private readonly Tests.RScripts.RScriptsFixture Fx;

        public ValuePickerTests(Tests.RScripts.RScriptsFixture Fx)
        {
            this.Fx = Fx;
        }

        [Fact]
        public void ValueListGivesAnRVector()
        {
            Fx.Ui(() =>
            {
                SelectValueDialog d = new SelectValueDialog(true, false, false);
                d.checkedListBoxValues.Items.Add("red");
                // Only the checked items go into the result.
                d.checkedListBoxValues.Items.Add("green", true);
                d.checkedListBoxValues.Items.Add("blue", true);
                d.comboBoxVectorFormula.SelectedIndex = 0;
                // Index 0 of the mode box gives an R vector of the checked values, each quoted.
                Assert.Equal("c(\"green\", \"blue\")", d.GetValues());

                SelectValueDialog single = new SelectValueDialog(false, true, true);
                single.listBox1.Items.Add("speed");
                single.listBox1.SetSelected(0, true);
                single.comboBoxVectorFormula.SelectedIndex = 0;
                Assert.Equal("speed", single.GetValues());
                single.comboBoxVectorFormula.SelectedIndex = 1;
                single.SetFormula("dist ~ speed");
                // Index 1 switches to formula mode, and `GetValues` then returns the text set by
                // `SetFormula`.
                Assert.Equal("dist ~ speed", single.GetValues());
            });
        }
    }
}
