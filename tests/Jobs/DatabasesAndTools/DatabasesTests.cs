/*
 * Tests the database and data-file jobs, each against a fresh temporary folder that the
 * constructor creates and Dispose deletes. The environmental-variable tests build a tree of
 * folders, import small ESRI ASCII grids and read values back at cell centres. Other tests read an
 * older XML variable list, pack 3-D tile files into a layer database, merge species maps by genus,
 * and add continent nodes to a selections database. WriteAsc always writes the same 3 x 2
 * one-degree grid, so each expected value can be traced to one cell.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.DatabasesAndTools
{
    // T51, T54, T56, T68, T74: jobs over the SQLite databases and data files
    public class DatabasesTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder named with a
        /// 32-hex-digit GUID.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tools_db_" + Guid.NewGuid().ToString("N"));

        public DatabasesTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Clears the pooled SQLite connections first, so none of them still holds a database
            // file open when the folder is deleted.
            SQLiteConnection.ClearAllPools();
            // A failed delete is swallowed, so leftover files never fail a test that passed.
            try { Directory.Delete(folder, true); } catch { }
        }

        private MapProperties Props()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;
            return mp;
        }

        // ESRI ASCII grid of 3 x 2 one-degree cells, bottom-left corner (-10, 40); the first line is the northern row
        private static void WriteAsc(string file, string north, string south)
        {
            // The grid spans longitudes -10 to -7 and latitudes 40 to 42. For example, the
            // north-west cell's centre is (-9.5, 41.5) and the south-east cell's centre is (-7.5,
            // 40.5).
            File.WriteAllLines(file, new[] { "ncols 3", "nrows 2", "xllcorner -10", "yllcorner 40", "cellsize 1", "NODATA_value -9999", north, south });
        }

        // T51
        [Fact]
        public void EnvVarFromAscFileIsStoredInAFolderAndDeletedWithIt()
        {
            MapProperties mp = Props();
            // Creating the object makes the database file, as the next assertion checks.
            ModestREnvDataDB db = new ModestREnvDataDB(mp);
            Assert.True(File.Exists(mp.ModestREnvironmentalVarsDB));
            string clima = "Clima", sub = "Temperatura", subsub = "Mensual";
            // Builds a three-level folder chain: -1 puts Clima at the root, and each lower folder
            // gets its parent's TypeID.
            db.InsertType(ref clima, -1, false, true);
            db.InsertType(ref sub, db.GetTypeData("Clima").TypeID, false, true);
            db.InsertType(ref subsub, db.GetTypeData("Temperatura").TypeID, false, true);
            int deepest = db.GetTypeData("Mensual").TypeID;
            string asc = Path.Combine(folder, "tmed.asc");
            // The south-east cell holds the no-data value.
            WriteAsc(asc, "1 2 3", "4 5 -9999");

            // No Name is given, so the variable is looked up below by the file's name without its
            // extension, "tmed".
            db.InsertFromESRIASCFile(asc, new EnvVarDataDBRecordData { TypeID = deepest, Units = "C" }, false);

            IRaster2D v = db.getVariablesList()["tmed"];
            // A one-degree cell size is stored as 60 minutes.
            Assert.Equal(60, v.CellSizeMinutes, 6);
            Assert.Equal(1, v.getValueAtCoords(-9.5, 41.5));   // north-west cell
            Assert.Equal(4, v.getValueAtCoords(-9.5, 40.5));   // south-west cell
            Assert.Equal(2, v.getValueAtCoords(-8.5, 41.5));
            // (-7.5, 40.5) is the south-east cell; its -9999 is read back as NaN.
            Assert.True(double.IsNaN(v.getValueAtCoords(-7.5, 40.5)));
            // a variable read back alone keeps its own no-data value
            File.WriteAllLines(asc, new[] { "ncols 2", "nrows 1", "xllcorner -10", "yllcorner 40", "cellsize 1", "NODATA_value -1", "7 -1" });
            db.InsertFromESRIASCFile(asc, new EnvVarDataDBRecordData { Name = "t2", TypeID = deepest }, false);
            Assert.Equal(-1, db.GetEnvVar("t2").NoDataValue);
            // Only the descendants come back, child before grandchild; Clima itself is not
            // included.
            Assert.Equal(new[] { "Temperatura", "Mensual" }, db.GetAllDescendentTypes(db.GetTypeData("Clima").TypeID).Select(t => t.TypeName).ToArray());

            // a folder goes with all the folders and variables below it, at any depth
            db.DeleteType(db.GetTypeData("Clima").TypeID, mp.ModestREnvLayersDB, false);
            // Deleting the root folder removes the variables in its grandchild, so none are left.
            Assert.Empty(db.getVariableNamesList());
            Assert.Null(db.GetTypeData("Mensual"));

            // an empty 3-D folder takes the Z meaning of its first variable
            string prof = "Profundidad";
            db.InsertType(ref prof, -1, true, true);
            int d3 = db.GetTypeData(prof).TypeID;
            // The asc file now holds the 2 x 1 grid written above.
            db.InsertFromESRIASCFile(asc, new EnvVarDataDBRecordData { Name = "t10", TypeID = d3, ZValue = 10, ZValueType = RasterZValueMeaning.Depth }, false);
            Assert.Equal(RasterZValueMeaning.Depth, db.Type3DZValueType(d3));

            // a database locked by another connection is reported after SQLite's busy wait, not emptied and made again
            using (SQLiteConnection other = db.ConexionEnvVarDB())
            using (SQLiteCommand exclusive = new SQLiteCommand("BEGIN EXCLUSIVE", other))
            {
                // BEGIN EXCLUSIVE on a second connection holds the lock while the constructor
                // below tries to use the same file.
                other.Open();
                exclusive.ExecuteNonQuery();
                Assert.ThrowsAny<SQLiteException>(() => new ModestREnvDataDB(mp));
            }
            // Once the using blocks release the lock, a new instance still lists t10, so the
            // failed open left the data in place.
            Assert.Contains("t10", new ModestREnvDataDB(mp).getVariableNamesList());
        }

        [Fact]
        public void EnvVarNeedsAnExistingFolderAndSomeValue()
        {
            ModestREnvDataDB db = new ModestREnvDataDB(Props());
            string t = "Clima";
            db.InsertType(ref t, -1, false, true);
            string asc = Path.Combine(folder, "v.asc");
            WriteAsc(asc, "1 2 3", "4 5 6");
            // TypeID 999 was never created, so the insert must fail.
            Assert.ThrowsAny<Exception>(() => db.InsertFromESRIASCFile(asc, new EnvVarDataDBRecordData { TypeID = 999 }, false));
            WriteAsc(asc, "-9999 -9999 -9999", "-9999 -9999 -9999");
            // Every cell is -9999, so the grid has no value and the insert must fail.
            Assert.ThrowsAny<Exception>(() => db.InsertFromESRIASCFile(asc, new EnvVarDataDBRecordData { TypeID = db.GetTypeData("Clima").TypeID }, false));
            // Neither failed insert leaves a variable behind.
            Assert.Empty(db.getVariableNamesList());
        }

        // T74
        [Fact]
        public void ObsoleteXmlListsTheVariablesWhoseFilesExist()
        {
            MapProperties mp = Props();
            // The folder is created first because the grid and CSV files are written into it.
            Directory.CreateDirectory(mp.EnvironmentalVarsFolder);
            WriteAsc(Path.Combine(mp.EnvironmentalVarsFolder, "t.asc"), "1 2 3", "4 5 6");
            // A 2 x 2 semicolon-separated grid. The XML gives it 60-minute cells and a top corner
            // at (0, 2), so it covers longitudes 0 to 2 and latitudes 0 to 2.
            File.WriteAllText(Path.Combine(mp.EnvironmentalVarsFolder, "p.csv"), "7;8\n9;10\n");
            // The third variable points at a file that does not exist and is left out of the list.
            // The type name CLIMA comes back as Clima.
            File.WriteAllText(mp.EnvironmentalVarsFileObsolete,
                "<modestRenvironmentaldata><Version>2</Version><type><TypeName>CLIMA</TypeName>" +
                "<variable><name>temp</name><units>C</units><file>t.asc</file><format>asc</format></variable>" +
                "<variable><name>prec</name><file>p.csv</file><format>csv</format><cellsizeminutes>60</cellsizeminutes><nodatavalue>-9999</nodatavalue>" +
                "<topcornerlong>0</topcornerlong><topcornerlat>2</topcornerlat><fielddelimiter>;</fielddelimiter><decimalseparator>.</decimalseparator></variable>" +
                "<variable><name>lost</name><file>missing.asc</file><format>asc</format></variable>" +
                "</type></modestRenvironmentaldata>");

            VariablesAmbientalesObsolete xml = new VariablesAmbientalesObsolete(mp);

            var vars = xml.getVariablesAllList().OrderBy(v => v.Name).ToList();
            Assert.Equal(new[] { "prec", "temp" }, vars.Select(v => v.Name).ToArray());
            Assert.Equal(new[] { "Clima" }, xml.GetAllVartypes().ToArray());
            IRaster2D temp = vars[1].ToRaster();
            Assert.Equal("C", temp.Units);
            // (-8.5, 40.5) is the southern row, second column of "4 5 6", so the value is 5.
            Assert.Equal(5, temp.getValueAtCoords(-8.5, 40.5));
            IRaster2D prec = vars[0].ToRaster();
            Assert.Equal("tem", vars[1].ShortName);
            Assert.Equal(7, prec.getValueAtCoords(0.5, 1.5));   // north-west cell
            Assert.Equal(10, prec.getValueAtCoords(1.5, 0.5));  // south-east cell
        }

        // T54
        [Fact]
        public void GobTilesGoIntoTheLayerDBAndAreReadBackByName()
        {
            string visual = Path.Combine(folder, "VisualData");
            string tiles = Path.Combine(visual, "L0", "Land");
            Directory.CreateDirectory(tiles);
            // The LOD raster bytes must be copied unchanged into the new tree.
            File.WriteAllBytes(Path.Combine(tiles, "LODRaster.dat"), new byte[] { 7, 8, 9 });
            Xurxo.GeoObject3D cell = new Xurxo.GeoObject3D("CellOb-2-3");
            cell.m_VertexBuffer.m_Positions = new float[] { 0, 0, 0, 1, 0, 0, 1, 1, 0 };
            cell.m_VertexBuffer.m_nVertics = 3;
            cell.m_IndexBuffer = new[] { new Xurxo.IndexBuffer(new[] { 0, 1, 2 }) };
            Utils.FileSerializeObject(cell, Path.Combine(tiles, "CellOb-2-3.gob"));
            // This tile is read back below by the ID 5 taken from its name.
            Utils.FileSerializeObject(new Xurxo.GeoObject3D("GOBNr5"), Path.Combine(tiles, "GOBNr5.gob"));

            Assert.True(ModestRLayerDB.CompressVisuaDataFolder(visual, false, false));

            // the same tree beside it, with the tiles in a database and the LOD raster copied
            string layer = Path.Combine(folder, "VisualData_DB", "L0", "Land");
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(layer, "LODRaster.dat")));
            // This name maps to 1002003, while a name without either pattern throws (see below).
            Assert.Equal(1002003L, ModestRLayerDB.GetGOBIDFromFileName("CellOb-2-3.gob"));
            // Asks for keys 2-3 and 9-9 with the CellOb- prefix. Only 2-3 exists, so a single
            // entry comes back, keyed by that file's full path.
            var read = ModestRLayerReader.GetGeoObject3DList(layer, new[] { "2-3", "9-9" }, "CellOb-", true, false);
            var got = Assert.Single(read);
            Assert.Equal(Path.Combine(layer, "CellOb-2-3.gob"), got.Key);
            Assert.Equal("CellOb-2-3", got.Value.m_Name);
            Assert.Equal(cell.m_VertexBuffer.m_Positions, got.Value.m_VertexBuffer.m_Positions);
            Assert.Equal(new[] { 0, 1, 2 }, got.Value.m_IndexBuffer.Single().m_Indices);
            Assert.Equal("GOBNr5", new ModestRLayerDB(Path.Combine(layer, "ModestRlayer.DB")).GetGeoObject3D(5, true).m_Name);
            Assert.ThrowsAny<Exception>(() => ModestRLayerDB.GetGOBIDFromFileName("other.gob"));
            // a DB made uncompressed is read as such once reopened
            string raw = Path.Combine(folder, "raw.DB");
            // The false argument makes this database uncompressed, and reopening it must still
            // read the tile.
            ModestRLayerDB.CreateLayerDB(raw, false).InsertGOBObject(7, cell);
            Assert.Equal("CellOb-2-3", new ModestRLayerDB(raw).GetGeoObject3D(7, true).m_Name);
            // a tile that cannot be read stops the compression without leaving the new database open
            string broken = Path.Combine(folder, "broken");
            Directory.CreateDirectory(broken);
            // Three bytes that are not a serialized tile, so reading this file fails.
            File.WriteAllBytes(Path.Combine(broken, "GOBNr6.gob"), new byte[] { 1, 2, 3 });
            string brokenDB = Path.Combine(folder, "broken.DB");
            HashSet<object> open = new HashSet<object>();   // the connections to it opened and not closed again
            // Records connections to the broken database when they open and drops any connection
            // when it closes. The lock guards the set against handlers running at the same time.
            SQLiteConnectionEventHandler track = (sender, e) =>
            {
                lock (open)
                {
                    if (e.EventType == SQLiteConnectionEventType.Opened && ((SQLiteConnection)sender).FileName == brokenDB) open.Add(sender);
                    else if (e.EventType == SQLiteConnectionEventType.Closed) open.Remove(sender);
                }
            };
            SQLiteConnection.Changed += track;
            try
            {
                Assert.ThrowsAny<Exception>(() => ModestRLayerDB.CreateLayerDBFromGOBFiles(brokenDB, broken, true, false, false, out bool canceled));
            }
            finally
            {
                // Changed is a static event, so the handler is removed even if the assertion
                // throws; otherwise it would keep running in later tests.
                SQLiteConnection.Changed -= track;
            }
            Assert.Empty(open);
        }

        // T56: maps of two Lynx and one Felis grouped by genus
        [Fact]
        public void MapsGroupedByGenusMergeTheFillsOfEachGenus()
        {
            string file = Path.Combine(folder, "maps.db");
            ModestRDB db = ModestRDB.CreateModestRDB(file);
            using (SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                // Lynx pardinus and Lynx lynx share generoID 10, and Felis silvestris has 11, so
                // grouping by genus gives two groups.
                new SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) VALUES " +
                                  "(1, 'Lynx pardinus', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')," +
                                  "(2, 'Lynx lynx', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')," +
                                  "(3, 'Felis silvestris', 11, 'Felis', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
            }
            MapProperties mp = Props();
            Action<string, float> save = (species, left) =>
            {
                // A unit square from x = left to left + 1. The Lynx squares at 0 and 1 share the
                // edge x = 1; the Felis square at 5 touches nothing.
                var square = new List<PointF> { new PointF(left, 0), new PointF(left + 1, 0), new PointF(left + 1, 1), new PointF(left, 1) };
                MapMacroOperationList map = new MapMacroOperationList();
                map.AddOp(new MapOperationReg(square, OperationType.FillLand, new long[0], new List<ExPolygonF> { new ExPolygonF(square) }));
                map.MapTaxonomy = db.GetTaxonomyOfSpecies(species, true);
                Assert.True(db.SaveMapToDB(map.GetMapaEspecies()));
            };
            save("Lynx pardinus", 0);
            save("Lynx lynx", 1);
            save("Felis silvestris", 5);
            bool cancelled;

            var groups = MultiSelectMapshelper.GetGroupedSelectedMaps(null, file, new HashSet<long> { 1, 2, 3 }, TaxonomyLevel.Genus, mp, false, false, out cancelled);

            Assert.False(cancelled);
            Assert.Equal(new[] { "Felis", "Lynx" }, groups.Keys.OrderBy(k => k).ToArray());
            // the two touching squares of the Lynx become one 2 x 1 polygon
            ExPolygonF lynx = groups["Lynx"].getList().Single(o => o.OperationType == OperationType.FillLand).ExPolygonList.Single();
            Assert.Equal(0, lynx.outer.Min(p => p.X), 4);
            Assert.Equal(2, lynx.outer.Max(p => p.X), 4);
            Assert.Equal(1, lynx.outer.Max(p => p.Y), 4);
            Assert.Single(groups["Felis"].getList().Single().ExPolygonList);
            // An empty selection returns null instead of an empty dictionary.
            Assert.Null(MultiSelectMapshelper.GetGroupedSelectedMaps(null, file, new HashSet<long>(), TaxonomyLevel.Genus, mp, false, false, out cancelled));
        }

        // T68
        [Fact]
        public void ContinentsGoOnceUnderWorldCountries()
        {
            Dictionary<string, string> table = ClasifContinentes.GetContinentFromCountry();
            Assert.Equal("Europe", table["Spain"]);
            Assert.Equal("Asia", table["Afghanistan"]);
            string file = Path.Combine(folder, "presel.db");
            ModestRSelectionsDB.CreateSelectionsDB(file);
            ModestRSelectionsDB db = new ModestRSelectionsDB(file, ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
            // Spain and France both map to Europe, so the list already holds a duplicate.
            var continents = new List<string> { table["Spain"], table["France"], table["Afghanistan"] };

            ClasifContinentes.AddContinentsToDB(continents, db);
            // The second call must add nothing: the assertions below expect each continent once
            // and a single root node.
            ClasifContinentes.AddContinentsToDB(continents, db);

            long root = db.GetWorldContinentsRootNodeId();
            Assert.True(root >= 0);
            Assert.Equal(new[] { "Asia", "Europe" }, db.ListaNodosHijos(root).Select(n => n.Nombre).OrderBy(n => n).ToArray());
            Assert.Single(db.ListaCompletaNodos(), n => n.Padre == -1);
        }
    }
}
