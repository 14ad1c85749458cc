/*
 * Exercises the error dialog, message box, input box, environmental-variable selection tree and
 * taxonomy selection form by calling their real entry points and driving the windows they open.
 * WhenShown subscribes a one-shot Application.Idle handler. The handler finds the matching visible
 * form and acts on it, for example by clicking a button, reading state or closing it. Each modal
 * call blocks until that handler closes its window, so the assertions after the call see the
 * outcome. An exception inside the handler is kept in idleError and rethrown by Dispose once the
 * temp folder has been removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapsAndRanges
{
    /// <summary>
    /// Jobs T13, T14, T19, T24 and T25 of jobs/torleno.md, opened under Xvfb from their entry points.
    /// Run apart from the other test classes: Application.OpenForms is process-wide, so windows of
    /// tests running at the same time could be taken for one another.
    /// </summary>
    [Collection("MapsAndRangesGui")]
    public class CommonDialogsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder named from
        /// a fresh GUID.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "dialogs_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The modal call that opened the window never sees an exception thrown inside the idle
        /// action, so it is parked here and Dispose rethrows it.
        /// </summary>
        private Exception idleError;

        public CommonDialogsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep database files open; clearing the pools first
            // lets the recursive delete remove them. Cleanup failures are swallowed so they cannot
            // hide the test result.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch { }
            // Thrown after cleanup, so a failed window step still fails the test even if the later
            // assertions happened to pass.
            if (idleError != null) throw new Exception("step on the open window failed", idleError);
        }

        /// <summary>Runs action on the first idle moment after a visible window of type T that matches opens.</summary>
        private void WhenShown<T>(Action<T> action, Func<T, bool> match = null) where T : Form
        {
            // Declared before it is assigned so the lambda can refer to itself when unsubscribing.
            EventHandler handler = null;
            handler = (s, e) =>
            {
                // Idle fires repeatedly; until a visible form of type T passes match (any form
                // when match is null), the handler returns and stays subscribed.
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(op => op.Visible && (match == null || match(op)));
                if (f == null) return;
                // Unsubscribing before the action runs keeps the action from firing a second time
                // when the action itself pumps messages and raises Idle again.
                Application.Idle -= handler;
                // On failure the form is closed so the blocked modal call returns and the test
                // ends instead of hanging.
                try { action(f); }
                catch (Exception ex) { idleError = ex; f.Close(); }
            };
            Application.Idle += handler;
        }

        /// <summary>
        /// Depth-first walk over every node of the tree using an explicit stack. Children come out
        /// in reverse order, which the callers ignore because they only filter or join the nodes.
        /// </summary>
        private static IEnumerable<TreeNode> All(TreeView tree)
        {
            var stack = new Stack<TreeNode>(tree.Nodes.Cast<TreeNode>());
            while (stack.Count > 0)
            {
                TreeNode n = stack.Pop();
                yield return n;
                foreach (TreeNode c in n.Nodes) stack.Push(c);
            }
        }

        // T13
        [Fact]
        public void UnexpectedError_ShowsTheErrorDialogAndDataGoesToCSV()
        {
            string shown = null;
            WhenShown<ModestRLib.Dialogs.UnknownErrorDialog>(f =>
            {
                // The Form argument picks the Control overload, so every nested control's text is
                // joined; Assert.Contains then checks for a substring anywhere in that joined
                // text.
                shown = string.Join("|", All(f).Select(c => c.Text));
                f.Close();
            });
            // Blocks while the error dialog is up and returns after the idle action closes it;
            // some control is expected to show the message prefixed with "Error: ".
            DebugUtils.UnexpectedErrorMessage(null, new InvalidOperationException("raster file is locked"));
            Assert.Contains("Error: raster file is locked", shown);

            string csv = Path.Combine(dir, "data.csv");
            DebugUtils.SaveDataToCSV(new List<double> { 1.5, 2.1234567, double.NaN }, csv);
            // One value per line, rounded to six decimals with a comma separator (2.1234567 gives
            // "2,123457"), and NaN written as an empty line.
            Assert.Equal(new[] { "1,5", "2,123457", "" }, File.ReadAllLines(csv));
        }

        /// <summary>
        /// Recursive walk that yields each control below parent before its own descendants; parent
        /// itself is not yielded.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        // T19
        [Fact]
        public void EnvVarsTree_CheckingAFolderSelectsItsVariables()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            ModestREnvDataDB db = new ModestREnvDataDB(mp);
            string clima = "Clima", suelo = "Suelo";
            // Types are inserted first because each variable below needs its type's TypeID, looked
            // up by name through GetTypeData.
            db.InsertType(ref clima, -1, false, true);
            db.InsertType(ref suelo, -1, false, true);
            // Each variable covers lon 0..2 and lat 0..1 in 60-minute cells, that is 1 row by 2
            // columns, which the 1 x 2 array {1, 2} fills exactly.
            foreach (var v in new[] { Tuple.Create("tmax", "Clima"), Tuple.Create("tmin", "Clima"), Tuple.Create("ph", "Suelo") })
                db.InsertNewEnvVar(new EnvVarDataDBRecordData { Name = v.Item1, TypeID = db.GetTypeData(v.Item2).TypeID, MinLong = 0, MaxLong = 2, MinLat = 0, MaxLat = 1, CellsizeMinutes = 60, Rows = 1, Columns = 2 },
                    new double[,] { { 1, 2 } }, true, false);

            using (Form host = new Form())
            {
                EnvironmentalVarsDBSelectionTree tree = new EnvironmentalVarsDBSelectionTree(db, false, true, true);
                host.Controls.Add(tree);
                host.Show();
                // Names are sorted so the comparisons do not depend on node order in the tree.
                Func<List<IRaster2D>, string> names = l => string.Join(",", l.Select(r => r.Name).OrderBy(n => n));

                // Checking the folder node is expected to select both of its variables and leave
                // the other folder's variable unselected.
                tree.GetNodeOfType("Clima").Checked = true;
                Assert.Equal("tmax,tmin", names(tree.GetSelectedVars()));
                Assert.Equal("ph", names(tree.GetNotSelectedVars()));
                Assert.Equal(new[] { "Clima" }, tree.GetSelectedTypes().Select(t => t.TypeName).ToArray());

                // unchecking a variable unchecks its folder
                tree.GetNodeOf2DVar("tmin").Checked = false;
                Assert.Equal("tmax", names(tree.GetSelectedVars()));
                // A folder counts as selected only while every variable under it stays checked.
                Assert.Empty(tree.GetSelectedTypes());

                tree.CheckVariable("ph");
                // An unknown name is expected to be ignored without throwing.
                tree.CheckVariable("no such variable");
                Assert.Equal("ph,tmax", names(tree.GetSelectedVars()));
            }
        }

        // T14
        [Fact]
        public void MessageBoxWF_ReturnsTheButtonTheUserClicked()
        {
            WhenShown<Form>(f =>
            {
                // The & mnemonic marker is stripped before comparing button captions.
                All(f).OfType<Button>().Single(b => b.Text.Replace("&", "") == "No").PerformClick();
            }, f => f.Text == "Delete layer");
            // The default button is No as well, but the result here comes from the click performed
            // in the idle action.
            Assert.Equal(DialogResult.No, MessageBoxWF.Show(null, "Delete the layer Lynx?", "Delete layer", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2));

            // a dialog shown through ShowDialogWF gives back its result
            using (Form dlg = new Form { Text = "Options" })
            {
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                dlg.Controls.Add(ok);
                // The dialog is matched by reference; the OK button's DialogResult closes the
                // modal dialog and becomes its return value.
                WhenShown<Form>(f => ok.PerformClick(), f => f == dlg);
                Assert.Equal(DialogResult.OK, dlg.ShowDialogWF());
            }
        }

        // T24
        [Fact]
        public void InputBox_ReturnsTheTypedText()
        {
            WhenShown<Form>(f =>
            {
                // Form.Controls lists only direct children, so the text box and the OK button must
                // sit directly on the input form.
                f.Controls.OfType<TextBox>().Single().Text = "Lynx pardinus";
                f.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            }, f => f.Text == "Species name");
            // Starting from "old" shows that the typed text replaces the ref value when OK is
            // pressed.
            string value = "old";
            Assert.Equal(DialogResult.OK, FormInputpruebas.InputBox("Species name", "Name:", ref value));
            Assert.Equal("Lynx pardinus", value);
        }

        // T25: the Prefilter passed in comes back checked
        [Fact]
        public void SelectTaxonomyList_PrefilterFamilyIsCheckedAndGivesItsSpecies()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            ModestRDB db = ModestRDB.CreateModestRDB(mp.TaxoDBFile);
            using (System.Data.SQLite.SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                // Three species: two in family 20 and one in family 22, all in the same order and
                // class.
                new System.Data.SQLite.SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) VALUES " +
                    "(1, 'Lynx pardinus', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia'), " +
                    "(2, 'Felis silvestris', 12, 'Felis', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia'), " +
                    "(3, 'Ursus arctos', 13, 'Ursus', 22, 'Ursidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
            }
            // Maps are saved for species 1 and 3 only, so within family 20 only species 1 has a
            // map; this is why the expected result is {1}.
            foreach (string species in new[] { "Lynx pardinus", "Ursus arctos" })
            {
                MapaEspecies map = new MapaEspecies();
                map.TaxonomiaEspecie = db.GetTaxonomyOfSpecies(species, true);
                // A one-byte file and a single land area are enough for SaveMapToDB to accept the
                // map, as the assertion checks.
                map.RawMacroFile = new byte[] { 1 };
                map.AreaData = new Dictionary<PolygonType, double> { { PolygonType.Land, 1 } };
                Assert.True(db.SaveMapToDB(map));
            }
            // the family Felidae chosen before comes back checked: its species with a map are the result
            var prefilter = new FormListadoEspeciesMultiselect.ListSelectionResult();
            // The prefilter picks a family node by its class, order and family IDs, with no
            // species chosen one by one.
            prefilter.HigherSelectedNodes = new List<Taxonomia> { new Taxonomia { ClaseID = 40, OrdenID = 30, FamiliaID = 20 } };
            prefilter.SelectedSpecies = new HashSet<long>();

            string state = "";
            WhenShown<FormListadoEspeciesMultiselect>(f =>
            {
                Button ok = (Button)f.Controls.Find("buttonOK", true).Single();
                // Recorded before clicking OK and used as the message of the first assertion, so a
                // failure shows whether OK was enabled and which nodes were checked.
                state = "OK enabled " + ok.Enabled + "; checked " + string.Join(",", All(f.Controls.Find("trvClasificacion", true).Single() as TreeView).Where(n => n.Checked).Select(n => n.Text));
                ok.PerformClick();
                // Closes the form if OK did not close it, so the modal call still returns.
                if (f.Visible) f.Close();
            }, f => f.Text.EndsWith(Path.GetFileName(mp.TaxoDBFile)));
            var result = FormListadoEspeciesMultiselect.SelectTaxonomyListFromDB(null, mp, ArbolModestRMapsDB.ShowTreeMode.ShowAll, prefilter);

            // A result that is a different object from the prefilter shows the form produced its
            // own selection.
            Assert.True(result != prefilter, state);
            Assert.Equal(new long[] { 1 }, result.SelectedSpecies.ToArray());
            Assert.All(result.HigherSelectedNodes, t => Assert.Equal(20L, t.FamiliaID));
        }
    }

    /// <summary>
    /// xUnit collection with parallel runs disabled, so the GUI tests never run beside other tests.
    /// </summary>
    [CollectionDefinition("MapsAndRangesGui", DisableParallelization = true)]
    public class MapsAndRangesGuiCollection { }
}
