/*
 * Exercises the SQLite-backed storage classes and the saved mapping defaults through their public
 * calls, each test building what it needs in its own temporary folder. A species map is written
 * with a taxonomy row and read back through a joined record set. Habitat bit matrices are stored
 * per habitat and combined on read. The base class's schema checks, key and value dictionary and
 * transactions are probed on a fresh bit-matrix database, and the defaults object is saved,
 * reloaded and restored. The constructor creates the folder before a test runs, and Dispose
 * releases pooled connections before deleting it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapDataAndPaint
{
    public class DbAndDefaultsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and
        /// database files from different tests never collide.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mapdata_db_" + Guid.NewGuid().ToString("N"));

        public DbAndDefaultsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database files open; clearing the pools first
            // lets the recursive delete succeed, and a failed delete is swallowed so cleanup never
            // fails a test.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(folder, true); } catch { }
        }

        [Fact]
        public void T48_MapsRecordSetReadsASavedSpeciesMap()
        {
            string file = Path.Combine(folder, "maps.db");
            ModestRDB db = ModestRDB.CreateModestRDB(file);
            using (SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                // The map's species must already exist in taxonomia: GetTaxonomyOfSpecies below
                // finds it by name, and the saved map is joined to this row through especieID.
                new SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) " +
                                  "VALUES (1, 'Lynx pardinus', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
            }
            MapProperties mp = new MapProperties();
            RasteredMapSparseMatrix raster = new RasteredMapSparseMatrix();
            // One row range of ten cells, row 7800 and columns 10590 to 10599, which the count of
            // 10 checked after the round trip depends on.
            raster.AddOccupiedRangeL(7800, 10590, 10599, PolygonType.Land);
            MapMacroOperationList macro = new MapMacroOperationList();
            // The macro holds one sample at lon -3.5, lat 40.25; it is packed into RawMacroFile
            // and must come back as a single MapFillSampleOperation with the same point.
            macro.AddOp(new MapFillSampleOperation(new PointF(-3.5f, 40.25f), new[] { PolygonType.LandSelection }, false, 100, true));
            MapaEspecies mapa = new MapaEspecies();
            mapa.TaxonomiaEspecie = db.GetTaxonomyOfSpecies("Lynx pardinus", true);
            mapa.SetRasterData(raster);
            mapa.Rasterizado = true;
            mapa.RawMacroFile = macro.Pack();
            mapa.AreaOcupada = 10;
            mapa.ConvexHullArea = 12.5;
            mapa.LatitudMinima = 40; mapa.LatitudMaxima = 40.1; mapa.LongitudMinima = -3.6; mapa.LongitudMaxima = -3.4;
            Assert.True(db.SaveMapToDB(mapa));

            // This connection is handed to MapsRecordSet together with the reader and is not
            // disposed here; reading is ended with rs.Close().
            SQLiteConnection cursor = db.ConexionBD();
            cursor.Open();
            // The join pairs the saved map with the taxonomy row inserted above, so exactly one
            // row comes out: MoveNext is true once and then false.
            MapsRecordSet rs = new MapsRecordSet(new SQLiteCommand("SELECT * FROM taxonomia INNER JOIN mapas USING (especieID)", cursor).ExecuteReader(), 1, cursor);
            Assert.True(rs.MoveNext());
            MapDataRow row = rs.GetData();
            Assert.False(rs.MoveNext());
            rs.Close();

            Assert.Equal("Felidae", row.TaxoMapa().Familia);
            Assert.True(row.Rasterizado);
            MapaEspecies back = row.MapaEspecie();
            // Ten occupied cells survive the save and load, and column 10595 lies inside the
            // stored 10590..10599 range.
            Assert.Equal(10, back.GetRasterData().OccupiedCellsCount());
            Assert.True(back.GetRasterData().PointIsOccupiedL(7800, 10595, PolygonType.Land));
            MapFillSampleOperation sample = Assert.IsType<MapFillSampleOperation>(row.MacroFileAsMap(mp).getList().Single());
            Assert.Equal(new PointF(-3.5f, 40.25f), sample.PointSampleF);
            Assert.Equal(1, back.GetMapMacroFile(mp).Count());
            Assert.Equal(12.5, row.AsDatosMapaEspecies().ConvexHullArea);
            // 0.2 degrees of longitude at 40N are ~17 km wide, 0.1 degree of latitude ~11 km high
            Assert.True(row.IsLimitedToRect(20, 12));
            // With the limits swapped, the width of about 17 km is more than 12, so the map is not
            // limited to that rectangle.
            Assert.False(row.IsLimitedToRect(12, 20));
        }

        [Fact]
        public void T49_HabitatBitMatricesAreStoredAndJoined()
        {
            string file = Path.Combine(folder, "world.db");
            ModestRBitMatrixDB db = ModestRBitMatrixDB.CreateBitMatrixDB(file);
            World1x1MinBitMatrix land = new World1x1MinBitMatrix();
            land.SetValueAtCoords(-3.5, 40.25, true);
            World1x1MinBitMatrix lakes = new World1x1MinBitMatrix();
            lakes.SetValueAtCoords(10.5, 50.5, true);
            Assert.True(db.InsertMatrix(PolygonType.Land, land, true));
            Assert.True(db.InsertMatrix(PolygonType.Lake, lakes, true));

            // A new instance opened on the same file is given both habitats; the count of 2, with
            // both points set, shows the two stored grids are combined rather than one replacing
            // the other.
            World1x1MinBitMatrix both = new ModestRBitMatrixDB(file).GetMatrixFor(new HashSet<PolygonType> { PolygonType.Land, PolygonType.Lake });
            Assert.Equal(2, both.CountNumTrueValues());
            Assert.True(both.GetValueAtCoords(-3.5, 40.25));
            Assert.True(both.GetValueAtCoords(10.5, 50.5));
            // Asking for one habitat gives only its own grid, so the lake cell at (10.5, 50.5) is
            // absent.
            World1x1MinBitMatrix onlyLand = db.GetMatrixFor(PolygonType.Land);
            Assert.False(onlyLand.GetValueAtCoords(10.5, 50.5));
            // a habitat without a stored grid
            Assert.ThrowsAny<Exception>(() => db.GetMatrixFor(PolygonType.Wetlands));
        }

        [Fact]
        public void T50_BaseClassChecksSchemaAndKeepsTheDictionary()
        {
            string file = Path.Combine(folder, "base.db");
            ModestRBitMatrixDB db = ModestRBitMatrixDB.CreateBitMatrixDB(file);
            // CreateBitMatrixDB makes the BitMatrixes table with a HabitatID column; unknown table
            // and column names give false rather than an exception.
            Assert.True(db.CheckTableExists("BitMatrixes"));
            Assert.False(db.CheckTableExists("Nothing"));
            Assert.True(db.CheckColumExistsInTable("BitMatrixes", "HabitatID"));
            Assert.False(db.CheckColumExistsInTable("BitMatrixes", "Extra"));
            Assert.True(db.AddColumnToTable("BitMatrixes", "Extra", "INTEGER", false));
            Assert.True(db.CheckColumExistsInTable("BitMatrixes", "Extra"));
            // Adding the same column a second time throws when the last argument is true.
            Assert.ThrowsAny<Exception>(() => db.AddColumnToTable("BitMatrixes", "Extra", "INTEGER", true));

            db.InsertDatainDiccionary("Author", "Lynx team");
            // Inserting an existing key replaces its value, so the later value is the one read
            // back.
            db.InsertDatainDiccionary("Author", "Lynx team 2");
            Assert.Equal("Lynx team 2", db.GetDataFromDictionary("Author"));
            Assert.True(db.DataExistsInDictionary("Author"));
            Assert.False(db.DataExistsInDictionary("Nobody"));
            // A fresh database has no DatabaseID or DatabaseVersion entry: the ID check is false
            // and the version reads 0 until both keys are inserted below.
            Assert.False(db.CheckDatabaseID());
            Assert.Equal(0, db.CheckDatabaseVersion());
            db.InsertDatainDiccionary("DatabaseID", "World bit matrix");
            db.InsertDatainDiccionary("DatabaseVersion", 1);
            Assert.True(db.CheckDatabaseID());
            Assert.Equal(1, db.CheckDatabaseVersion());

            // a transaction rolled back leaves nothing
            SQLiteConnection tr = db.OpenTrans();
            // The insert runs on the transaction's connection; CloseTrans with false discards it,
            // so the count read on a separate connection is 0.
            new SQLiteCommand("INSERT INTO BitMatrixes (HabitatID, data) VALUES (99, NULL)", tr).ExecuteNonQuery();
            db.CloseTrans(tr, false);
            using (SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                Assert.Equal(0L, (long)new SQLiteCommand("SELECT count(*) FROM BitMatrixes", con).ExecuteScalar());
            }
            // GetDoubleField turns a database NULL into NaN and passes a double through unchanged.
            Assert.True(double.IsNaN(ModestRDBBaseClass.GetDoubleField(DBNull.Value)));
            Assert.Equal(1.5, ModestRDBBaseClass.GetDoubleField(1.5));
        }

        [Fact]
        public void T41_DefaultsAreSavedBesideTheExecutableAndReadBack()
        {
            // The test saves 35, reads it back, then restores the earlier value and saves again in
            // finally, so a failing assertion does not leave the changed value in the defaults
            // file.
            MRMappingDefaultOpts opts = MRMappingDefaultOpts.GetMRMAppingDefaultOpts();
            int before = opts.TransparencyPresence;
            try
            {
                opts.TransparencyPresence = 35;
                opts.SaveDefaults();
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MRMapperDefaults.ini")));
                // Reading the saved file back through LoadDefaults must give the 35 just set.
                Assert.Equal(35, MRMappingDefaultOpts.LoadDefaults().TransparencyPresence);
            }
            finally
            {
                opts.TransparencyPresence = before;
                opts.SaveDefaults();
            }
            // After the restore, the options returned by the getter hold the original value again.
            Assert.Equal(before, MRMappingDefaultOpts.GetMRMAppingDefaultOpts().TransparencyPresence);
        }
    }
}
