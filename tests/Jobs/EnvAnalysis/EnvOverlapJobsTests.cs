/*
 * Runs environment-overlap jobs end to end on small synthetic data. The inputs are a 2-D polar
 * layer built from two 4 x 4 rasters, species maps made of 1' cells, a species database holding
 * three taxa, a region viewer window, and k-means over pairwise overlap results. BuildLayer and
 * MakeMap supply these inputs, and Fields turns a CSV line into unquoted fields for the
 * assertions. The class belongs to a collection with parallelization turned off because its tests
 * drive static wait windows. Each instance works in its own temp folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using ModestRLib.Clustering;
using ModestRLib.EnvLayer2D;
using ModestRLib.EnvOverlapCalc;
using ModestRLib.GeoOverlapCalc;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.EnvAnalysis
{
    // Not run in parallel with other areas: the region viewer (L23) and L9 drive the static wait windows.
    [CollectionDefinition("EnvAnalysis wait windows", DisableParallelization = true)]
    public class EnvAnalysisWaitWindowsCollection { }

    /// <summary>Jobs L14 (CSV of k-means), L23 (region viewer), L29 (grouped by taxonomy through the species DB) and L30 (CSV outputs).</summary>
    [Collection("EnvAnalysis wait windows")]
    public class EnvOverlapJobsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "envanalysis_env_" + Guid.NewGuid().ToString("N"));

        public EnvOverlapJobsTests() { Directory.CreateDirectory(dir); }

        // the habitat-areas database stays: AreasDBCache keeps the first one it opens for the whole test run
        public void Dispose()
        {
            // Releases pooled SQLite handles so the files in the folder can be deleted.
            SQLiteConnection.ClearAllPools();
            LandWorld.DeleteAllButHabitatAreas(dir);
        }

        // 2-D layer of two variables over 4x4 cells of 30' (lon 0..2, lat 0..2): A = column, B = 10 * row, cell (3,3) without A
        private static EnvironmentalPolarMatrix2D BuildLayer()
        {
            // Fills a 4 x 4 raster from f(row, column) over lon 0..2 and lat 0..2, using 30' cells
            // and -9999 as nodata.
            Func<string, Func<int, int, double>, IRaster2D> make = (name, f) =>
            {
                double[,] data = new double[4, 4];
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        data[r, c] = f(r, c);
                return new InMemoryRaster(name, "test", data, new CoordsRectangle(0, 2, 2, 0), 30, -9999, true, RasterZValueMeaning.Other);
            };
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            // Cell (3,3) has no A value, so 15 of the 16 layer cells hold data.
            return new GeneradorCapaPolar2D().CalcularMapaPolar(new List<IRaster2D> {
                make("A", (r, c) => (r == 3 && c == 3) ? -9999 : c), make("B", (r, c) => 10 * r) }, ref cancel);
        }

        // occupied 1' cells: latitudes 0..latEnd, longitudes lonStart..lonEnd (degrees)
        private static RasteredMapSparseMatrix MakeMap(double lonStart, double lonEnd, double latEnd)
        {
            RasteredMapSparseMatrix map = new RasteredMapSparseMatrix();
            // Rows run from 90*60 for latEnd*60 minutes, and columns are offset by 180*60 with an
            // inclusive end. For example, MakeMap(0, 1, 2) covers columns 10800..10859 over 120
            // rows.
            for (int m = 0; m < (int)(latEnd * 60); m++)
                map.AddOccupiedRangeL((short)(90 * 60 + m), (short)((180 + lonStart) * 60), (short)((180 + lonEnd) * 60 - 1), PolygonType.LandSelection);
            return map;
        }

        private static string[] Fields(string line)
        {
            // Fields are separated by ';' and may be quoted. The quotes are dropped, so text and
            // number cells compare alike.
            return line.Split(';').Select(f => f.Trim('"')).ToArray();
        }

        [Fact]
        public void L29_L30_OverlapGroupedByFamilyFromTheSpeciesDatabase()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            ModestRDB db = ModestRDB.CreateModestRDB(Path.Combine(dir, "species.db"));
            using (SQLiteConnection con = db.ConexionBD())
            {
                con.Open();
                // Three species: two in Felidae and one in Canidae, all in Carnivora and Mammalia.
                string ins = "INSERT INTO taxonomia (especieID, especie, generoID, genero, familiaID, familia, ordenID, orden, claseID, clase) VALUES ";
                new SQLiteCommand(ins + "(1, 'Lynx pardinus', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
                new SQLiteCommand(ins + "(2, 'Lynx lynx', 10, 'Lynx', 20, 'Felidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
                new SQLiteCommand(ins + "(3, 'Canis lupus', 11, 'Canis', 21, 'Canidae', 30, 'Carnivora', 40, 'Mammalia')", con).ExecuteNonQuery();
            }
            // the two lynxes share one of their two columns of cells; the wolf is alone in its family
            RasteredMapSparseMatrix[] rasters = { MakeMap(0, 1, 2), MakeMap(0.5, 1.5, 2), MakeMap(0, 2, 1) };
            // Each map is saved rasterized and tagged with the raster version that MapProperties
            // reports, together with a one-byte source file and a land area of 1.
            for (int i = 0; i < 3; i++)
            {
                MapaEspecies mapa = new MapaEspecies();
                mapa.TaxonomiaEspecie = db.GetTaxonomyOfSpecies(new[] { "Lynx pardinus", "Lynx lynx", "Canis lupus" }[i], true);
                mapa.RawMacroFile = new byte[] { 1 };
                mapa.AreaData = new Dictionary<PolygonType, double> { { PolygonType.Land, 1 } };
                mapa.SetRasterData(rasters[i]);
                mapa.Rasterizado = true;
                mapa.ReferenceMapVersion = mp.GetRasterizedMapMatrixVersion();
                Assert.True(db.SaveMapToDB(mapa));
            }
            EnvironmentalPolarMatrix2D layer = BuildLayer();
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();

            // Groups by family, with species as the low level, over species ids 1 to 3. Canidae
            // holds a single species, so it forms no pair and is listed among the empty groups.
            EnvOverlappingCalcGrouppedResult grouped = EnvOverlappingCalc.RunGetGrouppedOverlappingPercent(null, layer, mp, 10, 0, db, new long[] { 1, 2, 3 },
                new ExtendedTaxonomyLevel(TaxonomyLevel.Family), TaxonomyLevel.Species, false, null, false, false, ref cancel);

            EnvOverlappingCalcResultList felids = grouped.Single().Value;
            Assert.Single(felids);
            // 8 presence cells each, 4 shared, 15 cells with data in the layer
            Assert.Equal(4, felids[0].IndicesSimilitudTablaContin2x2.TotalOverlappingCells);
            // The overlap percentage is taken over map 1's own cells: 4 / 8 = 50 %.
            Assert.Equal(50, felids[0].IndicesSimilitudTablaContin2x2.TotalMap1RealOverlapPercent, 9);
            Assert.Equal(new[] { "Canidae" }, grouped.EmptyGroups.ToArray());

            // L30: Sorensen 2*4 / (2*4 + 4 + 4) in the triangular report (names in alphabetical order)
            List<string> tri = EnvOverlappingCalc.GenerateTriangularSorensenCSVReport(felids, ";", ".");
            // Lynx lynx sorts first, so its row shows an empty diagonal cell and then the value
            // for Lynx pardinus (8 / 16 = 0.5).
            Assert.Equal(new[] { "Lynx lynx", "", "0.5" }, Fields(tri[1]));
            List<string> shortCsv = EnvOverlappingCalc.GenerateShortCSVReport(felids, ";", ".");
            Assert.Contains(shortCsv, l => l.Contains("Lynx pardinus") && l.Contains("Lynx lynx"));
            Assert.Contains(EnvOverlappingCalc.GenerateTriangularIndicesCSVReport(felids, ";", "."), l => l.StartsWith("\"YuleQ\"") || l.StartsWith("YuleQ"));
            Assert.NotEmpty(EnvOverlappingCalc.GenerateContingencyTablesCSVReport(felids, ";", "."));
            // a pair stored as (B, A) is labelled in its stored order, whichever order the loop takes it in
            EnvOverlappingCalcResult stored = new EnvOverlappingCalcResult { Map1 = new EnvOverlappingCalcParam(null, "B"), Map2 = new EnvOverlappingCalcParam(null, "A") };
            stored.IndicesSimilitudTablaContin2x2.ChiCuadradoResult = new MathUtils.TestsSimilitudTablasContigencia2x2.ChiCuadradoResultClass { Observacion = new double[] { 1, 2, 3, 4 } };
            List<string> tables = EnvOverlappingCalc.GenerateContingencyTablesCSVReport(new EnvOverlappingCalcResultList { stored }, ";", ".");
            // Map1 names the columns and Map2 the rows. Observations 1 to 4 give the row A=1 with
            // 3 and 2, matching the plain contingency table layout.
            Assert.Equal(new[] { "Observations", "B=1", "B=0" }, Fields(tables[1]));
            Assert.Equal(new[] { "A=1", "3", "2" }, Fields(tables[2]));
            Assert.Contains(EnvOverlappingCalc.GenerateCSVReport(grouped, true, ";", "."), l => l.Contains("Felidae"));
            Assert.NotEmpty(EnvOverlappingCalc.GenerateCSVSummaryReport(grouped, ";", "."));

            // error paths: fewer than two maps; high grouping level below the low one
            Assert.Null(EnvOverlappingCalc.RunGetGrouppedOverlappingPercent(null, layer, mp, 10, 0, db, new long[] { 1 },
                new ExtendedTaxonomyLevel(), TaxonomyLevel.Species, false, null, false, false, ref cancel));
            Assert.ThrowsAny<Exception>(() => EnvOverlappingCalc.RunGetGrouppedOverlappingPercent(null, layer, mp, 10, 0, db, new long[] { 1, 2 },
                new ExtendedTaxonomyLevel(TaxonomyLevel.Genus), TaxonomyLevel.Family, false, null, false, false, ref cancel));
        }

        [Fact]
        public void L23_ChoosingARegionBuildsItsDataPresenceAndDensityMaps()
        {
            VisualUserSelectionList regions = new VisualUserSelectionList();
            // the north half of the layer: rows 2-3 (8 cells, one of them without data)
            regions.Add(new VisualUserSelection("North", "1", new List<ModestRLib.Geometry.ExPolygonF> { new ModestRLib.Geometry.ExPolygonF(new List<System.Drawing.PointF> {
                new System.Drawing.PointF(0, 1), new System.Drawing.PointF(2, 1), new System.Drawing.PointF(2, 2), new System.Drawing.PointF(0, 2) }) }));
            // Creates the map properties in the folder that the GIS host opens.
            MapProperties mp = LandWorld.Create(dir);
            // safety net: an error box would block the test
            string seen = "";
            System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 20000 };
            // The timer runs on the UI message loop. After 20 s it closes any window titled Error
            // and records its title, so a modal error box cannot hang the test.
            watchdog.Tick += (s, e) => { watchdog.Stop(); foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList()) if (f.Text == "Error") { seen += f.Text; f.Close(); } };
            watchdog.Start();
            using (GisHost host = new GisHost(mp))
            using (FormEnvLayerForSelectionsViewer viewer = new FormEnvLayerForSelectionsViewer(host, regions, BuildLayer(), null))
            {
                viewer.Show();
                // Controls are found by name through nested containers. Selecting the only region
                // triggers its maps, and DoEvents lets the pending messages run.
                System.Windows.Forms.ListView list = viewer.Controls.Find("lvSelecciones", true).OfType<System.Windows.Forms.ListView>().First();
                list.Items[0].Selected = true;
                System.Windows.Forms.Application.DoEvents();
                // The timer is stopped before the asserts so it cannot close windows afterwards.
                watchdog.Stop();
                System.Windows.Forms.PictureBox data = viewer.Controls.Find("pictureBoxRegionDataMap", true).OfType<System.Windows.Forms.PictureBox>().First();
                // The message reports whether the watchdog closed an error box.
                Assert.True(data.Image != null, "no region map; message: " + seen);
                Assert.Equal(1000, data.Image.Width);
                Assert.NotNull(viewer.Controls.Find("pictureBoxDensity", true).OfType<System.Windows.Forms.PictureBox>().First().Image);
                Assert.NotNull(viewer.Controls.Find("pictureBoxPresence", true).OfType<System.Windows.Forms.PictureBox>().First().Image);
                viewer.Close();
            }
        }

        [Fact]
        public void L14_KMeansCsvListsClustersAndMaps()
        {
            // two groups of three maps that overlap 90 % inside the group and nothing across
            List<EnvOverlappingCalcParam> m = Enumerable.Range(0, 6).Select(i => new EnvOverlappingCalcParam(null, "m" + i)).ToList();
            EnvOverlappingCalcResultList list = new EnvOverlappingCalcResultList();
            for (int i = 0; i < 6; i++)
                for (int j = i + 1; j < 6; j++)
                {
                    EnvOverlappingCalcResult r = new EnvOverlappingCalcResult();
                    r.Map1 = m[i];
                    r.Map2 = m[j];
                    // Pairs within a group share 90, and pairs across groups share nothing.
                    int shared = (i < 3) == (j < 3) ? 90 : 0;
                    r.IndicesSimilitudTablaContin2x2 = MathUtils.TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(100 - shared, 100 - shared, shared, 1000);
                    list.Add(r);
                }
            // Two clusters are formed over the 15 pair results.
            KMeansResult k2 = OverlapKmeansCalc.GetKMeansEnvOverlapPercent(list, 2, true);
            List<string> csv = k2.ToCSVReport(";", ".");

            // header: cluster, % of maps, one centroid coordinate per map
            Assert.Equal(new[] { "Cluster", "%Samples", "Centroid_0", "Centroid_1", "Centroid_2", "Centroid_3", "Centroid_4", "Centroid_5" }, Fields(csv[2]));
            Assert.Equal("50", Fields(csv[3])[1]);
            Assert.Equal("50", Fields(csv[4])[1]);
            // one row per map with its cluster; the maps of a group share it
            Dictionary<string, string> clusterOf = csv.Select(Fields).Where(f => f.Length == 4 && f[0].StartsWith("m")).ToDictionary(f => f[0], f => f[1]);
            Assert.Equal(6, clusterOf.Count);
            Assert.Equal(clusterOf["m0"], clusterOf["m2"]);
            Assert.Equal(clusterOf["m3"], clusterOf["m5"]);
            Assert.NotEqual(clusterOf["m0"], clusterOf["m3"]);
        }
    }
}
