/*
 * Builds environmental polar layers from small in-memory rasters and checks their vectors, storage
 * and uses. A 2-D layer is made from two 4×4 rasters and compared cell by cell with vectors
 * recomputed in ExpectedVector. It is then stored in and read back from an env-layer database,
 * used for environmental overlap between presence maps, and summarised in a CSV. Other tests cover
 * geographic overlap on a generated world, a 3-D layer built per Z level, a viewer form, and
 * k-means on overlap results. MakeMap turns degree ranges into occupied one-minute rows, and each
 * test works in its own temp folder, made in the constructor and emptied in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathUtils;
using ModestRLib.Clustering;
using ModestRLib.EnvLayer2D;
using ModestRLib.EnvLayer3D;
using ModestRLib.EnvOverlapCalc;
using ModestRLib.GeoOverlapCalc;
using ModestRLib.MRGrapherJSON;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.EnvLayers
{
    public class EnvLayersTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so parallel tests do not write into each other's databases or
        /// reports.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "envlayers_tests_" + Guid.NewGuid().ToString("N"));

        public EnvLayersTests()
        {
            Directory.CreateDirectory(folder);
        }

        // the habitat-areas database stays: AreasDBCache keeps the first one it opens for the whole test run
        public void Dispose()
        {
            LandWorld.DeleteAllButHabitatAreas(folder);
        }

        // 4x4 cells of 30' over lon 0..2, lat 0..2 (row 0 = south); f(row, col) gives each value
        private static InMemoryRaster MakeRaster(string name, Func<int, int, double> f)
        {
            // Indexed [row, col]. MakeRaster fills the whole grid before the raster is built.
            double[,] data = new double[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    data[r, c] = f(r, c);
            return new InMemoryRaster(name, "test", data, new CoordsRectangle(0, 2, 2, 0), 30, -9999, true, RasterZValueMeaning.Other);
        }

        // variable A grows with the column (0..3), B with the row (0..30); cell (3,3) has no data for A
        private static List<IRaster2D> TwoRasters()
        {
            return new List<IRaster2D> {
                MakeRaster("A", (r, c) => (r == 3 && c == 3) ? -9999 : c),
                MakeRaster("B", (r, c) => 10 * r) };
        }

        private static EnvironmentalPolarMatrix2D BuildLayer()
        {
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            // The cancellation object is passed by ref and never triggered here.
            return new GeneradorCapaPolar2D().CalcularMapaPolar(TwoRasters(), ref cancel);
        }

        // expected polar vector: values rescaled to [1,2]; variable i of n at 180*i/n degrees (+180 below 1.5); sum of |v-1.5|*(cos, sin)
        private static double[] ExpectedVector(int row, int col)
        {
            // A spans 0..3 and B spans 0..30, so each maps to [1,2] as 1 + col/3 and 1 +
            // 10·row/30.
            double[] s = { 1 + col / 3.0, 1 + row / 3.0 };
            double[] angles = { 90, 180 };
            double x = 0, y = 0;
            for (int i = 0; i < 2; i++)
            {
                // A value below the midpoint points the opposite way, which is why its length is
                // |s − 1.5|. Example for row 0, col 3: s = (2, 1). A adds 0.5 at 90° = (0, 0.5),
                // and B adds 0.5 at 360° = (0.5, 0), giving (0.5, 0.5).
                double a = (s[i] < 1.5 ? angles[i] + 180 : angles[i]) * Math.PI / 180;
                x += Math.Abs(s[i] - 1.5) * Math.Cos(a);
                y += Math.Abs(s[i] - 1.5) * Math.Sin(a);
            }
            return new[] { x, y };
        }

        // occupied 1' cells: latitudes 0..latEnd degrees, longitudes lonStart..lonEnd degrees (end excluded)
        private static RasteredMapSparseMatrix MakeMap(double lonStart, double lonEnd, double latEnd)
        {
            RasteredMapSparseMatrix map = new RasteredMapSparseMatrix();
            // Latitude 0 is minute row 90·60 = 5400, and the longitude end is made inclusive by
            // the −1. Example: MakeMap(0.5, 1.5, 1) fills rows 5400..5459 and columns
            // 10830..10889.
            for (int m = 0; m < (int)(latEnd * 60); m++)
                map.AddOccupiedRangeL((short)(90 * 60 + m), (short)((180 + lonStart) * 60), (short)((180 + lonEnd) * 60 - 1), PolygonType.LandSelection);
            return map;
        }

        [Fact]
        public void Layer2DFromTwoRastersIsStoredAndReadBackFromTheEnvLayersDB()
        {
            EnvironmentalPolarMatrix2D layer = BuildLayer();

            Assert.Equal(4, layer.RowCount);
            Assert.Equal(4, layer.ColCount);
            Assert.Equal(30, layer.CellSizeMinutes, 9);
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    PointD p = layer.GetVectorMatrix()[r, c];
                    // Cell (3,3) has no data for A, so it gets no vector at all rather than a
                    // partial one.
                    if (r == 3 && c == 3) { Assert.Null(p); continue; }
                    double[] e = ExpectedVector(r, c);
                    Assert.Equal(e[0], p.x, 9);
                    Assert.Equal(e[1], p.y, 9);
                }
            // the presence area (lon 0.5..1.5, lat 0..1) holds the cells of rows 0-1 and columns 1-2
            PointD[,] region = layer.GetDataMatrixForMapRegion(MakeMap(0.5, 1.5, 1));
            // A 2×2 block: rows 0–1 by columns 1–2.
            Assert.Equal(4, region.Cast<PointD>().Count(p => p != null));
            // The region holds the layer's own vector objects at the same indices, not copies.
            Assert.Same(layer.GetVectorMatrix()[1, 2], region[1, 2]);
            // Row 2 lies at latitude 1..1.5, outside the map.
            Assert.Null(region[2, 1]);

            layer.Name = "CEL two vars";
            layer.Description = "A and B";
            ModestREnvLayerDB db = new ModestREnvLayerDB(Path.Combine(folder, "layers.db"), true);
            db.InsertEnvLayer(layer);
            EnvironmentalPolarMatrix2D back = db.GetEnvLayer2D("CEL two vars");

            Assert.Equal("A and B", back.Description);
            Assert.Equal(new List<string> { "A", "B" }, back.getOriginalVarList());
            Assert.Equal(layer.GetCoordsRectangle(), back.GetCoordsRectangle());
            // (1.75, 1.75) is the centre of cell (3,3), the cell with no data.
            Assert.Null(back.getValueAtCoords(1.75, 1.75));
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 3; c++)
                    Assert.Equal(layer.GetVectorMatrix()[r, c], back.getValueAtCoords(c * 0.5 + 0.25, r * 0.5 + 0.25));
            // a second layer with the same name is refused
            Assert.ThrowsAny<Exception>(() => db.InsertEnvLayer(layer));
        }

        [Fact]
        public void Layer2DNeedsTwoVariables()
        {
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            // Take(1) leaves a single raster, which is not enough to build a layer.
            Assert.ThrowsAny<Exception>(() => new GeneradorCapaPolar2D().CalcularMapaPolar(TwoRasters().Take(1).ToList(), ref cancel));
        }

        [Fact]
        public void EnvOverlapOfTwoMapsSharingHalfTheirCellsWithCsvAndJson()
        {
            EnvironmentalPolarMatrix2D layer = BuildLayer();
            // map 1: columns 0-1 (8 cells), map 2: columns 1-2 (8 cells); 4 cells (column 1) are shared
            List<EnvOverlappingCalcParam> maps = new List<EnvOverlappingCalcParam> {
                new EnvOverlappingCalcParam(MakeMap(0, 1, 2), "sp1"),
                new EnvOverlappingCalcParam(MakeMap(0.5, 1.5, 2), "sp2") };

            // a 10x10 polar grid keeps the 15 vectors of the layer in 15 different polar cells
            EnvOverlappingCalcResultList result = EnvOverlappingCalc.RunGetOverlappingPercent(layer, maps, "G", 10, 0, false, null);

            // Two maps give one pair, hence a single result.
            Assert.Single(result);
            IndicesSimilitudTablasContigencia2x2Record idx = result[0].IndicesSimilitudTablaContin2x2;
            // Columns 0–1 across all 4 rows give 8 cells.
            Assert.Equal(8, idx.TotalMap1Cells);
            Assert.Equal(8, idx.TotalMap2Cells);
            Assert.Equal(4, idx.TotalOverlappingCells);
            // The 16 grid cells minus the no-data cell (3,3).
            Assert.Equal(15, idx.TotalAllCells);
            // 4 shared cells out of map 1's 8 gives 50 %.
            Assert.Equal(50, idx.TotalMap1RealOverlapPercent, 9);
            Assert.Equal(15, result.NumPointsInLayer);
            Assert.Empty(result.EmptyMaps);
            // a point on the upper edge of a range that the tolerance divides evenly lies in the last band
            NubePuntosOverlap.PuntosSolapadosOptimizado(new List<PointD> { new PointD(0, 0), new PointD(2, 2) }, new List<PointD> { new PointD(2, 2) }, 0, 2, 0, 2, 1,
                out List<PointD> overlapA, out List<PointD> overlapB);
            // With range 0..2 and tolerance 1 there are two bands, [0,1) and [1,2]. The point
            // (2,2) falls in the second band in both lists and is reported as overlapping.
            Assert.Equal(new[] { 2.0, 2.0 }, new[] { overlapA.Single().x, overlapB.Single().y });

            List<string> csv = EnvOverlappingCalc.GenerateFullCSVReport(result, ";", ".");
            // At least one header line and one row for the sp1–sp2 pair.
            Assert.True(csv.Count >= 2);
            Assert.Contains(csv, l => l.Contains("sp1") && l.Contains("sp2"));

            string json = Path.Combine(folder, "overlaps.json");
            OverlappingResultsToJSON.ExportOverlappingResultsToJSON(result, json);
            // Reading the file back checks that the export wrote valid JSON with a "Root" node.
            JSONDataSetNode root = JSONDataSetNode.ReadFromFile(json);
            Assert.Equal("Root", root.nodeName);
            Assert.Contains("sp1", File.ReadAllText(json));
        }

        [Fact]
        public void EnvOverlapSkipsAnEmptyMapAndReportsIt()
        {
            EnvironmentalPolarMatrix2D layer = BuildLayer();
            List<EnvOverlappingCalcParam> maps = new List<EnvOverlappingCalcParam> {
                new EnvOverlappingCalcParam(new RasteredMapSparseMatrix(), "empty"),
                new EnvOverlappingCalcParam(MakeMap(0, 1, 2), "sp1"),
                new EnvOverlappingCalcParam(MakeMap(0.5, 1.5, 2), "sp2") };

            // The empty map forms no pairs, so only sp1 with sp2 is computed.
            EnvOverlappingCalcResultList result = EnvOverlappingCalc.RunGetOverlappingPercent(layer, maps, "G", 10, 0, false, null);

            Assert.Single(result);
            // Skipped maps are reported by name in EmptyMaps instead of failing the run.
            Assert.Equal(new[] { "empty" }, result.EmptyMaps.ToArray());
        }

        [Fact]
        public void GeoOverlapOfTwoMapsSharingHalfTheirAreaWithCsvAndJson()
        {
            MapProperties mapProperties = LandWorld.Create(folder);
            MapAreasCalculation areas = new MapAreasCalculation(mapProperties);
            // Both maps cover latitudes 0..1. m1 spans longitudes 0..1 and m2 spans 0.5..1.5, so
            // they share 0.5..1.
            RasteredMapSparseMatrix m1 = MakeMap(0, 1, 1), m2 = MakeMap(0.5, 1.5, 1);
            List<GeoOverlappingCalcParam> maps = new List<GeoOverlappingCalcParam> {
                new GeoOverlappingCalcParam(m1, areas.GetOccupiedAreasByType(m1, mapProperties), "sp1"),
                new GeoOverlappingCalcParam(m2, areas.GetOccupiedAreasByType(m2, mapProperties), "sp2") };

            // MapsUnion is passed as the background mode.
            GeoOverlappingCalcResultList result = GeoOverlappingCalc.GetMapListGeoOverlappingPercent(mapProperties, maps, GeoOverlappingCalc.BackgroundMode.MapsUnion, null);

            Assert.Single(result);
            // both maps span the same latitudes, so half of the columns is half of the area
            Assert.Equal(50, result[0].TotalPercentOverlapMap1, 6);
            Assert.Equal(50, result[0].TotalPercentOverlapMap2, 6);
            Assert.Equal(50, result[0].IndicesSimilitud.TotalMap1RealOverlapPercent, 6);

            List<string> csv = GeoOverlappingCalc.GenerateAreasSummaryCSVReport(result, ";", ".");
            // two header lines, then the maps in name order
            Assert.Equal(4, csv.Count);
            // Rows follow the headers in name order, so sp1 comes before sp2.
            Assert.Contains("sp1", csv[2]);
            Assert.Contains("sp2", csv[3]);

            string json = Path.Combine(folder, "geo.json");
            OverlappingResultsToJSON.ExportOverlappingResultsToJSON(result, json);
            Assert.Equal("Root", JSONDataSetNode.ReadFromFile(json).nodeName);
        }

        [Fact]
        public void Layer2DSummaryReportGivesTheMeanOfTheXComponents()
        {
            EnvironmentalPolarMatrix2D layer = BuildLayer();
            string file = Path.Combine(folder, "summary.csv");

            new EnvironmentalLayerReport(layer).SaveSummary(file, ";", ".");

            string[] lines = File.ReadAllLines(file);
            // One header line and one line of values.
            Assert.Equal(2, lines.Length);
            string[] header = lines[0].Split(';');
            string[] values = lines[1].Split(';');
            // x = 1.5 - s(B) = 0.5 - row/3; rows 0-2 have 4 cells, row 3 has 3: mean = (2 - 1.5) / 15
            double xMean = double.Parse(values[Array.IndexOf(header, "X_Mean")], System.Globalization.CultureInfo.InvariantCulture);
            Assert.Equal(0.5 / 15, xMean, 9);
            // The no-data cell is not counted, so N is 15 rather than 16.
            Assert.Equal("15", values[Array.IndexOf(header, "X_N")]);
        }

        // 3-D variable over the 4x4 grid with layers at Z = 0 and Z = 10; f(row, col, z) gives each value
        private static Raster3D MakeRaster3D(string name, Func<int, int, double, double> f)
        {
            // One 2-D raster per Z value, each on the same 4×4 grid.
            Raster3D r3 = new Raster3D(name);
            foreach (double z in new[] { 0.0, 10.0 })
                r3.Add(z, MakeRaster(name + "_" + z, (r, c) => f(r, c, z)));
            return r3;
        }

        [Fact]
        public void Layer3DIsBuiltPerZWithGlobalRangesAndStoredInTheEnvLayersDB()
        {
            Raster3DDataset vars = new Raster3DDataset {
                MakeRaster3D("T", (r, c, z) => c + z / 10),      // global range 0..4
                MakeRaster3D("S", (r, c, z) => 10 * r + z) };    // global range 0..40
            GeneradorCapaPolar3D.ExternStatusTask status = new GeneradorCapaPolar3D.ExternStatusTask();

            // The status object is passed by ref and is not read back.
            EnvironmentalPolarMatrix3D layer = new GeneradorCapaPolar3D().CalcularMapaPolar3D(vars, ref status);
            layer.Name = "CEL3D";
            ModestREnvLayerDB db = new ModestREnvLayerDB(Path.Combine(folder, "layers3d.db"), true);
            db.InsertEnvLayer(layer);
            EnvironmentalPolarMatrix3D back = db.GetEnvLayer3D("CEL3D");

            // Both Z values are read back in ascending order.
            Assert.Equal(new List<double> { 0, 10 }, back.ZDimensionList);
            Assert.Equal(new List<string> { "T", "S" }, back.getOriginalVarList());
            foreach (double z in new[] { 0.0, 10.0 })
            {
                EnvironmentalPolarMatrix2D l2 = back[z];
                // Each Z slice is named with its Z value as text, for example "0" and "10".
                Assert.Equal(z.ToString(), l2.Name);
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                    {
                        // T at 90 degrees gives y, S at 180 degrees gives x (both rescaled to [1,2] by their global range)
                        double sT = 1 + (c + z / 10) / 4, sS = 1 + (10 * r + z) / 40;
                        // The sign holds on both sides of the midpoint: S is flipped to 0° below
                        // 1.5, which also gives 1.5 − sS. Example for z = 10, r = 3, c = 3: sT = 2
                        // and sS = 2, so x = −0.5 and y = 0.5.
                        Assert.Equal(1.5 - sS, l2.GetVectorMatrix()[r, c].x, 9);
                        Assert.Equal(sT - 1.5, l2.GetVectorMatrix()[r, c].y, 9);
                    }
            }
        }

        private static T FindControl<T>(System.Windows.Forms.Control parent, string name) where T : System.Windows.Forms.Control
        {
            // Searches all nested controls; First throws if no control of that name and type
            // exists.
            return parent.Controls.Find(name, true).OfType<T>().First();
        }

        [Fact]
        public void RegionViewerOpensWithoutMainWindowAndListsOnlyRegionsWithPolygons()
        {
            EnvironmentalPolarMatrix2D layer = BuildLayer();
            VisualUserSelectionList regions = new VisualUserSelectionList();
            regions.Add(new VisualUserSelection("North", "1", new List<ModestRLib.Geometry.ExPolygonF> { new ModestRLib.Geometry.ExPolygonF(new List<System.Drawing.PointF> {
                new System.Drawing.PointF(0, 1), new System.Drawing.PointF(2, 1), new System.Drawing.PointF(2, 2), new System.Drawing.PointF(0, 2) }) }));
            regions.Add(new VisualUserSelection("Nothing", "2", new List<ModestRLib.Geometry.ExPolygonF>()));

            // No owner window and a null last argument are passed; the test checks that the form
            // still builds its list and image.
            using (FormEnvLayerForSelectionsViewer viewer = new FormEnvLayerForSelectionsViewer(null, regions, layer, null))
            {
                System.Windows.Forms.ListView list = FindControl<System.Windows.Forms.ListView>(viewer, "lvSelecciones");
                // "Nothing" has no polygons, so it is not listed.
                Assert.Single(list.Items);
                Assert.Equal("North", list.Items[0].Text);
                Assert.Equal(1000, FindControl<System.Windows.Forms.PictureBox>(viewer, "pictureBoxFullDataMap").Image.Width);
                Assert.False(FindControl<System.Windows.Forms.Button>(viewer, "btShowonMap").Enabled);
            }
        }

        // overlap result between two named maps with the given real overlap % of each
        private static EnvOverlappingCalcResult Pair(EnvOverlappingCalcParam a, EnvOverlappingCalcParam b, int shared)
        {
            // Only Map1, Map2 and the similarity indices are filled in, which is all the k-means
            // calls below read.
            EnvOverlappingCalcResult r = new EnvOverlappingCalcResult();
            r.Map1 = a;
            r.Map2 = b;
            r.IndicesSimilitudTablaContin2x2 = TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(100 - shared, 100 - shared, shared, 1000);
            return r;
        }

        [Fact]
        public void KMeansOfOverlapsFindsTheTwoGroups()
        {
            // The maps carry only names; the raster is null because k-means uses only the overlap
            // values.
            var m = Enumerable.Range(0, 6).Select(i => new EnvOverlappingCalcParam(null, "m" + i)).ToList();
            // maps 0-2 overlap 90 % with each other, maps 3-5 too; across the groups they share nothing
            EnvOverlappingCalcResultList list = new EnvOverlappingCalcResultList();
            for (int i = 0; i < 6; i++)
                for (int j = i + 1; j < 6; j++)
                    list.Add(Pair(m[i], m[j], (i < 3) == (j < 3) ? 90 : 0));

            // Asks for exactly 2 clusters.
            KMeansResult k2 = OverlapKmeansCalc.GetKMeansEnvOverlapPercent(list, 2, true);

            Assert.NotNull(k2);
            Assert.Equal(k2.ClusterDict[m[0]], k2.ClusterDict[m[1]]);
            Assert.Equal(k2.ClusterDict[m[0]], k2.ClusterDict[m[2]]);
            Assert.Equal(k2.ClusterDict[m[3]], k2.ClusterDict[m[4]]);
            Assert.Equal(k2.ClusterDict[m[3]], k2.ClusterDict[m[5]]);
            // The two groups must land in different clusters.
            Assert.NotEqual(k2.ClusterDict[m[0]], k2.ClusterDict[m[3]]);

            // with AIC the best partition among k = 2..3 is still the two groups
            KMeansResultCollection best = OverlapKmeansCalc.GetBestKMeansEnvOverlapPercent(list, true);
            Assert.NotNull(best);
            // The best result splits the maps into two clusters.
            Assert.Equal(2, best.BestCluster.KmeansClusterList.Count);
        }
    }
}
