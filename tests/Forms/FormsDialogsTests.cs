/*
 * These tests open the program's dialogs in the test process and drive them as a user would. A
 * modal dialog blocks the code that opens it, so each test first arms `WhenShown`, which polls on
 * `Application.Idle` until a matching window is visible and then runs one step on it. If that step
 * throws, the handler records the exception and closes the window so the blocked call can return.
 * `Dispose` then rethrows the error and removes the test's own temporary folder. The tests cover
 * the selections manager with its database and KML export, shapefile import, the species picker
 * over a SQLite taxonomy, the netCDF variable list, the shape-name field chooser and the threaded
 * wait form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Forms
{
    /// <summary>
    /// Forms of part 001 opened under Xvfb from their caller's entry point.
    /// </summary>
    public class FormsDialogsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder; the GUID in
        /// the name keeps folders from different runs apart.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// This is static because `WhenShown` is static and its handler cannot reach the instance.
        /// It stays null unless an idle step threw.
        /// </summary>
        private static Exception idleError;

        public FormsDialogsTests()
        {
            dir = Path.Combine(Path.GetTempPath(), "formstests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The field is read and cleared before anything else, so one failed step is reported
            // by this test only and never leaks into the next one.
            Exception e = idleError;
            idleError = null;
            if (e != null) throw new Exception("step on the open window failed", e);
            // A deletion error is swallowed, so cleanup alone never fails a test.
            try { Directory.Delete(dir, true); } catch { }
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // The search covers all nested controls. `Single` throws when no control or more than
            // one control has the name, so a renamed control fails the test at once.
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>Runs action on the first idle moment after a (modal) window of type T that matches opens.</summary>
        private static void WhenShown<T>(Action<T> action, Func<T, bool> match = null) where T : Form
        {
            EventHandler handler = null;
            // The handler runs on every idle moment. While no visible form of type T passes
            // `match`, it returns and stays subscribed, so it keeps polling until the window
            // opens.
            handler = (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(op => op.Visible && (match == null || match(op)));
                if (f == null) return;
                // The handler unsubscribes before the action runs. The action may open another
                // modal loop that raises `Idle` again, and without this the same step would run
                // twice.
                Application.Idle -= handler;
                try { action(f); }
                catch (Exception ex)
                {
                    // a failing step must not leave a modal window open
                    idleError = ex;
                    // Closing the window ends its modal loop, so the blocked `ShowDialog` or `Run`
                    // returns and the error surfaces in `Dispose`.
                    f.Close();
                }
            };
            // Callers must arm this before the call that shows the window, because that call does
            // not return until the window closes.
            Application.Idle += handler;
        }

        private static List<ExPolygonF> Square(float x, float y, float side)
        {
            // This builds one polygon with four corners and no repeated closing point. For
            // example, `Square(-5, 40, 2)` spans x from -5 to -3 and y from 40 to 42, the bounds
            // checked at the end of the selections test.
            return new List<ExPolygonF> { new ExPolygonF(new List<PointF> {
                new PointF(x, y), new PointF(x + side, y), new PointF(x + side, y + side), new PointF(x, y + side) }) };
        }

        [Fact]
        public void SelectionsManager_NewSelection_IsStoredInTheDatabase()
        {
            string dbFile = Path.Combine(dir, "user.MRPreselDB");
            // two stored nodes with their own previews (default preview off), exported one after the other
            ModestRSelectionsDB islands = ModestRSelectionsDB.CreateSelectionsDB(dbFile);
            string finalName;
            islands.InsertSelection("Mallorca", "", -1, Square(2, 39, 2), Square(2, 39, 1), null, false, false, false, true, out finalName);
            islands.InsertSelection("Menorca", "", -1, Square(4, 40, 1), Square(4, 40, 0.5f), null, false, false, false, true, out finalName);
            // The manager reads the database file given here. The `using` block disposes it before
            // the file is reopened below to check what was stored.
            using (SelectionsManager sm = new SelectionsManager(MapMakerDefaultOpts.LoadDefaults(), dbFile))
            {
                sm.Show();
                // Pumping messages once lets the window finish loading before a selection is added
                // to it.
                Application.DoEvents();
                sm.AddNewSelection(Square(-5, 40, 2));
                Find<TextBox>(sm, "tbName").Text = "Zona de prueba";
                // Saving stores the new selection under the name typed into `tbName`.
                Find<Button>(sm, "btSaveChanges").PerformClick();
                Application.DoEvents();

                // after another node is added, exporting the first one writes its own polygons
                sm.AddNewSelection(Square(20, 10, 1));
                Find<TextBox>(sm, "tbName").Text = "Otra";
                Find<Button>(sm, "btSaveChanges").PerformClick();
                TreeView tree = Find<TreeView>(sm, "treeViewSelections");
                Func<Control, IEnumerable<Control>> all = null;
                // This flattens the whole control tree depth first. It is declared null first so
                // that the lambda can call itself.
                all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
                // The export helper selects the node by its text under the first root node. It
                // arms a step for the next form that is not the manager, which is the file dialog,
                // then clicks the export button. The click blocks until the dialogs close, after
                // which the written KML file is read back.
                Func<string, string, string> export = (node, button) =>
                {
                    tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == node);
                    string kml = Path.Combine(dir, node + ".kml");
                    WhenShown<Form>(f =>
                    {
                        // The information box is armed inside the first step, before accepting,
                        // because accepting leads to that box being shown modally.
                        WhenShown<Form>(box => box.Close(), box => box.Text == "Information");
                        // The exact type check skips controls derived from `ComboBox`. The
                        // `DropDown` style picks the editable box that holds the file name.
                        all(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = kml;
                        ((IButtonControl)f.AcceptButton).PerformClick();
                    }, f => f != sm);
                    // A disabled button would ignore `PerformClick`, and `ReadAllText` would then
                    // fail on a file that was never written.
                    Assert.True(Find<Button>(sm, button).Enabled);
                    Find<Button>(sm, button).PerformClick();
                    return File.ReadAllText(kml);
                };
                // The corner (-5, 40) of the new square appears in the coordinates as -5,40,100.
                Assert.Contains("-5,40,100", export("Zona de prueba", "btExport"));
                Assert.Contains("2,39,", export("Mallorca", "btExportPreview"));
                string menorca = export("Menorca", "btExportPreview");
                Assert.Contains("4,40,", menorca);
                // Exporting Menorca's preview must not write the coordinates of the node exported
                // just before it.
                Assert.DoesNotContain("2,39,", menorca);
                sm.Close();
            }

            // The database is opened again as a user database, so the assertions see only what was
            // written to the file.
            ModestRSelectionsDB db = new ModestRSelectionsDB(dbFile, ModestRSelectionsDB.ModestRSelectionsDBType.UserDB);
            long key = db.GetKey("Zona de prueba", ModestRSelectionsDB.NODONIVELCERO);
            // A negative key here would mean the name was not found under `NODONIVELCERO`.
            Assert.True(key >= 0);
            List<ExPolygonF> stored = db.GetNodo(key).GetSelectionData();
            Assert.Single(stored);
            Assert.Equal(new[] { -5f, -3f }, new[] { stored[0].outer.Min(p => p.X), stored[0].outer.Max(p => p.X) });
            Assert.Equal(new[] { 40f, 42f }, new[] { stored[0].outer.Min(p => p.Y), stored[0].outer.Max(p => p.Y) });
        }

        [Fact]
        public void ImportShapeFileDialog_ReturnsTheShapesOfTheFile()
        {
            string shp = Path.Combine(dir, "zonas.shp");
            var factory = new NetTopologySuite.Geometries.GeometryFactory();
            // The ring repeats its first coordinate to close it. The rectangle spans x 10 to 14
            // and y 20 to 23, as the assertions below expect.
            var poly = factory.CreatePolygon(new[] {
                new NetTopologySuite.Geometries.Coordinate(10, 20), new NetTopologySuite.Geometries.Coordinate(14, 20),
                new NetTopologySuite.Geometries.Coordinate(14, 23), new NetTopologySuite.Geometries.Coordinate(10, 23),
                new NetTopologySuite.Geometries.Coordinate(10, 20) });
            var attrs = new NetTopologySuite.Features.AttributesTable();
            attrs.Add("NAME", "zona");
            NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(new[] { new NetTopologySuite.Features.Feature(poly, attrs) }, shp);

            ImportShapeFileDialog dialog = new ImportShapeFileDialog();
            // The accept button is clicked as soon as the dialog is shown, so `Run` returns OK
            // with the file's shapes.
            WhenShown<ImportShapeFileDialog>(f => ((IButtonControl)f.AcceptButton).PerformClick());
            string msg;
            bool nullInDialog;
            DialogResult res = dialog.Run(new MapProperties(), null, out msg, out nullInDialog, shp);

            Assert.Equal(DialogResult.OK, res);
            List<TorleNo.Point3D> points;
            List<ExPolygonF> polys;
            // The single polygon feature yields no points and exactly one polygon.
            dialog.GetPointsPolys(out points, out polys, true);
            Assert.Empty(points);
            Assert.Single(polys);
            Assert.Equal(10f, polys[0].outer.Min(p => p.X));
            Assert.Equal(14f, polys[0].outer.Max(p => p.X));
            Assert.Equal(23f, polys[0].outer.Max(p => p.Y));
        }

        [Fact]
        public void SpeciesPicker_ReturnsTheSpeciesFoundAndChosen()
        {
            string file = Path.Combine(dir, "maps.db");
            ModestRDB db = ModestRDB.CreateModestRDB(file);
            using (System.Data.SQLite.SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                // All three species go into the `taxonomia` table of the new database. The two
                // Lynx species share genus and family IDs, and the trout sits in another branch.
                new System.Data.SQLite.SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) VALUES " +
                    "(1, 'Lynx pardinus', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia'), " +
                    "(2, 'Lynx lynx', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia'), " +
                    "(3, 'Salmo trutta', 11, 'Salmo', 21, 'Salmonidae', 31, 'Salmoniformes', 41, 'Actinopterygii')", con).ExecuteNonQuery();
            }

            WhenShown<FormListadoEspeciesMultiselect>(f =>
            {
                // the user opens the search panel, searches the name, picks the result and accepts
                Find<Button>(f, "buttonActivarBusqueda").PerformClick();
                // With incremental search off, the search runs only when the search button is
                // clicked.
                Find<CheckBox>(f, "checkboxBusquedaIncremental").Checked = false;
                Find<TextBox>(f, "textboxBusqueda").Text = "Lynx l";
                Find<Button>(f, "buttonIniciarBusqueda").PerformClick();
                ListView results = Find<ListView>(f, "listviewResultadoBusqueda");
                // `Contains` is case sensitive, so "lynx" matches only the species node "Lynx
                // lynx" (ID 2) and not a node named "Lynx".
                results.Items.Cast<ListViewItem>().First(i => ((TreeNode)i.Tag).Text.Contains("lynx")).Selected = true;
                Find<Button>(f, "buttonOK").PerformClick();
            });
            // This call shows the picker modally and returns the chosen species once OK closes it.
            Taxonomia chosen = FormListadoEspeciesMultiselect.SelectSingleSpeciesFromDB(null, db, ArbolModestRMapsDB.ShowTreeMode.ShowAll, new MapProperties());

            Assert.NotNull(chosen);
            Assert.Equal(2L, chosen.EspecieID);
            Assert.Equal("Felidae", chosen.Familia);
        }

        [Fact]
        public void NetCDFDialog_ListsTheVariablesOfTheFile()
        {
            string cdl = Path.Combine(dir, "t.cdl"), nc = Path.Combine(dir, "t.nc");
            File.WriteAllText(cdl, "netcdf t {\n dimensions:\n  lat = 2 ;\n  lon = 3 ;\n variables:\n  float lat(lat) ;\n  float lon(lon) ;\n" +
                "  float sst(lat, lon) ;\n  float chl(lat, lon) ;\n data:\n  lat = 40.5, 41.5 ;\n  lon = -3.5, -2.5, -1.5 ;\n" +
                "  sst = 1, 2, 3, 4, 5, 6 ;\n  chl = 6, 5, 4, 3, 2, 1 ;\n}\n");
            // `ncgen` must be on the PATH. It compiles the CDL text into a netCDF file with the
            // coordinate variables `lat` and `lon` and the 2×3 grids `sst` and `chl`.
            Process p = Process.Start(new ProcessStartInfo("ncgen", "-o \"" + nc + "\" \"" + cdl + "\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);

            List<string> listed = null;
            using (ModestRLib.netCDF.netCDFOpenDialog dialog = new ModestRLib.netCDF.netCDFOpenDialog(nc))
            {
                // the file is read on the dialog's first timer tick
                WhenShown<ModestRLib.netCDF.netCDFOpenDialog>(f =>
                {
                    ListView vars = Find<ListView>(f, "listViewVars");
                    listed = vars.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
                    // every variable starts checked; the user leaves out sst
                    vars.Items.Cast<ListViewItem>().First(i => i.Text == "sst").Checked = false;
                    Find<Button>(f, "buttonOK").PerformClick();
                }, f => f.AllowedFile);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                // Only the two grid variables are listed, not `lat` and `lon`. The names are
                // sorted because the list order is not part of the check.
                Assert.Equal(new[] { "chl", "sst" }, listed.OrderBy(n => n).ToArray());
                Assert.Equal(new[] { "chl" }, dialog.SelectedVars.ToArray());
            }
        }

        [Fact]
        public void FieldChooser_ReturnsTheFieldThatNamesTheShapes()
        {
            // The schema maps each field name to the set of values found in that field.
            Dictionary<string, HashSet<string>> schema = new Dictionary<string, HashSet<string>> {
                { "ID", new HashSet<string> { "1", "2" } },
                { "SPECIES", new HashSet<string> { "Lynx lynx", "Salmo trutta" } } };
            WhenShown<ImportKMLListFields>(f =>
            {
                // This looks only at the form's direct children, which hold exactly one list box
                // and one check box.
                ListBox fields = f.Controls.OfType<ListBox>().Single();
                fields.SelectedItem = "SPECIES";
                f.Controls.OfType<CheckBox>().Single().Checked = true;
                ((IButtonControl)f.AcceptButton).PerformClick();
            });
            string field;
            bool useDefaultName, useAsDefault;
            // This call shows the field chooser modally and fills its three out values from the
            // choices made above.
            ModestRLib.Shapefile.ImportShapeFileUtils.SelectSpeciesNameMode(schema, "Choose", out field, out useDefaultName, out useAsDefault);
            Assert.Equal("SPECIES", field);
            Assert.False(useDefaultName);
            Assert.True(useAsDefault);
        }

        [Fact]
        public void WaitformThreaded_ShowsAndClosesWithoutHanging()
        {
            using (Form caller = new Form())
            {
                caller.Show();
                // The timing covers showing, updating and closing the wait form, and is checked
                // against the bound below.
                Stopwatch sw = Stopwatch.StartNew();
                WaitformThreaded.ShowWaitForm("Importing data", "Please wait...", caller, true, false);
                WaitformThreaded.SetPanelProgressBar("Step 1", 10, 5, true);
                // The pause gives the wait form time to appear before `Showing` is checked.
                System.Threading.Thread.Sleep(200);
                Assert.True(WaitformThreaded.Showing);
                WaitformThreaded.CloseWaitForm(caller);
                sw.Stop();
                // the window loop answers the close at once (it used to die and be aborted after 2 s)
                Assert.True(sw.ElapsedMilliseconds < 1800, "took " + sw.ElapsedMilliseconds + " ms");
                Assert.Empty(Application.OpenForms.OfType<WaitformThreaded>());
            }
        }
    }
}
