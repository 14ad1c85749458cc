/*
 * Exercises the selections database, the species-maps database, the high-resolution habitat raster
 * database and the taxonomy tree control, each against a fresh SQLite file. Every test asks
 * TempFile for a path, builds the schema through a static create method, opens the database and
 * checks that inserted rows or objects read back unchanged. A later open of the same file relies
 * on the schema that the create call made. Dispose clears the SQLite connection pools before
 * deleting the files, so that pooled connections let go of them first.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Db
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so each test deletes
    /// only its own files.
    /// </summary>
    public class SelectionsAndMapsDBTests : IDisposable
    {
        /// <summary>
        /// Paths of the temp databases made by this test instance; Dispose deletes every one of
        /// them.
        /// </summary>
        private readonly List<string> ficheros = new List<string>();

        /// <summary>
        /// Returns a new path without creating the file, named from a GUID in "N" format (32 hex
        /// digits, no dashes) so that parallel tests never share a file.
        /// </summary>
        private string TempFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "dbtest_" + Guid.NewGuid().ToString("N") + ".db");
            ficheros.Add(file);
            return file;
        }

        public void Dispose()
        {
            // Pooled connections can stay open after the test's connections are disposed, and
            // File.Delete fails on a file that is still in use.
            SQLiteConnection.ClearAllPools();
            foreach (string f in ficheros)
            {
                // A failed delete is swallowed, so one file that is still locked neither stops the
                // others from being deleted nor fails the test.
                try { File.Delete(f); } catch { }
            }
        }

        [Fact]
        public void SelectionNodeWithPolygonIsReadBackThroughListaCompletaNodos()
        {
            string file = TempFile();
            // The schema must exist before the constructor opens the file.
            ModestRSelectionsDB.CreateSelectionsDB(file);
            ModestRSelectionsDB db = new ModestRSelectionsDB(file, ModestRSelectionsDB.ModestRSelectionsDBType.UserDB);

            List<PointF> cuadrado = new List<PointF> { new PointF(-5, 40), new PointF(-4, 40), new PointF(-4, 41), new PointF(-5, 41) };
            string nombreFinal;
            // Parent -1 puts Europe at the root. Null polygons make it a node with no shape, and
            // the out value receives the name that was actually stored.
            Assert.True(db.InsertSelection("Europe", "continent", -1, null, null, null, false, false, false, true, out nombreFinal));
            // The key is looked up by name under root parent -1, and Spain uses it as its parent.
            long europa = db.GetKey("Europe", -1, true);
            Assert.True(db.InsertSelection("Spain", "country", europa, new List<ExPolygonF> { new ExPolygonF(cuadrado) }, null, null, false, false, false, true, out nombreFinal));

            // Returns every node in a flat list, with the parent given as a key in Padre rather
            // than as nesting.
            List<MRSelectionNode> nodos = db.ListaCompletaNodos();
            Assert.Equal(2, nodos.Count);
            MRSelectionNode spain = nodos.Single(n => n.Nombre == "Spain");
            MRSelectionNode europe = nodos.Single(n => n.Nombre == "Europe");
            Assert.Equal(europe.Clave, spain.Padre);
            Assert.Equal(-1L, europe.Padre);
            Assert.True(spain.TieneSeleccion);
            Assert.False(europe.TieneSeleccion);
            Assert.Null(europe.GetSelectionData());

            // the shape is loaded from the data blob only when asked for
            List<ExPolygonF> leidos = spain.GetSelectionData();
            Assert.Single(leidos);
            Assert.Equal(cuadrado, leidos[0].outer);
            // The short name is built from the root down to this node, joined with the given
            // separator.
            Assert.Equal("Europe>Spain", spain.GetRWShortName(">"));
        }

        [Fact]
        public void RepeatedNameUnderSameParentGetsANumberedName()
        {
            string file = TempFile();
            ModestRSelectionsDB.CreateSelectionsDB(file);
            ModestRSelectionsDB db = new ModestRSelectionsDB(file, ModestRSelectionsDB.ModestRSelectionsDBType.UserDB);
            string nombreFinal;
            db.InsertSelection("Basin", "", -1, null, null, null, false, false, false, true, out nombreFinal);
            // A second "Basin" under the same parent is stored rather than rejected, with a suffix
            // number added to its name.
            db.InsertSelection("Basin", "", -1, null, null, null, false, false, false, true, out nombreFinal);
            Assert.Equal("Basin_1", nombreFinal);
            Assert.Equal(new[] { "Basin", "Basin_1" }, db.ListaCompletaNodos().Select(n => n.Nombre).OrderBy(n => n).ToArray());
        }

        /// <summary>
        /// Creates a maps database holding one taxonomy row: species 1, genus 10, family 20, order
        /// 30, class 40. The tests below rely on these IDs.
        /// </summary>
        private static ModestRDB CreaBDMapas(string file)
        {
            ModestRDB db = ModestRDB.CreateModestRDB(file);
            // The connection comes back closed; it is opened here and disposed by the using block.
            using (SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                new SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) " +
                                  "VALUES (1, 'Lynx pardinus', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
            }
            return db;
        }

        [Fact]
        public void SpeciesMapIsSavedAndReadFromModestRDB()
        {
            string file = TempFile();
            CreaBDMapas(file);
            // Reopens the file made above. The last test shows that this returns null for a path
            // with no file.
            ModestRDB db = ModestRDB.GetModestRDB(null, file, null, false);
            Assert.NotNull(db);

            MapaEspecies mapa = new MapaEspecies();
            mapa.TaxonomiaEspecie = db.GetTaxonomyOfSpecies("lynx  PARDINUS", true);
            mapa.RawMacroFile = new byte[] { 1, 2, 3, 4, 5 };
            mapa.AreaData = new Dictionary<PolygonType, double> { { PolygonType.Land, 123.5 } };
            mapa.AreaOcupada = 123.5;
            Assert.False(db.SpeciesMapExists("Lynx pardinus"));
            Assert.True(db.SaveMapToDB(mapa));

            Assert.True(db.SpeciesMapExists("Lynx pardinus"));
            // Class 40 holds species 1, which now has a map; genus 11 is not in the taxonomy, so
            // it has none.
            Assert.True(db.ClassContainsMaps(40));
            Assert.False(db.GenusContainsMaps(11));
            MapaEspecies leido = db.GetSpeciesMap(1L);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, leido.RawMacroFile);
            Assert.Equal(123.5, leido.AreaData[PolygonType.Land]);
            Assert.Equal(123.5, leido.AreaOcupada);
            Assert.Equal("Felidae", leido.TaxonomiaEspecie.Familia);
            // The same map is found by species name as well as by ID 1.
            Assert.Equal(1L, db.GetSpeciesMap("Lynx pardinus").TaxonomiaEspecie.EspecieID);
        }

        [Fact]
        public void MapOfSpeciesOutsideTaxonomyIsNotSavedAndEmptyNameIsRejected()
        {
            string file = TempFile();
            ModestRDB db = CreaBDMapas(file);
            MapaEspecies mapa = new MapaEspecies();
            mapa.TaxonomiaEspecie = new Taxonomia() { Especie = "Felis silvestris" };
            // A species missing from the taxonomy table makes the save return false rather than
            // throw.
            Assert.False(db.SaveMapToDB(mapa));
            Assert.Null(db.GetTaxonomyOfSpecies("Felis silvestris", false));
            // A name of spaces only throws instead of returning null.
            Assert.ThrowsAny<Exception>(() => db.GetTaxonomyOfSpecies("  ", true));
            Assert.Null(ModestRDB.GetModestRDB(null, file + ".missing", null, false));
        }

        [Fact]
        public void FullHabitatCellIsStoredAndGivesTheAreaOfAnEquatorMinute()
        {
            string file = TempFile();
            ModestHighRasterizedDB.CreateHPRasterDB(file, 2);
            ModestRAreasDB areas = new ModestRAreasDB(file);
            // ID of the one-degree cell that holds lon 0.5, lat 0.5.
            int cellId = HPDegreeRasterCell.GetCellIDFromCoords(0.5, 0.5);
            // A full Land cell with no matrix, so every point in it is Land.
            areas.InsertCell(new HPDegreeRasterCell(cellId, PolygonType.Land, true, null), true);

            Assert.True(areas.CellExists(cellId));
            Assert.Equal(2, areas.GetPixelsPerMinute());
            HPDegreeRasterCell cell = areas.GetAreasCell(cellId);
            Assert.True(cell.Full);
            // minute (lon 0, lat 0): linear minutes 180*60 and 90*60; one equatorial minute is about 1.855 km a side
            Dictionary<PolygonType, double> km2 = cell.GetHabitatAreasAtMinuteCellM(180 * 60, 90 * 60);
            // 1.855 km × 1.855 km ≈ 3.441 km², compared to one decimal place.
            Assert.Equal(3.44, km2[PolygonType.Land], 1);
            // The next ID was never inserted, so reading it throws instead of returning null.
            Assert.ThrowsAny<Exception>(() => areas.GetAreasCell(cellId + 1));
        }

        [Fact]
        public void OnlyNodesHoldingEnoughSamplesAreKept()
        {
            string file = TempFile();
            ModestRSelectionsDB.CreateSelectionsDB(file);
            ModestRSelectionsDB db = new ModestRSelectionsDB(file, ModestRSelectionsDB.ModestRSelectionsDBType.UserDB);
            string nombreFinal;
            // A is the unit square at x 0..1, B the square at x 2..3, both at y 0..1.
            db.InsertSelection("A", "", -1, new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(0, 0), new PointF(1, 0), new PointF(1, 1), new PointF(0, 1) }) },
                null, null, false, false, false, true, out nombreFinal);
            db.InsertSelection("B", "", -1, new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(2, 0), new PointF(3, 0), new PointF(3, 1), new PointF(2, 1) }) },
                null, null, false, false, false, true, out nombreFinal);
            List<MRSelectionNode> nodos = db.ListaCompletaNodos();

            // A holds two different samples, B the same point twice; one sample lies outside both
            MapMacroOperationList mapa = new MapMacroOperationList();
            // In order: two points in A, the same point twice in B, and one point at (5,5) that
            // lies outside both.
            foreach (PointF p in new[] { new PointF(0.2f, 0.5f), new PointF(0.7f, 0.5f), new PointF(2.5f, 0.5f), new PointF(2.5f, 0.5f), new PointF(5f, 5f) })
                mapa.AddOp(new MapFillSampleOperation(p, new List<PolygonType>(), false, 1, true));

            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            // With a minimum of 2 and the fifth argument true, B's two equal samples count once,
            // so only A is kept.
            List<MRSelectionNode> distintas = MRSelectionNode.GetPreselectionsWithSamples(nodos, mapa, 2, true, true, ref cancel);
            Assert.Equal(new[] { "A" }, distintas.Select(n => n.Nombre).ToArray());
            // With the fifth argument false, B's repeated point counts twice and reaches the
            // minimum of 2.
            List<MRSelectionNode> todas = MRSelectionNode.GetPreselectionsWithSamples(nodos, mapa, 2, true, false, ref cancel);
            Assert.Equal(new[] { "A", "B" }, todas.Select(n => n.Nombre).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void BasinsOfADeeperLevelKeepTheBasinWithoutSubBasins()
        {
            string file = TempFile();
            ModestRSelectionsDB.CreateSelectionsDB(file);
            ModestRSelectionsDB db = new ModestRSelectionsDB(file, ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
            // Inserts a child of padre and returns its key. A negative x0 means no polygon;
            // otherwise the shape is the strip x0..x1, y 0..1. The key is looked up by the stored
            // name in case a suffix number was added.
            Func<string, long, float, float, long> add = (name, padre, x0, x1) =>
            {
                string final;
                List<ExPolygonF> data = x0 < 0 ? null : new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(x0, 0), new PointF(x1, 0), new PointF(x1, 1), new PointF(x0, 1) }) };
                db.InsertSelection(name, "", padre, data, null, null, false, false, false, true, out final);
                return db.GetKey(final, padre, true);
            };
            // each basin level sits two tree levels below the one above it; B2 has no sub-basins
            long group = add("G", add(ModestRSelectionsDB.ModestRPreselectionsBasinsRootName, -1, -1, -1), -1, -1);
            // B1 (x 0..1) sits under the group, and the folder F1 sits under B1 with no shape of
            // its own.
            long folder = add("F1", add("B1", group, 0, 1), -1, -1);
            // B1a and B1b split B1 in halves; the samples at x 0.25 and 0.75 fall one in each.
            add("B1a", folder, 0, 0.5f);
            add("B1b", folder, 0.5f, 1);
            add("B2", group, 2, 3);
            MapMacroOperationList mapa = new MapMacroOperationList();
            foreach (PointF p in new[] { new PointF(0.25f, 0.5f), new PointF(0.75f, 0.5f), new PointF(2.5f, 0.5f) })
                mapa.AddOp(new MapFillSampleOperation(p, new List<PolygonType>(), false, 1, true));

            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            // B1 is replaced by its two sub-basins B1a and B1b, while B2 has none and is returned
            // itself. Every one of them holds a sample.
            Assert.Equal(new[] { "B1a", "B1b", "B2" }, db.GetBasinsOfLevelWithSamples(mapa, 1, 1, ref cancel).Select(n => n.Nombre).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void TaxonomyTreeCascadesChecksAndCountsOnlySpeciesWithMaps()
        {
            string file = TempFile();
            ModestRDB db = CreaBDMapas(file);
            using (SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                // A second species in the same genus, family, order and class, which gets no map.
                new SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) " +
                                  "VALUES (2, 'Lynx lynx', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
            }
            MapaEspecies mapa = new MapaEspecies();
            // Taxonomy looked up by species ID instead of by name.
            mapa.TaxonomiaEspecie = db.GetTaxonomyOfSpecies(1L, true);
            mapa.RawMacroFile = new byte[] { 1 };
            db.SaveMapToDB(mapa);

            using (ModestRLib.ArbolModestRMapsDB arbol = new ModestRLib.ArbolModestRMapsDB(null))
            {
                arbol.CheckBoxes = true;
                arbol.CascadeChecking = true;
                arbol.SetDatabase(db, null);
                arbol.LoadDatabaseTree();
                System.Windows.Forms.TreeNode clase = arbol.SeleccionaNodo(40, 1);
                Assert.Equal("Mammalia", clase.Text);
                clase.Checked = true;
                // Both species are checked, but only species 1 has a saved map.
                Assert.Equal(new long[] { 1 }, arbol.GetSelectedMapsList().ToArray());
                // Both checked species are counted here, with or without a map.
                Assert.Equal(2, arbol.GetSelectedTaxonomyList().Count);
                // Only the highest checked node is listed, not its checked descendants.
                Assert.Equal(new[] { "Mammalia" }, arbol.GetHigherSelectedNodesList().ToArray());

                // The filter only takes effect when the tree is reloaded, which is why
                // LoadDatabaseTree is called again.
                arbol.CurrentShowFilter = ModestRLib.ArbolModestRMapsDB.ShowTreeMode.ShowOnlyWithMaps;
                arbol.LoadDatabaseTree();
                Assert.NotNull(arbol.SeleccionaNodo(1, 5));
                // Species 2 has no map, so this filter leaves it out of the tree.
                Assert.Null(arbol.SeleccionaNodo(2, 5));
            }
        }

        [Fact]
        public void CellDefaultHabitatFollowsTheFixUpRules()
        {
            // a cell full of river-lake island counts as land
            Assert.Equal(PolygonType.Land, new HPDegreeRasterCell(0, PolygonType.RiverLakeIsland, true, null).DefaultPolyType);
            // a cell whose matrix holds only a river line keeps the default habitat it was given
            HPDegreeCellSparseMatrix soloLineas = new HPDegreeCellSparseMatrix(2);
            soloLineas.AddOccupiedRangeL(3, 5, PolygonType.RiverLine);
            Assert.Equal(PolygonType.Land, new HPDegreeRasterCell(0, PolygonType.Land, false, soloLineas).DefaultPolyType);
            // the habitat drawn most becomes the default and leaves the matrix; its points still have that type
            HPDegreeCellSparseMatrix mar = new HPDegreeCellSparseMatrix(2);
            mar.AddOccupiedRangeL(3, 5, 20, PolygonType.Sea);
            HPDegreeRasterCell celda = new HPDegreeRasterCell(0, PolygonType.Land, false, mar);
            Assert.Equal(PolygonType.Sea, celda.DefaultPolyType);
            Assert.True(celda.CheckCoordsTypeIs(-179.5f, -89.5f, PolygonType.Sea));
        }
    }
}
