/*
 * Exercises the map-processing tools, using a temporary folder that each test instance creates and
 * its Dispose removes. The tests cover sparse raster ranges and their packing, richness counting
 * over species rasters, the external processor launcher, the raster-variable dialog, child process
 * output and timeouts, saved preferences and the run log. Rasters are built in one-minute cell
 * coordinates through AddBlock, which offsets latitude by 90 degrees and longitude by 180 degrees
 * before converting to minutes. Richness maps go through Pack and ZipUtils.Compress, so the
 * analyzer unpacks them from compressed bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.DatabasesAndTools
{
    // T60, T63, T64, T65, T69, T72, T75
    public class MapProcessingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own uniquely
        /// named folder and tests never share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tools_maps_" + Guid.NewGuid().ToString("N"));

        public MapProcessingTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep database files in the folder open, which would
            // make the recursive delete fail. Clearing the pools first releases them. The delete
            // is best effort, and a failure is swallowed so cleanup never fails a test.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(folder, true); } catch { }
        }

        // whole degrees lon [lonStart, lonEnd) x lat [latStart, latEnd) of 1' cells
        private static void AddBlock(RasteredMapSparseMatrix map, int lonStart, int lonEnd, int latStart, int latEnd, PolygonType type)
        {
            // Row index m counts latitude minutes from latStart, and adding 90*60 keeps it
            // non-negative. Longitudes get 180*60, so lon 0 starts at column 10800. The end column
            // is inclusive, hence the -1: lon 0..2 gives columns 10800..10919, which is 120 cells.
            for (int m = latStart * 60; m < latEnd * 60; m++)
                map.AddOccupiedRangeL((short)(90 * 60 + m), (short)((180 + lonStart) * 60), (short)((180 + lonEnd) * 60 - 1), type);
        }

        // T60
        [Fact]
        public void SparseRasterJoinsRangesAndPacksToEqualBytes()
        {
            RasteredMapSparseMatrix map = new RasteredMapSparseMatrix();
            // Ranges are inclusive at both ends, so 100..109 covers 10 cells.
            map.AddOccupiedRangeL(5400, 100, 109, PolygonType.LandSelection);
            map.AddOccupiedRangeL(5400, 110, 119, PolygonType.LandSelection);   // contiguous: joins the first
            // The gap 120..199 keeps this range apart, so latitude 5400 ends with two land ranges.
            map.AddOccupiedRangeL(5400, 200, 204, PolygonType.LandSelection);
            map.AddOccupiedRangeL(5401, 0, 2, PolygonType.SeaSelection);

            Assert.Equal(2, map.GetOcuppiedRanges(PolygonType.LandSelection)[5400].Count);
            // The count is of cells, not ranges: the joined 100..119 gives 20, 200..204 gives 5,
            // and the sea row 0..2 gives 3.
            Assert.Equal(20 + 5 + 3, map.OccupiedCellsCount());
            Assert.True(map.PointIsOccupiedL(5400, 115, PolygonType.LandSelection));
            Assert.False(map.PointIsOccupiedL(5400, 150, PolygonType.LandSelection));

            // a latitude left with an empty list (the ranges are handed out) must not spoil the packed data
            map.GetOcuppiedRanges(PolygonType.LandSelection)[5399] = new List<ICoordsRange>();
            // Round trip: the packed bytes must rebuild a matrix equal to the original, and the
            // empty latitude list must add no cells.
            RasteredMapSparseMatrix back = RasteredMapSparseMatrix.UnPack(map.Pack());

            Assert.True(map.IsEqualTo(back));
            Assert.Equal(28, back.OccupiedCellsCount());
            Assert.True(back.PointIsOccupiedL(5401, 1, PolygonType.SeaSelection));
        }

        // T63: species A on lon 0..2 x lat 0..1, species B on lon 0..1 x lat 0..2, in 1-degree cells
        [Fact]
        public void RichnessCountsTheSpeciesOfEachCell()
        {
            // Cell size is in minutes, so 60 means 1-degree cells over a 2 x 2 degree rectangle,
            // giving the four cells checked below.
            RichnessMapAnalizer analizer = new RichnessMapAnalizer(60, new CoordsRectangle(0, 2, 2, 0));
            // Each array holds lonStart, lonEnd, latStart and latEnd for AddBlock.
            foreach (var block in new[] { new[] { 0, 2, 0, 1 }, new[] { 0, 1, 0, 2 } })
            {
                RasteredMapSparseMatrix raster = new RasteredMapSparseMatrix();
                AddBlock(raster, block[0], block[1], block[2], block[3], PolygonType.LandSelection);
                MapaEspecies mapa = new MapaEspecies();
                mapa.SetRawRasterData(ZipUtils.Compress(raster.Pack()));   // as read from the maps DB
                mapa.AreaOcupada = 0;   // no area known: rarity must stay finite
                Assert.True(analizer.AddMapToRichness(mapa));
            }

            int[,] richness = analizer.getRichnessMatrix();
            Assert.Equal(2, analizer.MaxRichnessValue);
            Assert.Equal(4, richness.Cast<int>().Sum());
            // A covers (lon0, lat0) and (lon1, lat0), and B covers (lon0, lat0) and (lon0, lat1).
            // Their shared cell scores 2, the two single cells score 1, and (lon1, lat1) scores 0.
            Assert.Equal(new[] { 0, 1, 1, 2 }, richness.Cast<int>().OrderBy(v => v).ToArray());
            Assert.All(analizer.getRarityMatrix().Cast<double>(), v => Assert.False(double.IsInfinity(v)));
            Assert.False(analizer.AddMapToRichness(new MapaEspecies()));   // a map without raster counts nothing

            // a 4-degree cell holds 57,600 minutes, more than a short counts
            RichnessMapAnalizer coarse = new RichnessMapAnalizer(240, new CoordsRectangle(0, 4, 4, 0));
            RasteredMapSparseMatrix whole = new RasteredMapSparseMatrix();
            AddBlock(whole, 0, 4, 0, 4, PolygonType.LandSelection);
            MapaEspecies wholeMap = new MapaEspecies();
            wholeMap.SetRawRasterData(ZipUtils.Compress(whole.Pack()));
            // The single coarse cell spans all 4 x 4 degrees, which is 240 x 240 = 57,600 occupied
            // minutes. Under the at-least-1x1-cells rule with threshold 1 and land selections
            // only, the cell must still count exactly one species.
            Assert.True(coarse.AddMapToRichness(wholeMap, new HashSet<PolygonType> { PolygonType.LandSelection }, CountRichness.IfSpeciesOcuppiesAtLeast1x1Cells, 1));
            Assert.Equal(1, coarse.getRichnessMatrix()[0, 0]);
        }

        // T64: the processor is a sibling program that is not in the repo; the launcher reports it cannot start it
        [Fact]
        public void ExternalProcessingFailsToStartWithoutTheProcessor()
        {
            MapProcessingArgs args = new MapProcessingArgs { MapsDatabase = Path.Combine(folder, "maps.db"), mapProperties = new MapProperties(), SpeciesID = 1 };
            // ThrowsAny also accepts subclasses of Win32Exception, which is the error raised when
            // the process cannot be launched.
            Assert.ThrowsAny<Win32Exception>(() => new RunProcessing().StartExternProcessing(args, true));
        }

        // T65
        [Fact]
        public void RasterVarsDialogGivesTheCheckedVariableAndOptions()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;
            ModestREnvDataDB db = new ModestREnvDataDB(mp);
            string type = "Clima";
            // The type name is passed by ref; its id is then read back by name for the variables
            // below.
            db.InsertType(ref type, -1, false, true);
            int id = db.GetTypeData("Clima").TypeID;
            foreach (string name in new[] { "tmax", "tmin" })
                db.InsertNewEnvVar(new EnvVarDataDBRecordData { Name = name, TypeID = id, MinLong = 0, MaxLong = 2, MinLat = 0, MaxLat = 1, CellsizeMinutes = 60, Rows = 1, Columns = 2 },
                    new double[,] { { 1, 2 } }, true, false);

            using (SelectRasterVarsForm form = new SelectRasterVarsForm(mp, false, true))
            {
                form.SetSelectedVar("tmin");
                form.TransparencyPercent = 30;

                Assert.Equal(new[] { "tmin" }, form.GetSelectedVars().Select(v => v.Name).ToArray());
                // Alpha is the opaque share scaled to 0..255. At 30 % transparency 70 % remains,
                // and integer math gives 70*255/100 = 178.
                Assert.Equal(70 * 255 / 100, form.TransparencyAlpha);
                // The point lon 1.5, lat 0.5 falls in the second column, whose value is 2.
                Assert.Equal(2, form.GetSelectedVars()[0].getValueAtCoords(1.5, 0.5));
                // The setter rejects percentages above 100.
                Assert.Throws<ArgumentOutOfRangeException>(() => form.TransparencyPercent = 101);
            }
        }

        // T69
        [Fact]
        public void ChildProcessOutputExitCodeAndTimeout()
        {
            string o, e;
            int code;
            // The shell writes one line to each stream and exits with 3, so stdout, stderr and the
            // exit code must each come back separately.
            var p = SystemUtils.RunAsyncDOSProcess("/bin/sh", "-c \"echo hola; echo mal >&2; exit 3\"");
            Assert.True(SystemUtils.WaitForDOSProcess(p, 10000, false, out o, out e, out code));
            Assert.Equal("hola", o.Trim());
            Assert.Equal("mal", e.Trim());
            Assert.Equal(3, code);
            // more output than a pipe holds (64 KB)
            p = SystemUtils.RunAsyncDOSProcess("/bin/sh", "-c \"yes a | head -c 100000\"");
            // If output were read only after exit, the child would block on a full pipe and this
            // 10-second wait would fail.
            Assert.True(SystemUtils.WaitForDOSProcess(p, 10000, false, out o, out e, out code));
            Assert.Equal(100000, o.Length);
            Assert.True(SystemUtils.PhysicalMbRAMFree() > 0);

            var slow = SystemUtils.RunAsyncDOSProcess("/bin/sleep", "20");
            // A 100 ms wait on a 20-second sleep returns false. The true flag must end the child,
            // which the next line checks by requiring it to exit within 5 s.
            Assert.False(SystemUtils.WaitForDOSProcess(slow, 100, true, out o, out e, out code));
            Assert.True(slow.WaitForExit(5000));
        }

        // T72
        [Fact]
        public void DataManagerPreferenceIsSavedAndLoadedAgain()
        {
            // The saved preference persists beyond this test, so the finally block writes the
            // original value back even when the assertion fails.
            DataManagerDefaultOpts opts = DataManagerDefaultOpts.LoadDefaults();
            bool before = opts.ShowOnlyBranchWithMap;
            try
            {
                opts.ShowOnlyBranchWithMap = !before;
                opts.SaveDefaults();
                Assert.Equal(!before, DataManagerDefaultOpts.LoadDefaults().ShowOnlyBranchWithMap);
            }
            finally
            {
                opts.ShowOnlyBranchWithMap = before;
                opts.SaveDefaults();
            }
        }

        // T75: a program start is written to the run log of the version-check folder
        [Fact]
        public void RunIsLoggedInTheVersionCheckFolder()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;
            // The log path is read after DataFolder is set, so it points into this test's folder.
            string log = Path.Combine(mp.DataFolderVersionCheck, "RunLog.txt");

            VersionCheck.LogRun(mp, "DataManager");

            // The log may be written in the background. The loop polls up to 100 x 50 ms (5 s) for
            // the file, then pauses briefly so the line is complete before it is read.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(50);
            Thread.Sleep(100);
            // A fresh folder must hold exactly one line, with the time and the program name
            // separated by a tab.
            string line = File.ReadAllLines(log).Single();
            Assert.Equal("DataManager", line.Split('\t')[1]);
            Assert.True(DateTime.Now - DateTime.Parse(line.Split('\t')[0]) < TimeSpan.FromMinutes(1));
        }
    }
}
