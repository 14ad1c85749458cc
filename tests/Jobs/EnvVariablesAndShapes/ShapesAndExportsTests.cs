/*
 * Checks that raster variables clipped to polygons or to a map are exported as ESRI ASCII files,
 * that shapefiles import as maps, samples and species-database entries, that a zero-area record is
 * skipped, and that the two-bar wait window shows its bars. Most tests build their MapProperties
 * with Tests.LandWorld.Create in a temporary folder for each instance, and Dispose passes that
 * folder to Tests.LandWorld.DeleteAllButHabitatAreas. The shapefiles are written with
 * ExportShapeFileUtils.SaveMultiGeoListToShapeFile and read back through ShapeFile, so the import
 * tests run the writer as well. The wait-window test reads the window's private static form by
 * reflection to inspect its progress bars.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ModestRLib;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using ModestRLib.Shapefile;
using TorleNo;
using Xunit;

namespace Tests.Jobs.EnvVariablesAndShapes
{
    /// <summary>Jobs L62-L64 (clipped exports with their report), L70-L71 (shapefile import), L77 (two-bar wait window).
    /// The land world is lon 0..4, lat 0..4, as in the other areas' tests (the habitat-areas cache is process-wide).</summary>
    // the wait windows are process-wide: the tests that open them run one at a time
    [Collection("EnvVariables wait windows")]
    public class ShapesAndExportsTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test instance a folder of its own.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "envvars_shapes_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Only the folder is created here; the tests that need a land world build it inside
        /// through LandWorld.
        /// </summary>
        public ShapesAndExportsTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            // Cleanup goes to LandWorld instead of a plain recursive delete; the class summary
            // notes that the habitat-areas cache is shared across the process.
            Tests.LandWorld.DeleteAllButHabitatAreas(dir);
        }

        private MapProperties LandWorld()
        {
            return Tests.LandWorld.Create(dir);
        }

        /// <summary>
        /// The corners run (x0, y0), (x1, y0), (x1, y1), (x0, y1), so the area is (x1 - x0) * (y1 -
        /// y0): Square(1.2, 1.2, 2.8, 1.8) gives 1.6 * 0.6 = 0.96, the figure several tests assert.
        /// </summary>
        private static ExPolygonF Square(float x0, float y0, float x1, float y1)
        {
            return new ExPolygonF(new List<PointF> { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) });
        }

        /// <summary>
        /// Cell (r, c) holds 10 * r + c; the assertions show that row r covers y r..r+1 and column
        /// c covers x c..c+1, so (2.5, 1.5) reads 12.
        /// </summary>
        private static InMemoryRaster Raster4x4(string name)
        {
            double[,] data = new double[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    data[r, c] = 10 * r + c;
            return new InMemoryRaster(name, "test", data, new CoordsRectangle(0, 4, 4, 0), 60, -9999, true, RasterZValueMeaning.Other);
        }

        /// <summary>
        /// Passed as the polygon types to every import call below.
        /// </summary>
        private static readonly HashSet<PolygonType> Land = new HashSet<PolygonType> { PolygonType.LandSelection };

        // two species in one polygon shapefile: A a 1.6 x 0.6 rectangle, B a 0.6 x 0.6 square
        private string TwoSpeciesShapefile()
        {
            string shp = Path.Combine(dir, "two.shp");
            // The first name is stored in lower case; L70 expects the key 'Salmo trutta', so the
            // import changes the case.
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(shp, "Species", new List<MultiGeometryList> {
                new MultiGeometryList(new List<ExPolygonF> { Square(1.2f, 1.2f, 2.8f, 1.8f) }, "salmo trutta"),
                new MultiGeometryList(new List<ExPolygonF> { Square(0.2f, 3.2f, 0.8f, 3.8f) }, "Lynx lynx") });
            return shp;
        }

        [Fact]
        public void L62_L63_VariablesClippedToPolygonsAreSavedWithTheirReport()
        {
            MapProperties mp = LandWorld();
            InMemoryRaster v = Raster4x4("V");
            RasterClipExportingStatus status = new RasterClipExportingStatus();

            // the cells (row, col) = (1,1) and (1,2): values 11 and 12
            int n = RasterUtils.ExportListVarsClippedToPolys(null, new List<IRaster2D> { v }, new List<ExPolygonF> { Square(1.2f, 1.2f, 2.8f, 1.8f) }, dir, mp,
                "sel", ";", ".", out List<string> report, ref status);

            // One variable goes in and the call returns 1.
            Assert.Equal(1, n);
            // The file name starts with the "sel" prefix passed to the call, and Single also
            // proves that no second file was made.
            string file = Assert.Single(Directory.GetFiles(dir, "sel_*"));
            IRaster2D back = Raster.LoadFromESRIASC(file);
            Assert.Equal(2, back.CountNonNullValues());
            // Point (2.5, 1.5) is the centre of row 1, column 2, one of the two cells that the
            // rectangle 1.2..2.8 by 1.2..1.8 overlaps.
            Assert.Equal(12, back.getValueAtCoords(2.5, 1.5));
            // report: areas header and values, blank line, statistics header, one line per variable (count 2, min 11, max 12)
            Assert.StartsWith("Total.Area", report[0]);
            // After the first field come count 2, min 11, max 12 and mean (11 + 12) / 2 = 11.5.
            Assert.Equal(new[] { "2", "11", "12", "11.5" }, report[4].Split(';').Skip(1).Take(4).ToArray());

            // no polygons: nothing exported
            Assert.Equal(0, RasterUtils.ExportListVarsClippedToPolys(null, new List<IRaster2D> { v }, new List<ExPolygonF>(), dir, mp, "none", ";", ".", out report, ref status));
            // With no polygons nothing is written, and the report comes back null rather than
            // empty.
            Assert.Null(report);
        }

        [Fact]
        public void L64_VariablesClippedToAMapAreSaved()
        {
            MapProperties mp = LandWorld();
            MapMacroOperationList map = new MapMacroOperationList();
            // The FillLand rectangle 0.2..0.8 by 0.2..1.8 lies within column 0, across rows 0 and
            // 1.
            map.AddOp(new MapOperationReg(Square(0.2f, 0.2f, 0.8f, 1.8f).outer, OperationType.FillLand, new long[0], new List<ExPolygonF> { Square(0.2f, 0.2f, 0.8f, 1.8f) }));
            RasterClipExportingStatus status = new RasterClipExportingStatus();

            int n = RasterUtils.ExportListVarsClippedToMap(null, new List<IRaster2D> { Raster4x4("W") }, map, dir, mp, "map", ";", ".", out List<string> report, ref status);

            Assert.Equal(1, n);
            IRaster2D back = Raster.LoadFromESRIASC(Assert.Single(Directory.GetFiles(dir, "map_*")));
            // Those two cells hold 10 * 0 + 0 = 0 and 10 * 1 + 0 = 10.
            Assert.Equal(new[] { 0.0, 10.0 }, new[] { back.getValueAtCoords(0.5, 0.5), back.getValueAtCoords(0.5, 1.5) });
            Assert.Equal(2, back.CountNonNullValues());

            // an empty map is not exported
            Assert.Equal(0, RasterUtils.ExportListVarsClippedToMap(null, new List<IRaster2D> { Raster4x4("W") }, new MapMacroOperationList(), dir, mp, "e", ";", ".", out report, ref status));
        }

        [Fact]
        public void L70_OneMapPerSpeciesFromAShapefileField()
        {
            MapProperties mp = LandWorld();
            ShapeFile shp = new ShapeFile(TwoSpeciesShapefile());

            // The records are grouped by the Species field into one map per value, keyed by
            // species name.
            Dictionary<string, MapMacroOperationList> maps = ImportShapeFileUtils.ImportMapsFromOneShapefile(shp, "Species", Land, mp, false,
                out string err, out List<string> imported, out List<string> failed, out bool canceled);

            Assert.Equal(new[] { "Lynx lynx", "Salmo trutta" }, maps.Keys.OrderBy(k => k));
            Assert.Empty(failed);
            List<ExPolygonF> a = maps["Salmo trutta"].getList().OfType<MapOperationReg>().SelectMany(op => op.ExPolygonList).ToList();
            // Salmo trutta's polygons keep the rectangle's area, 1.6 * 0.6 = 0.96.
            Assert.Equal(1.6 * 0.6, Clipping.GetArea(a), 4);

            // A field name that is not in the file gives null, and err holds the exact message.
            Assert.Null(ImportShapeFileUtils.ImportMapsFromOneShapefile(new ShapeFile(TwoSpeciesShapefile()), "Genus", Land, mp, false,
                out err, out imported, out failed, out canceled));
            Assert.Equal("field 'Genus' not found", err);
        }

        [Fact]
        public void L72_ZeroAreaPolygonRecordIsSkipped()
        {
            string shp = Path.Combine(dir, "flat.shp");
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(shp, "Species", new List<MultiGeometryList> {
                new MultiGeometryList(new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(1, 1), new PointF(2, 2), new PointF(3, 3) }) }, "flat"),
                new MultiGeometryList(new List<ExPolygonF> { Square(1.2f, 1.2f, 2.8f, 1.8f) }, "salmo trutta") });

            // The first record's three points all lie on y = x, so it encloses no area, and only
            // the rectangle's polygon comes back.
            new ShapeFile(shp).GetPointsPolys(out List<Point3D> points, out List<ExPolygonF> polys, true);
            Assert.Single(polys);
            Assert.Equal(1.6 * 0.6, Clipping.GetArea(polys), 4);
        }

        [Fact]
        public void L70_OccurrencePointsOfAShapefileBecomeCheckedSamples()
        {
            MapProperties mp = LandWorld();
            string shp = Path.Combine(dir, "pts.shp");
            // the third point lies at (0, 0), which the import drops
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(shp, "Species", new List<MultiGeometryList> {
                new MultiGeometryList(null, new List<Point3D> { new Point3D(0.5, 0.5, 0), new Point3D(1.5, 2.5, 0), new Point3D(0, 0, 0) }, "A") });

            // Points become sample operations, and res counts them: Importados 2, and Coords00 1
            // for the point dropped at (0, 0).
            MapMacroOperationList map = ImportShapeFileUtils.ImportFromShapeFile(new ShapeFile(shp), Land, mp, out ImportFromCSVGBIFHelper.ImportPointsResult res, out string err);

            Assert.Equal("", err);
            Assert.Equal(new[] { "0.5,0.5", "1.5,2.5" }, map.GetSampleOps(false).Select(s => s.PointSampleF.X + "," + s.PointSampleF.Y).OrderBy(s => s));
            Assert.Equal(2, res.Importados);
            Assert.Equal(1, res.Coords00);
        }

        [Fact]
        public void L71_ShapefileImportedIntoTheSpeciesDatabase()
        {
            MapProperties mp = LandWorld();
            ModestRDB db = ModestRDB.CreateModestRDB(Path.Combine(dir, "maps.db"));
            using (System.Data.SQLite.SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                // The taxonomy row is inserted by hand so the imported map can carry the family
                // that the test later reads as Salmonidae.
                new System.Data.SQLite.SQLiteCommand("INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) VALUES " +
                    "(3, 'Salmo trutta', 11, 'Salmo', 21, 'Salmonidae', 31, 'Salmoniformes', 41, 'Actinopterygii')", con).ExecuteNonQuery();
            }
            string shp = Path.Combine(dir, "one.shp");
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(shp, "Species", new List<MultiGeometryList> {
                new MultiGeometryList(new List<ExPolygonF> { Square(1.2f, 1.2f, 2.8f, 1.8f) }, "Salmo trutta") });

            // Overwrite is the merge mode, and err receives any message from the import.
            Assert.True(ImportShapeFileUtils.ImportMapFromShapeFile(new ShapeFile(shp), "Salmo trutta", Land, db, mp, KMLImportHelper.MergeMode.Overwrite, out string err));

            Assert.True(db.SpeciesMapExists("Salmo trutta"));
            MapMacroOperationList stored = db.GetSpeciesMap("Salmo trutta").GetMapMacroFile(mp);
            Assert.Equal(1.6 * 0.6, Clipping.GetArea(stored.getList().OfType<MapOperationReg>().SelectMany(op => op.ExPolygonList).ToList()), 4);
            Assert.Equal("Salmonidae", stored.MapTaxonomy.Familia);

            // a file that has nothing to import
            string empty = Path.Combine(dir, "empty.shp");
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(empty, "Species", new List<MultiGeometryList> { new MultiGeometryList(new List<ExPolygonF>(), "x") });
            // File.Exists covers the case where the writer makes no file for an empty list; either
            // way the import must not succeed.
            Assert.False(File.Exists(empty) && ImportShapeFileUtils.ImportMapFromShapeFile(new ShapeFile(empty), "Salmo trutta", Land, db, mp, KMLImportHelper.MergeMode.Overwrite, out err));
        }

        private static ProgressBar Bar(string name)
        {
            // The window's form is read from the private static field _WaitformDoubleBar, and its
            // controls are searched by name, nested ones included, so Single fails if the bar is
            // missing or named twice.
            Form f = (Form)typeof(WaitformDoubleBar).GetField("_WaitformDoubleBar", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return (ProgressBar)f.Controls.Find(name, true).Single();
        }

        [Fact]
        public void L77_TwoBarWaitWindowShowsBothBarsAndCloses()
        {
            using (Form caller = new Form())
            {
                caller.Show();
                Stopwatch sw = Stopwatch.StartNew();
                // The caller form is shown first and passed as the owner of the wait window.
                WaitformDoubleBar.ShowWaitForm("Exporting", "Please wait...", caller, true, false);
                WaitformDoubleBar.SetSecondPanelWorkingBar("sub-step");
                WaitformDoubleBar.SetMainProgressBar("Step 2 of 4", 4, 2);
                // The pause gives the window time to apply the updates before its bars are read.
                System.Threading.Thread.Sleep(300);

                Assert.True(WaitformDoubleBar.Showing);
                // The main bar got a value, so it is Continuous at 2 of 4, while the working-bar
                // call left the second bar as Marquee.
                Assert.Equal(ProgressBarStyle.Continuous, Bar("MainProgressBar").Style);
                Assert.Equal(2, Bar("MainProgressBar").Value);
                Assert.Equal(ProgressBarStyle.Marquee, Bar("SecondProgressBar").Style);
                // a value on the second bar makes it a plain bar again without touching the main one
                WaitformDoubleBar.SetMainPanelWorkingBar("working");
                WaitformDoubleBar.SetSecondProgressBar("file 3 of 5", 5, 3);
                System.Threading.Thread.Sleep(300);
                Assert.Equal(ProgressBarStyle.Marquee, Bar("MainProgressBar").Style);
                Assert.Equal(ProgressBarStyle.Continuous, Bar("SecondProgressBar").Style);
                Assert.Equal(3, Bar("SecondProgressBar").Value);

                WaitformDoubleBar.CloseWaitForm(caller);
                sw.Stop();
                Assert.False(WaitformDoubleBar.Showing);
                // The stopwatch started before ShowWaitForm, so the 2500 ms bound covers the whole
                // test, including its two 300 ms pauses.
                Assert.True(sw.ElapsedMilliseconds < 2500, "took " + sw.ElapsedMilliseconds + " ms");
            }
        }
    }
}
