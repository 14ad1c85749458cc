/*
 * Tests raster input and output, clipping, variance inflation, summary statistics, netCDF import
 * and merging on small rasters built by MakeRaster, with 1-degree cells. xUnit makes a new
 * instance for each test, so each test writes into its own temp folder, which Dispose empties
 * except for the habitat-areas database. Clipping needs a land-only habitat database from
 * LandWorld.Create, and the netCDF tests build their input with the external ncgen tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MathUtils;
using ModestRLib.Geometry;
using ModestRLib.netCDF;
using ModestRLib.Rasters;
using ModestRLib.VIF;
using TorleNo;
using Xunit;

namespace Tests.Rasters
{
    public class RasterTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives every test instance its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "rasters_tests_" + Guid.NewGuid().ToString("N"));

        public RasterTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // the habitat-areas database stays: AreasDBCache keeps the first one it opens for the whole test run
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                if (Path.GetFileName(file) != Path.GetFileName(new MapProperties { DataFolder = folder }.HabitatAreasDB)) try { File.Delete(file); } catch { }
        }

        // raster rows x cols of 1-degree cells with its bottom-left corner at (left, bottom); f(row, col) gives each value
        private static InMemoryRaster MakeRaster(string name, int rows, int cols, double left, double bottom, Func<int, int, double> f)
        {
            // data[r, c] = f(r, c), and the corners passed are left, left + cols, bottom + rows,
            // bottom; the 60 matches a 1-degree cell, as CellSizeMinutes reads back 60.
            double[,] data = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    data[r, c] = f(r, c);
            return new InMemoryRaster(name, "test", data, new CoordsRectangle(left, left + cols, bottom + rows, bottom), 60, -9999, true, RasterZValueMeaning.Other);
        }

        [Fact]
        public void EsriAsciiSavedAndReadBackKeepsTheValues()
        {
            // A negative value, a zero, a small fraction and a NaN; the raster lies at left -10,
            // bottom 40, so it spans -10..-7 and 40..42.
            double[,] values = { { 1.5, -2.25, 3 }, { double.NaN, 0, 1e-3 } };
            InMemoryRaster raster = MakeRaster("r", 2, 3, -10, 40, (r, c) => values[r, c]);
            string file = Path.Combine(folder, "r.asc");

            raster.SaveTo(file);

            ESRIASCMatrix read = ESRIASCMatrix.ReadFromFile(file, false, false);
            IRaster2D loaded = Raster.LoadFromESRIASC(file);
            Assert.Equal(2, read.RowCount);
            Assert.Equal(3, read.ColCount);
            Assert.Equal(60, loaded.CellSizeMinutes, 6);
            Assert.Equal(-10, loaded.LeftCornerLong, 6);
            // Top = bottom 40 + 2 rows.
            Assert.Equal(42, loaded.TopCornerLat, 6);
            double[,] m = read.getMatrix(true);
            double[,] l = loaded.GetDataMatrixCopy();
            for (int r = 0; r < 2; r++)
                for (int c = 0; c < 3; c++)
                {
                    // Assert.Equal on doubles counts NaN equal to NaN, so the null cell is checked
                    // here too.
                    Assert.Equal(values[r, c], m[r, c]);
                    Assert.Equal(values[r, c], l[r, c]);
                }
            // row 0 is the southern edge: (−9.5, 40.5) is the first value, (−9.5, 41.5) the null one
            Assert.Equal(1.5, loaded.getValueAtCoords(-9.5, 40.5));
            Assert.True(double.IsNaN(loaded.getValueAtCoords(-9.5, 41.5)));
        }

        [Fact]
        public void RasterClippedToPolygonKeepsOnlyTheCellsInside()
        {
            // 4x4 one-degree cells over (0..4, 0..4), value = 10*row + col
            InMemoryRaster raster = MakeRaster("v", 4, 4, 0, 0, (r, c) => 10 * r + c);
            // L-shaped area: [0.5,2.5]x[0.5,1.5] plus [0.5,1.5]x[1.5,2.5]
            ExPolygonF area = new ExPolygonF(new List<System.Drawing.PointF> {
                new System.Drawing.PointF(0.5f, 0.5f), new System.Drawing.PointF(2.5f, 0.5f), new System.Drawing.PointF(2.5f, 1.5f),
                new System.Drawing.PointF(1.5f, 1.5f), new System.Drawing.PointF(1.5f, 2.5f), new System.Drawing.PointF(0.5f, 2.5f) });
            // the rasterizer keeps only minutes with a habitat: a habitat-areas database whose 1-degree cells are all land
            MapProperties mapProperties = LandWorld.Create(folder);
            // Passed by ref and reused by all three clipping calls below.
            RasterClipExportingStatus status = new RasterClipExportingStatus();

            EnvVarClipResult result = RasterClipping.GetEnvironmentalVarsForArea(new List<IRaster2D> { raster }, new List<ExPolygonF> { area },
                mapProperties, false, ref status);

            Assert.Empty(result.errorList);
            // Results are keyed by the input raster object itself.
            IRaster2D clipped = result.ClippedVarsDict[raster];
            // the same variable twice, over a rectangle that holds it, is clipped once
            InMemoryRaster small = MakeRaster("w", 2, 2, 1, 1, (r, c) => r + c);
            ExPolygonF square = new ExPolygonF(new List<System.Drawing.PointF> {
                new System.Drawing.PointF(0.5f, 0.5f), new System.Drawing.PointF(3.5f, 0.5f), new System.Drawing.PointF(3.5f, 3.5f), new System.Drawing.PointF(0.5f, 3.5f) });
            // The same instance listed twice gives one dictionary entry.
            Assert.Single(RasterClipping.GetEnvironmentalVarsForArea(new List<IRaster2D> { small, small }, new List<ExPolygonF> { square },
                mapProperties, false, ref status).ClippedVarsDict);
            // a triangle on three corners of its box is clipped, not taken as the rectangle
            ExPolygonF triangle = new ExPolygonF(new List<System.Drawing.PointF> {
                new System.Drawing.PointF(0.5f, 0.5f), new System.Drawing.PointF(3.5f, 0.5f), new System.Drawing.PointF(3.5f, 3.5f) });
            // The result for the triangle must be a new raster, not the input object.
            Assert.NotSame(small, RasterClipping.GetEnvironmentalVarsForArea(new List<IRaster2D> { small }, new List<ExPolygonF> { triangle },
                mapProperties, false, ref status).ClippedVarsDict[small]);
            // cells touched by the L: (row,col) = (0,0..2), (1,0..2), (2,0..1)
            var inside = new List<Tuple<int, int>>();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    // Each cell is sampled at its centre; with bottom at 0, row r spans latitude
                    // r..r+1, so row 0 is the southern row.
                    double v = clipped.getValueAtCoords(c + 0.5, r + 0.5);
                    if (!double.IsNaN(v))
                    {
                        Assert.Equal(10 * r + c, v);
                        inside.Add(Tuple.Create(r, c));
                    }
                }
            // Listed in the loop's row-by-row order, which is the order inside is filled in.
            var expected = new[] { Tuple.Create(0, 0), Tuple.Create(0, 1), Tuple.Create(0, 2), Tuple.Create(1, 0), Tuple.Create(1, 1),
                Tuple.Create(1, 2), Tuple.Create(2, 0), Tuple.Create(2, 1) };
            Assert.Equal(expected, inside);
            // Eight non-null cells, exactly the ones listed.
            Assert.Equal(8, clipped.CountNonNullValues());
        }

        [Fact]
        public void VifIsHugeForALinearMixAndNearOneForIndependentVariables()
        {
            // x follows the column and y the row; over a full 10x10 grid every x value meets every
            // y value once, so the two are uncorrelated.
            IRaster2D x = MakeRaster("x", 10, 10, 0, 0, (r, c) => c);
            IRaster2D y = MakeRaster("y", 10, 10, 0, 0, (r, c) => r);
            // The extra term is 0.01 times a value from -2 to 2, e.g. c=0, r=1 gives (3 % 5) - 2 =
            // 1 and z = 1.01, so z is almost but not exactly x + y.
            IRaster2D z = MakeRaster("z", 10, 10, 0, 0, (r, c) => c + r + 0.01 * ((7 * c + 3 * r) % 5 - 2));
            bool canceled;

            VarianceInflationFactor2DReport mixed = VarianceInflationFactor2D.GetGlobalVarianceInflationFactor(new List<IRaster2D> { x, y, z }, null, false, false, false, out canceled);
            VarianceInflationFactor2DReport independent = VarianceInflationFactor2D.GetGlobalVarianceInflationFactor(new List<IRaster2D> { x, y }, null, false, false, false, out canceled);

            Assert.True(mixed.ValidVIF);
            Assert.True(mixed.VIFIndex[z] > 1000);
            Assert.True(independent.ValidVIF);
            // Uncorrelated variables give a VIF of 1, checked to 6 decimals.
            Assert.Equal(1.0, independent.VIFIndex[x], 6);
            Assert.Equal(1.0, independent.VIFIndex[y], 6);
        }

        [Fact]
        public void VifOfAnExactLinearMixReportsTheCorrelatedPair()
        {
            IRaster2D x = MakeRaster("x", 10, 10, 0, 0, (r, c) => c);
            IRaster2D y = MakeRaster("y", 10, 10, 0, 0, (r, c) => r);
            // z = 2x + 0.1y is an exact linear mix, so no valid VIF is expected and the report
            // names x and z as the correlated pair.
            IRaster2D z = MakeRaster("z", 10, 10, 0, 0, (r, c) => 2 * c + 0.1 * r);
            bool canceled;

            VarianceInflationFactor2DReport report = VarianceInflationFactor2D.GetGlobalVarianceInflationFactor(new List<IRaster2D> { x, y, z }, null, false, false, false, out canceled);

            Assert.False(report.ValidVIF);
            Assert.True(report.CorrelationDetected);
            Assert.Equal(new[] { x, z }, report.CorrelationReport.CorrelatedVars);
        }

        [Fact]
        public void StatisticsOfAKnownList()
        {
            // 1..8: mean 4.5; sum of squared deviations 42, SD = sqrt(42/7); quartiles by linear interpolation at (n-1)·q: 2.75, 4.5, 6.25
            StatsSummaryRecord s = EstadisticosCalc.Estadisticos(new List<double> { 8, 3, 1, 6, 2, 7, 5, 4 });

            // The list is given unsorted; count 8, sum 1+...+8 = 36, sum of squares 204, range 8 -
            // 1 = 7.
            Assert.Equal(8, s.NumValores);
            Assert.Equal(36, s.SumaValores);
            Assert.Equal(204, s.SumaCuadrados);
            Assert.Equal(4.5, s.Media, 12);
            Assert.Equal(Math.Sqrt(6), s.DesvEst, 12);
            Assert.Equal(7, s.Rango);
            Assert.Equal(new[] { 2.75, 4.5, 6.25 }, s.Cuartiles);
        }

        private static void NcGen(string cdl, string nc)
        {
            // Needs the netCDF ncgen program to be found when started; paths are quoted for spaces
            // and a non-zero exit fails the test.
            Process p = Process.Start(new ProcessStartInfo("ncgen", "-o \"" + nc + "\" \"" + cdl + "\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void NetCdfVariableImportedToRasters()
        {
            // temp is stored latitude-major: 1, 2, 3 at 10.5 N and 4, -999, 6 at 11.5 N, so the
            // fill value falls at (21.5, 11.5).
            string cdl = Path.Combine(folder, "t.cdl");
            string nc = Path.Combine(folder, "t.nc");
            File.WriteAllText(cdl, @"netcdf t {
dimensions:
  lat = 2 ;
  lon = 3 ;
variables:
  double lat(lat) ;
  double lon(lon) ;
  float temp(lat, lon) ;
    temp:_FillValue = -999.f ;
    temp:units = ""degC"" ;
data:
  lat = 10.5, 11.5 ;
  lon = 20.5, 21.5, 22.5 ;
  temp = 1, 2, 3, 4, -999, 6 ;
}
");
            NcGen(cdl, nc);

            List<netCDFRaster> rasters = new netCDFFile(nc).NetCDFToESRIASCSet();

            IRaster2D r = Assert.Single(rasters).RasterData;
            // The units attribute of the variable becomes the raster's Units.
            Assert.Equal("degC", r.Units);
            // coordinates are cell centres: the raster covers 20..23 E, 10..12 N with 1-degree cells
            Assert.Equal(20, r.LeftCornerLong, 6);
            Assert.Equal(23, r.RightCornerLong, 6);
            Assert.Equal(10, r.BottomCornerLat, 6);
            Assert.Equal(12, r.TopCornerLat, 6);
            Assert.Equal(60, r.CellSizeMinutes, 6);
            Assert.Equal(1, r.getValueAtCoords(20.5, 10.5));
            Assert.Equal(3, r.getValueAtCoords(22.5, 10.5));
            Assert.Equal(4, r.getValueAtCoords(20.5, 11.5));
            // The cell holding the -999 fill value reads back as NaN.
            Assert.True(double.IsNaN(r.getValueAtCoords(21.5, 11.5)));
            Assert.Equal(6, r.getValueAtCoords(22.5, 11.5));
        }

        [Fact]
        public void NetCdfWithLongitudeFirstAndDescendingLatitude()
        {
            // Here v is stored longitude-major and latitude runs north to south, so v[0,0] = 12
            // sits at (20.5, 11.5) and v[2,1] = 31 at (22.5, 10.5).
            string cdl = Path.Combine(folder, "t2.cdl");
            string nc = Path.Combine(folder, "t2.nc");
            // value = 10·(longitude index + 1) + 2 on the northern row, + 1 on the southern one
            File.WriteAllText(cdl, @"netcdf t2 {
dimensions:
  lon = 3 ;
  lat = 2 ;
variables:
  double lon(lon) ;
  double lat(lat) ;
  double v(lon, lat) ;
data:
  lon = 20.5, 21.5, 22.5 ;
  lat = 11.5, 10.5 ;
  v = 12, 11, 22, 21, 32, 31 ;
}
");
            NcGen(cdl, nc);

            IRaster2D r = Assert.Single(new netCDFFile(nc).NetCDFToESRIASCSet()).RasterData;

            Assert.Equal(12, r.getValueAtCoords(20.5, 11.5));
            Assert.Equal(11, r.getValueAtCoords(20.5, 10.5));
            Assert.Equal(22, r.getValueAtCoords(21.5, 11.5));
            Assert.Equal(31, r.getValueAtCoords(22.5, 10.5));
        }

        [Fact]
        public void MergedRastersAverageTheOverlapAndLeaveUncoveredCellsNull()
        {
            // A covers (0..2, 0..2) with 1s, B covers (1..3, 1..3) with 3s
            IRaster2D a = MakeRaster("a", 2, 2, 0, 0, (r, c) => 1);
            IRaster2D b = MakeRaster("b", 2, 2, 1, 1, (r, c) => 3);

            // The merged raster spans the union 0..3 in both axes.
            IRaster2D m = RasterUtils.MergeRasters(new List<IRaster2D> { a, b }, "m",
                MatrixUtils.MatrixListMerge.MatrixMergeMode.Average, MatrixUtils.MatrixListMerge.NaNPresentAction.NaNPropagates);

            Assert.Equal(0, m.LeftCornerLong, 6);
            Assert.Equal(3, m.TopCornerLat, 6);
            Assert.Equal(1, m.getValueAtCoords(0.5, 0.5));
            // The one overlapping cell averages (1 + 3) / 2 = 2.
            Assert.Equal(2, m.getValueAtCoords(1.5, 1.5));
            Assert.Equal(3, m.getValueAtCoords(2.5, 2.5));
            // The corners (2.5, 0.5) and (0.5, 2.5) lie inside the union but outside both inputs.
            Assert.True(double.IsNaN(m.getValueAtCoords(2.5, 0.5)));
            Assert.True(double.IsNaN(m.getValueAtCoords(0.5, 2.5)));
        }
    }
}
