/*
 * Exercises raster jobs on small grids of one-degree cells. They cover importing netCDF into 2D
 * and 3D rasters, choosing samples and layers for 3D contribution parameters, and setting cells of
 * a modifiable raster. They also clip 2D and 3D variables to an area or a map, build a presence
 * raster, and rescale variables and report their statistics. Correlation, cover and
 * variance-inflation checks close the set. MakeRaster puts row 0 at the bottom, so a lookup at
 * (col + 0.5, row + 0.5) reads cell (row, col), and NonNullCells and the expected values rely on
 * that. Clipping tests build the shared land world in the per-instance folder, which Dispose hands
 * to DeleteAllButHabitatAreas rather than deleting outright.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using MathUtils;
using ModestRLib;
using ModestRLib.Geometry;
using ModestRLib.netCDF;
using ModestRLib.Rasters;
using ModestRLib.VIF;
using TorleNo;
using Xunit;

namespace Tests.Jobs.EnvVariablesAndShapes
{
    /// <summary>Jobs L50 (netCDF import options), L52-L54, L56-L61, L65, L74-L75: rasters of 1-degree cells over the land world
    /// lon 0..4, lat 0..4 that the other areas' tests use too (the habitat-areas cache is process-wide).</summary>
    // the wait windows are process-wide: the tests that open them run one at a time
    [Collection("EnvVariables wait windows")]
    public class EnvRastersTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives every instance its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "envvars_rasters_" + Guid.NewGuid().ToString("N"));

        public EnvRastersTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            Tests.LandWorld.DeleteAllButHabitatAreas(dir);
        }

        private MapProperties LandWorld()
        {
            return Tests.LandWorld.Create(dir);
        }

        // rows x cols one-degree cells from (left, bottom); f(row, col)
        private static InMemoryRaster MakeRaster(string name, int rows, int cols, double left, double bottom, Func<int, int, double> f, double z = 0)
        {
            double[,] data = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    data[r, c] = f(r, c);
            // The bounds run from left to left + cols and from bottom to bottom + rows, so each
            // cell is one degree, matching the 60-minute cell size.
            return new InMemoryRaster(name, "test", data, new CoordsRectangle(left, left + cols, bottom + rows, bottom), 60, -9999, true, RasterZValueMeaning.Other, z);
        }

        // L-shaped area inside the cells (row, col) = (1,1), (1,2), (2,1): [1.2,2.8]x[1.2,1.8] plus [1.2,1.8]x[1.8,2.8]
        private static ExPolygonF LArea()
        {
            // The bar along y 1.2-1.8 crosses cells (1,1) and (1,2), and the upright along x
            // 1.2-1.8 reaches into (2,1), never touching (2,2).
            return new ExPolygonF(new List<PointF> { new PointF(1.2f, 1.2f), new PointF(2.8f, 1.2f), new PointF(2.8f, 1.8f), new PointF(1.8f, 1.8f),
                new PointF(1.8f, 2.8f), new PointF(1.2f, 2.8f) });
        }

        private static ExPolygonF Square(float x0, float y0, float x1, float y1)
        {
            // An axis-aligned rectangle given corner by corner.
            return new ExPolygonF(new List<PointF> { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) });
        }

        private static MapMacroOperationList LMap()
        {
            MapMacroOperationList map = new MapMacroOperationList();
            List<PointF> pts = LArea().outer;
            // The map holds a single fill-land operation over the L area.
            map.AddOp(new MapOperationReg(pts, OperationType.FillLand, new long[0], new List<ExPolygonF> { LArea() }));
            return map;
        }

        private static List<Tuple<int, int>> NonNullCells(IRaster2D r)
        {
            var cells = new List<Tuple<int, int>>();
            // Only the 4 x 4 land world is scanned, so cells outside it are never counted.
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    if (!double.IsNaN(r.getValueAtCoords(col + 0.5, row + 0.5))) cells.Add(Tuple.Create(row, col));
            return cells;
        }

        /// <summary>
        /// The three cells LArea touches, in the row-then-column order NonNullCells produces.
        /// </summary>
        private static readonly Tuple<int, int>[] LCells = { Tuple.Create(1, 1), Tuple.Create(1, 2), Tuple.Create(2, 1) };

        [Fact]
        public void L50_NetCdfImportOptionsGroupByTimeAndStackDepthAsZ()
        {
            string cdl = Path.Combine(dir, "t.cdl"), nc = Path.Combine(dir, "t.nc");
            // value = 1000·time index + 100·depth index + 10·lat index + lon index
            File.WriteAllText(cdl, @"netcdf t {
dimensions:
  time = 2 ; depth = 2 ; lat = 2 ; lon = 2 ;
variables:
  double time(time) ; time:units = ""days since 2000-01-01"" ;
  double depth(depth) ;
  double lat(lat) ;
  double lon(lon) ;
  double temp(time, depth, lat, lon) ;
data:
  time = 0, 10 ; depth = 5, 50 ; lat = 0.5, 1.5 ; lon = 0.5, 1.5 ;
  temp = 0, 1, 10, 11, 100, 101, 110, 111, 1000, 1001, 1010, 1011, 1100, 1101, 1110, 1111 ;
}
");
            // ncgen compiles the CDL text into a binary netCDF file and must be on the path;
            // waiting for it to exit ensures the file exists before it is opened.
            Process p = Process.Start(new ProcessStartInfo("ncgen", "-o \"" + nc + "\" \"" + cdl + "\"") { UseShellExecute = false });
            p.WaitForExit();
            netCDFFile file = new netCDFFile(nc);
            netCDFImportOptions options = new netCDFImportOptions
            {
                SelectedVars = new List<string> { "temp" },
                GroupBy = new List<netCDFDimId> { new netCDFDimId("time") },
                ZDimension = new netCDFDimId("depth"),
                CreateTypeByVar = true
            };
            Assert.True(file.ImportOptionsAppliable(options));

            // Grouping by time with depth as Z gives 2 times x 2 depths = 4 2D rasters, typed by
            // time value, plus one 3D raster per time with one layer per depth.
            List<netCDFRaster> rasters = file.NetCDFToESRIASCSet(options, out Raster3DDataset set3D);

            Assert.Equal(4, rasters.Count);
            Assert.Equal(new[] { "temp/time=2000-01-01 00:00", "temp/time=2000-01-11 00:00" }, rasters.Select(r => r.RasterData.Type).Distinct().OrderBy(t => t));
            Assert.Equal(2, set3D.Count);
            Raster3D second = set3D.Single(r => r.Name == "temp(time=10)");
            Assert.Equal(new List<double> { 5, 50 }, second.ZValueList);
            Assert.Equal(RasterZValueMeaning.Depth, second.ZValueType);
            // At lon 0.5, lat 1.5, time index 1 and depth index 1: 1000 + 100 + 10 + 0 = 1110; the
            // next check reads lon index 1 at time 0, depth 50: 100 + 1 = 101.
            Assert.Equal(1110, second[50].getValueAtCoords(0.5, 1.5));
            Assert.Equal(101, set3D.Single(r => r.Name == "temp(time=0)")[50].getValueAtCoords(1.5, 0.5));

            // year only: both dates fall in one group
            options.GroupBy = new List<netCDFDimId> { new netCDFDimId("time", true) };
            Assert.Equal(new[] { "temp/time=2000" }, file.NetCDFToESRIASCSet(options, out set3D).Select(r => r.RasterData.Type).Distinct());

            // a group-by dimension the file does not have: the options do not apply
            options.GroupBy = new List<netCDFDimId> { new netCDFDimId("level") };
            Assert.False(file.ImportOptionsAppliable(options));
            Assert.ThrowsAny<Exception>(() => file.NetCDFToESRIASCSet(options, out set3D));
        }

        [Fact]
        public void L52_ContributionParamsGiveMissingZTheMeanAndSelectTheNearestLayers()
        {
            MapMacroOperationList ops = new MapMacroOperationList();
            ops.AddOp(new MapFillSampleOperation(new PointF(0.5f, 0.5f), new List<PolygonType>(), false, 1, true, 1));
            ops.AddOp(new MapFillSampleOperation(new PointF(0.5f, 0.5f), new List<PolygonType>(), false, 1, true, 1));   // repeat
            ops.AddOp(new MapFillSampleOperation(new PointF(1.5f, 0.5f), new List<PolygonType>(), false, 1, true, 3));
            ops.AddOp(new MapFillSampleOperation(new PointF(1.5f, 1.5f), new List<PolygonType>(), false, 1, true));      // no depth
            ops.AddOp(new MapFillSampleOperation(new PointF(0.5f, 1.5f), new List<PolygonType>(), false, 1, true, 50));  // out of range
            Raster3D t = new Raster3D("T");
            t.Add(0, MakeRaster("T0", 2, 2, 0, 0, (r, c) => c, 0));
            t.Add(10, MakeRaster("T10", 2, 2, 0, 0, (r, c) => c + 10, 10));

            // The Z range 0..10 drops the depth-50 sample, and a missing Z takes the mean of the
            // kept depths, (1 + 3) / 2 = 2.
            NOOContrib3DCalcParams prm = NOOContrib3DCalcParams.GetContrib3DCalcParams(ops, NOOContrib3DCalcParams.ZMeaning.Depth,
                NOOContrib3DCalcParams.SamplesZValueModes.UseMeanZForOccurrencesWithMissingZ, new NumericRangeD(0, 10), 0,
                NOOContrib3DCalcParams.ContribLayerSelection.UseOnlyWithOccurrences, new Raster3DDataset { t }, false);

            // depths 1 and 3 kept, the one without depth gets their mean 2; all nearest to the layer Z = 0
            Assert.Equal(new[] { "0.5,0.5,1", "1.5,0.5,3", "1.5,1.5,2" },
                prm.SamplesWithZValue.Select(s => s.X + "," + s.Y + "," + s.Z).OrderBy(s => s));
            Assert.False(prm.RequiresMeanEnvLayer);
            // Every Z (1, 3, 2) is nearer layer 0 than layer 10, so only layer 0 is selected. The
            // kernel call below keeps just the depth-1 and depth-3 samples and leaves out the one
            // without depth.
            Assert.Equal(new List<double> { 0 }, prm.ContributionSelected3DVars.Single().ZValueList);

            // with occurrences that have Z only, the one without depth is left out
            Assert.Equal(2, NOOContrib3DCalcParams.GetKernel3DCalcParams(ops, NOOContrib3DCalcParams.ZMeaning.Depth,
                NOOContrib3DCalcParams.SamplesZValueModes.UseOccurrencesWithZOnly, new NumericRangeD(0, 10), 0).SamplesWithZValue.Distinct().Count());
        }

        [Fact]
        public void L53_ModifiableRasterSetsCellsByCoordinatesAndMatrixPosition()
        {
            // Three columns from lon 10 to 13 and two rows from lat 20 to 22, all set to 1.
            ModifiableRaster m = new ModifiableRaster(MakeRaster("m", 2, 3, 10, 20, (r, c) => 1));

            m.SetValueAtCoords(11.5, 21.5, 7);      // row 1, col 1
            m.SetValueAtCoords(13, 22, 8);          // the top-right corner belongs to the last cell
            m.SetValueAtCoords(9.5, 20.5, 9);       // outside: ignored
            m.SetValueAtMatrixPos(0, 2, 5);

            double[,] d = m.GetDataMatrix();
            // Matrix row 0 is the bottom row: (11.5, 21.5) lands in row 1, col 1, the corner (13,
            // 22) in row 1, col 2, and position (0, 2) in the bottom right.
            Assert.Equal(new double[,] { { 1, 1, 5 }, { 1, 7, 8 } }, d);
            Assert.Equal(7, m.getValueAtCoords(11.5, 21.5));
        }

        [Fact]
        public void L54_3DVariablesClippedToAnAreaAreExportedLayerByLayer()
        {
            MapProperties mp = LandWorld();
            Raster3D t = new Raster3D("T");
            t.Add(0, MakeRaster("T_0", 4, 4, 0, 0, (r, c) => 10 * r + c, 0));
            t.Add(10, MakeRaster("T_10", 4, 4, 0, 0, (r, c) => 100 + 10 * r + c, 10));
            RasterClipExportingStatus status = new RasterClipExportingStatus();

            // Besides returning the clipped 3D variable, the export writes each layer into dir as
            // an ESRI ASCII file named with the prefix.
            Env3DVarClipResult res = Raster3DClipping.Export3DEnvironmentalVarsForArea(new Raster3DDataset { t }, new List<ExPolygonF> { LArea() }, mp, dir, "pre", ref status);

            Assert.Empty(res.errorList);
            Assert.Equal(1, res.correctlyClippedVars);
            Raster3D clipped = res.clippedVarsList.Single();
            Assert.Equal(LCells, NonNullCells(clipped[10]));
            // Layer 10 at (1.5, 2.5) is row 2, col 1: 100 + 20 + 1 = 121.
            Assert.Equal(121, clipped[10].getValueAtCoords(1.5, 2.5));
            string[] files = Directory.GetFiles(dir, "pre_*.asc").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            IRaster2D back = Raster.LoadFromESRIASC(Path.Combine(dir, files[1]));
            // The second file in name order holds layer 10: at (2.5, 1.5), row 1, col 2, it reads
            // 100 + 10 + 2 = 112.
            Assert.Equal(112, back.getValueAtCoords(2.5, 1.5));

            // an area with no habitat cell: nothing to clip
            Assert.ThrowsAny<Exception>(() => Raster3DClipping.Get3DEnvironmentalVarsForArea(new Raster3DDataset { t },
                new List<ExPolygonF> { LArea(), Square(100, 10, 102.5f, 12.5f) }.Skip(1).ToList(), mp, false, ref status));
        }

        [Fact]
        public void L56_L57_L59_VariablesClippedToAMapAndToItsRasteredCells()
        {
            MapProperties mp = LandWorld();
            InMemoryRaster v = MakeRaster("V", 4, 4, 0, 0, (r, c) => 10 * r + c);
            RasterClipExportingStatus status = new RasterClipExportingStatus();

            // Clipping to the map also yields res.rasteredMap, which is reused below without
            // clipping again.
            EnvVarClipResult res = RasterClipping.GetEnvironmentalVarsForMap(new List<IRaster2D> { v }, LMap(), mp, ref status);

            Assert.Empty(res.errorList);
            IRaster2D clipped = res.ClippedVarsDict[v];
            Assert.Equal(LCells, NonNullCells(clipped));
            // (1.5, 2.5) is row 2, col 1 of V: 10 * 2 + 1 = 21.
            Assert.Equal(21, clipped.getValueAtCoords(1.5, 2.5));

            // the same rastered map again (L57), and its inverse mask (L59)
            Assert.Equal(1, RasterClipping.GetEnvironmentalVarsForRasteredMap(new List<IRaster2D> { v }, res.rasteredMap, out List<IRaster2D> again, out List<string> errors, ref status));
            Assert.Equal(LCells, NonNullCells(again.Single()));
            // The masked copy keeps the cells outside the map instead: 16 - 3 = 13 of them, with
            // (3.5, 3.5) reading 10 * 3 + 3 = 33.
            ModifiableRaster outside = RasterClipping.GetNMaskedVariable(v, res.rasteredMap, ref status);
            Assert.Equal(16 - 3, NonNullCells(outside).Count);
            Assert.Empty(NonNullCells(outside).Intersect(LCells));
            Assert.Equal(33, outside.getValueAtCoords(3.5, 3.5));

            // a variable outside the map: reported, not clipped
            InMemoryRaster far = MakeRaster("Far", 2, 2, 50, 50, (r, c) => 1);
            // The far raster spans lon 50-52 and lat 50-52 and shares no cell with the map, so
            // nothing is clipped and one error is listed.
            Assert.Equal(0, RasterClipping.GetEnvironmentalVarsForRasteredMap(new List<IRaster2D> { far }, res.rasteredMap, out again, out errors, ref status));
            Assert.Single(errors);
        }

        [Fact]
        public void L60_PresenceRasterFromPolygons()
        {
            MapProperties mp = LandWorld();
            RasterClipExportingStatus status = new RasterClipExportingStatus();

            // 5 is the value written into each present cell, as the checks below show.
            Assert.True(RasterClipping.GetRasterFromArea(new List<ExPolygonF> { LArea() }, mp, out IRaster2D presence, out RasteredMapSparseMatrix rastered,
                out Dictionary<PolygonType, double> areas, 60, 5, false, ref status));

            // The raster covers only the cells the L touches, cols 1-2 and rows 1-2, so its left
            // edge is lon 1 and its top lat 3; cell (2,2) inside that box stays NaN.
            Assert.Equal(1, presence.LeftCornerLong, 6);
            Assert.Equal(3, presence.TopCornerLat, 6);
            Assert.Equal(5, presence.getValueAtCoords(1.5, 1.5));
            Assert.Equal(5, presence.getValueAtCoords(2.5, 1.5));
            Assert.Equal(5, presence.getValueAtCoords(1.5, 2.5));
            Assert.True(double.IsNaN(presence.getValueAtCoords(2.5, 2.5)));

            // a 0.2 x 0.2 area away from its cell's centre: the cell is present
            Assert.True(RasterClipping.GetRasterFromArea(new List<ExPolygonF> { Square(3.1f, 3.1f, 3.3f, 3.3f) }, mp, out presence, out rastered,
                out areas, 60, 5, false, ref status));
            // The square covers 4 % of cell (3,3) and misses its centre, yet the cell still gets
            // 5.
            Assert.Equal(5, presence.getValueAtCoords(3.5, 3.5));
        }

        [Fact]
        public void L61_L65_RescaledCopiesAndStatisticsReport()
        {
            InMemoryRaster v = MakeRaster("V", 2, 2, 0, 0, (r, c) => 1 + 2 * r + c);   // 1, 2, 3, 4

            // Going from 60 to 120 minutes merges the 2 x 2 block into one cell, and Mean mode
            // gives (1 + 2 + 3 + 4) / 4 = 2.5, read at its centre (1, 1).
            Dictionary<IRaster2D, IRaster2D> rescaled = RasterUtils.LoadAndReScaleVars(new List<IRaster2D> { v }, 120,
                MatrixUtils.MatrixRescale.MatrixRescaleMode.Mean, false, false, false, out bool canceled);
            Assert.Equal(120, rescaled[v].CellSizeMinutes, 6);
            Assert.Equal(2.5, rescaled[v].getValueAtCoords(1, 1), 9);

            // 1..4: mean 2.5, sd sqrt(5/3), sum 10
            List<string> csv = RasterUtils.getVarListStatsCSVReport(new List<IRaster2D> { v }, ";", ".");
            // A header line plus one line for V.
            Assert.Equal(2, csv.Count);
            string[] f = csv[1].Split(';');
            Assert.Equal("V", f[0].Trim('"'));
            // The six fields after the quoted name are expected as 4, 1, 4, 2.5, sqrt(5/3) and 10.
            // The squared deviations 2.25 + 0.25 + 0.25 + 2.25 = 5 over n - 1 = 3 give the
            // deviation. The report was asked for ';' and '.', so invariant parsing fits.
            Assert.Equal(new[] { 4, 1, 4, 2.5, Math.Sqrt(5.0 / 3), 10 }, f.Skip(1).Take(6).Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
                new DoubleTolerance(1e-4));

            // Settings that differ in 60 against 30 are expected to be refused with a non-empty
            // message.
            Assert.False(RasterUtils.CheckCanBeMerged(60, 0, 2, 30, 0, 2, out string err));
            Assert.NotEqual("", err);
        }

        /// <summary>
        /// Lets the array assertion compare doubles within a tolerance. GetHashCode returns a
        /// constant because values counted as equal can have any bits, so hashing must not separate
        /// them before Equals is consulted.
        /// </summary>
        private class DoubleTolerance : IEqualityComparer<double>
        {
            private readonly double tol;
            public DoubleTolerance(double tol) { this.tol = tol; }
            public bool Equals(double a, double b) { return Math.Abs(a - b) <= tol; }
            public int GetHashCode(double d) { return 0; }
        }

        [Fact]
        public void L74_CorrelationsAndCommonCoverOfSampledVariables()
        {
            IRaster2D x = MakeRaster("x", 10, 10, 0, 0, (r, c) => c);
            IRaster2D minusX = MakeRaster("minusX", 10, 10, 0, 0, (r, c) => -3 * c);
            IRaster2D y = MakeRaster("y", 10, 10, 0, 0, (r, c) => r);
            // half of its cells are null
            IRaster2D half = MakeRaster("half", 10, 10, 0, 0, (r, c) => c < 5 ? double.NaN : r + c);

            // Four variables give 4 * 3 / 2 = 6 correlation pairs.
            VarianceInflationFactor2D.GetCommonCoverPercentsAndCorrelMatrix(new List<IRaster2D> { x, minusX, y, half }, null, false, false, out bool canceled,
                out Dictionary<IRaster2D, double> cover, out List<EnvVarCorrelationData> correl);

            Assert.False(canceled);
            // minusX is -3 times x in every cell, so r = -1; x varies only by column and y only by
            // row, so over the full grid they are uncorrelated.
            Assert.Equal(-1, correl.Single(c => c.IsFor(x, minusX)).R, 6);
            Assert.Equal(0, correl.Single(c => c.IsFor(x, y)).R, 6);
            Assert.Equal(6, correl.Count);
            // share of a variable's sampled cells that the least-overlapping other variable also has
            Assert.Equal(0.5, cover[x], 9);
            // half has 50 of 100 cells, so x shares only half of its own cells with it; every cell
            // of half is sampled in the others, giving 1.
            Assert.Equal(1, cover[half], 9);
        }

        [Fact]
        public void L75_VifInsideAnAreaUsesOnlyItsCells()
        {
            MapProperties mp = LandWorld();
            // inside [0,2]x[0,4] z = x + y exactly; outside, z is unrelated
            IRaster2D x = MakeRaster("x", 4, 4, 0, 0, (r, c) => c);
            IRaster2D y = MakeRaster("y", 4, 4, 0, 0, (r, c) => r);
            IRaster2D z = MakeRaster("z", 4, 4, 0, 0, (r, c) => c < 2 ? c + r : 7 * ((r * 3 + c) % 4));
            VIFCalculationStatus status = new VIFCalculationStatus();

            // The square covers cols 0-1 and rows 0-3, eight cells. Within them z is an exact
            // linear combination of x and y, so R² = 1 and no finite VIF exists, which the report
            // gives as invalid with correlation detected.
            VarianceInflationFactor2DReport area = VarianceInflationFactor2D.GetAreaVarianceInflationFactor(new List<IRaster2D> { x, y, z },
                new List<ExPolygonF> { Square(0.2f, 0.2f, 1.8f, 3.8f) }, mp, null, false, ref status);

            Assert.False(area.ValidVIF);
            Assert.True(area.CorrelationDetected);
        }
    }
}
