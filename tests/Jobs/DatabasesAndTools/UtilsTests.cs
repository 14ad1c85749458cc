/*
 * Tests helpers that need no window or database server. They cover PhyloXML parsing into taxonomy
 * rows, polygon and operation type round trips, compression and zip extraction, XML and string
 * cleaning, constant lookup by reflection, CSV reports, raster statistics, the taxonomy SQL filter
 * run against an in-memory SQLite table, and geodesic distances and areas. Each test builds its
 * own input, and files go into a per-instance temp folder that is deleted best effort on dispose.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.DatabasesAndTools
{
    // T57, T59, T61, T62, T67, T71, T73: helpers that need no database or window
    public class UtilsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tools_utils_" + Guid.NewGuid().ToString("N"));

        public UtilsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Best effort: a leftover file must not fail the test run.
            try { Directory.Delete(folder, true); } catch { }
        }

        // T57
        [Fact]
        public void PhyloXMLGivesOneTaxonomyPerRankedClade()
        {
            XNamespace ns = "http://www.phyloxml.org";
            // Builds a clade whose taxonomy element holds the name and rank, with the given child
            // clades nested after it.
            Func<string, string, XElement[], XElement> clade = (name, rank, childs) =>
                new XElement(ns + "clade", new XElement(ns + "taxonomy", new XElement(ns + "scientific_name", name), new XElement(ns + "rank", rank)), childs);
            XElement root = new XElement(ns + "phyloxml", new XElement(ns + "phylogeny",
                clade("Mammalia", "class", new[] {
                    clade("Carnivora", "order", new[] {
                        clade("Felidae", "family", new[] {
                            clade("Lynx", "genus", new[] { clade("Lynx pardinus", "species", new XElement[0]), clade("Lynx lynx", "species", new XElement[0]) }),
                            clade("Felinae", "subfamily", new XElement[0]) }) }) })));

            List<Taxonomia> taxa = new PhyloXMLReader(root).GetTaxonomy();

            // class, order, family, genus and two species; the subfamily is no taxonomic level here
            Assert.Equal(6, taxa.Count);
            // Rows follow the document depth first, and the subfamily is skipped. Only the two
            // species rows carry an Especie value; the higher rows leave it empty.
            Assert.Equal(new[] { "", "", "", "", "Lynx pardinus", "Lynx lynx" }, taxa.Select(t => t.Especie).ToArray());
            // Rows 3 to 5 are the genus and its two species, so all three name Lynx as genus.
            Assert.All(taxa.Skip(3), t => Assert.Equal("Lynx", t.Genero));
            // A species row takes every higher rank from its ancestor clades.
            Assert.Equal("Mammalia", taxa[5].Clase);
            Assert.Equal("Carnivora", taxa[5].Orden);
            Assert.Equal("Felidae", taxa[5].Familia);
        }

        // T59
        [Fact]
        public void EveryPolygonTypeSurvivesItsByteCode()
        {
            int mrcc = 0;
            foreach (PolygonType pt in Enum.GetValues(typeof(PolygonType)))
            {
                // The byte code must round-trip for every enum member.
                Assert.Equal(pt, PolygonTypeUtils.ByteToPolygonType(PolygonTypeUtils.PolygonTypeToByte(pt)));
                ModestRCustomControls.PolygonType c;
                // Types with no counterpart in the controls library throw and are skipped, so only
                // the mapped types are converted back.
                try { c = PolygonTypeUtils.ToMRCCPolygonType(pt); } catch { continue; }
                Assert.Equal(pt, PolygonTypeUtils.FromMRCCPolygonType(c));
                mrcc++;
            }
            // This keeps the skip from hiding a broken mapping: more than 20 types must convert
            // both ways.
            Assert.True(mrcc > 20);
            Assert.Equal(PolygonType.Land, PolygonTypeUtils.GetHabitatTypeForSelectionType(PolygonType.LandSelection));
            Assert.Equal(PolygonType.LandSelection, PolygonTypeUtils.GetSelectionTypeForHabitatType(PolygonType.Land));
            // every name given comes back (an operation is stored in XML by its name)
            Assert.Equal(PolygonType.Sea, PolygonTypeUtils.StringToPolygonType(PolygonTypeUtils.PolygonTypeToString(PolygonType.Sea)));
            foreach (OperationType op in Enum.GetValues(typeof(OperationType)))
                Assert.Equal(op, OperationTypeUtils.FromString(OperationTypeUtils.ToString(op)));
        }

        // T61
        [Fact]
        public void ZipXmlStringAndReflectionHelpers()
        {
            // The 5000 bytes cycle through 0..6, so the repeating pattern must compress below its
            // raw length.
            byte[] raw = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
            byte[] packed = ZipUtils.Compress(raw);
            Assert.True(packed.Length < raw.Length);
            Assert.Equal(raw, ZipUtils.DeCompress(packed));

            string zip = Path.Combine(folder, "a.zip");
            // The zip is written with DotNetZip and holds an entry in a subfolder, so extraction
            // must recreate that folder.
            using (Ionic.Zip.ZipFile z = new Ionic.Zip.ZipFile())
            {
                z.AddEntry("sub/x.txt", "hola");
                z.Save(zip);
            }
            ZipUtils.DecompressFile(zip, Path.Combine(folder, "out"));
            Assert.Equal("hola", File.ReadAllText(Path.Combine(folder, "out", "sub", "x.txt")));

            // The control characters U+0001 and U+001F and the noncharacter U+FFFE are dropped.
            // Tab and newline are kept because XML allows them.
            Assert.Equal("a\tb\nc", XMLUtils.EliminarXmlCharsInvalidos("a\u0001\tb\n\u001Fc\uFFFE"));
            // only digits, ASCII letters and blanks stay (not the signs between 'Z' and 'a')
            Assert.Equal("Ao 2x", StringUtils.RemoveSpecialChars("Año_ 2[x]^"));
            // The path separator is replaced with an underscore.
            Assert.Equal("a_b", StringUtils.ConvertToValidFilename("a/b"));

            Dictionary<string, object> consts = ReflectionUtils.GetConstantValues(typeof(ModestREnvDataDB));
            // Constants are keyed by field name and returned boxed as object.
            Assert.Equal(5, consts["DATABASEVERSION"]);

            // equal points must hash alike (HashSet keeps one)
            Assert.Single(new HashSet<PointD> { new PointD(1.5, 2), new PointD(1.5, 2) });

            // a drop-down that holds a separator has its entries switched off
            System.Windows.Forms.ToolStripMenuItem menu = new System.Windows.Forms.ToolStripMenuItem("m");
            menu.DropDownItems.Add("a");
            menu.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            // Disabling must pass over the separator without failing and still switch off the
            // entry before it.
            Utils.SetEnabledSubMenuItems(menu, false);
            Assert.False(menu.DropDownItems[0].Enabled);
        }

        // T62
        [Fact]
        public void TriangularReportHasEachPairValueOnceAboveTheDiagonal()
        {
            // The pairs arrive in mixed order; the report sorts the names A, B, C for both rows
            // and columns.
            var values = new List<ReportUtils.ValueByPairs> {
                new ReportUtils.ValueByPairs("B", "A", 0.5),
                new ReportUtils.ValueByPairs("A", "C", 0.25),
                new ReportUtils.ValueByPairs("C", "B", 1) };

            // The field separator is ';', the decimal separator is ',' and the corner label is
            // 't'. Text cells are quoted and numbers are not.
            List<string> csv = ReportUtils.GenerateTriangularCSVReport(values, ";", ",", "t");

            // Each pair lands once above the diagonal whatever its stored order, so (B, A) goes to
            // row A, column B. The diagonal and the lower half are empty quoted fields.
            Assert.Equal(new[] {
                "\"t\";\"A\";\"B\";\"C\"",
                "\"A\";\"\";0,5;0,25",
                "\"B\";\"\";\"\";1",
                "\"C\";\"\";\"\";\"\"" }, csv.ToArray());

            List<string> table = ReportUtils.GenerateContingencyTableCSV("Obs", "X", "Y", new double[] { 1, 2, 3, 4 }, ";", ".");
            // Observations 1, 2, 3, 4 are laid out as the Y=1 row (3, 2) and the Y=0 row (1, 4),
            // with the columns in order X=1, X=0.
            Assert.Equal(new[] { "\"Obs\";\"X=1\";\"X=0\"", "\"Y=1\";3;2", "\"Y=0\";1;4" }, table.ToArray());

            values.Add(new ReportUtils.ValueByPairs("", "A", 2));
            // A pair with an empty name must make the report fail; this call uses the overload
            // without a title.
            Assert.ThrowsAny<Exception>(() => ReportUtils.GenerateTriangularCSVReport(values, ";", ","));
        }

        // T67
        [Fact]
        public void StatsOfARasterSkipTheNullCells()
        {
            double[,] data = { { 1, 2, 3 }, { 4, double.NaN, -9999 } };
            // Both NaN and the nodata value -9999 count as null cells. The 2 x 3 array covers a 3
            // x 2 degree rectangle in 60' cells.
            InMemoryRaster raster = new InMemoryRaster("v", "test", data, new CoordsRectangle(0, 3, 2, 0), 60, -9999, true, RasterZValueMeaning.Other);

            StatsSummaryRange stats = StatsSummaryRange.GetStatsSummaryRange(raster);

            // The valid values 1 to 4 give sum 10, mean 2.5 and range 4 - 1 = 3. Their squared
            // deviations sum to 5, divided by n - 1 = 3.
            Assert.Equal(4, stats.NumValidValues);
            Assert.Equal(2, stats.NumNullCells);
            Assert.Equal(10, stats.SumaValores, 9);
            Assert.Equal(2.5, stats.Media, 9);
            Assert.Equal(3, stats.Rango, 9);
            Assert.Equal(Math.Sqrt(5.0 / 3), stats.DesvEst, 9); // sample SD of 1..4
        }

        // T71: the WHERE fragment run on a small table of species
        [Fact]
        public void TaxonomyFilterSelectsTheRightSpecies()
        {
            using (SQLiteConnection con = new SQLiteConnection("Data Source=:memory:"))
            {
                con.Open();
                // Species 1 and 2 share every level. Species 3 is also in class 40, and species 4
                // is in class 41. Only species 1 and 3 have maps.
                new SQLiteCommand("CREATE TABLE taxonomia (especieID INTEGER, generoID INTEGER, familiaID INTEGER, ordenID INTEGER, claseID INTEGER);" +
                                  "CREATE TABLE mapas (especieID INTEGER);" +
                                  "INSERT INTO taxonomia VALUES (1,10,20,30,40),(2,10,20,30,40),(3,11,21,31,40),(4,12,22,32,41);" +
                                  "INSERT INTO mapas VALUES (1),(3);", con).ExecuteNonQuery();
                // Runs the WHERE fragment, or no WHERE clause when the fragment is blank, and
                // returns the matching species ids in ascending order.
                Func<string, long[]> ids = where =>
                {
                    var r = new List<long>();
                    using (var rd = new SQLiteCommand("SELECT especieID FROM taxonomia" + (where.Trim() == "" ? "" : " WHERE " + where) + " ORDER BY especieID", con).ExecuteReader())
                        while (rd.Read()) r.Add(rd.GetInt64(0));
                    return r.ToArray();
                };
                var clase40 = new HashSet<long> { 40 };
                // Class 40 matches species 1, 2 and 3; the with-map flag keeps those listed in
                // mapas, which are 1 and 3.
                Assert.Equal(new long[] { 1, 3 }, ids(Taxonomia.FilterToSQL(clase40, null, null, null, null, true, false)));
                // The without-map flag keeps only the class-40 species missing from mapas, which
                // is 2.
                Assert.Equal(new long[] { 2 }, ids(Taxonomia.FilterToSQL(clase40, null, null, null, null, false, true)));
                // neither "with map" nor "without map": no map filter
                Assert.Equal(new long[] { 1, 2, 3 }, ids(Taxonomia.FilterToSQL(clase40, null, null, null, null, false, false)));
                // The fourth set matches genus ids 11 and 12, which are species 3 and 4. With both
                // map flags set, species 4, which has no map, is still kept, so no map filter
                // applies.
                Assert.Equal(new long[] { 3, 4 }, ids(Taxonomia.FilterToSQL(null, null, null, new HashSet<long> { 11, 12 }, null, true, true)));
            }
        }

        // T73
        [Fact]
        public void DistancesAreasAndFileNames()
        {
            // a quarter of a great circle of radius 6371 km
            Assert.Equal(6371 * Math.PI / 2, Utils.LongLat.CalculateDistanceKM(new PointF(0, 0), new PointF(90, 0)), 6);
            // 1.852 km (a nautical mile) x 1' of equator on a 6378.1 km sphere
            Assert.Equal(1.852 * 6378.1 * 2 * Math.PI / 21600, Utils.LongLat.CalculateAreaOfMinuteSquare(0), 9);
            // At latitude 60 the east-west width halves because cos 60° = 0.5, so the area of a
            // minute square halves too.
            Assert.Equal(Utils.LongLat.CalculateAreaOfMinuteSquare(0) / 2, Utils.LongLat.CalculateAreaOfMinuteSquare(60), 9);

            string f = Path.Combine(folder, "Mapa.CSV");
            // The extension is compared case-insensitively, so .CSV already matches csv and the
            // path is returned unchanged.
            Assert.Equal(f, Utils.AddExtensionToFileIfNeeded(f, "csv"));
            // A different extension, given here with its dot, replaces the old one.
            Assert.Equal(Path.Combine(folder, "Mapa.txt"), Utils.AddExtensionToFileIfNeeded(f, ".txt"));
        }
    }
}
