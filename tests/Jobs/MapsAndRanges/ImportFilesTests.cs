/*
 * Runs file importers on small inputs written into a temporary folder unique to each test
 * instance. A country/province section file is parsed into keyed sections, each holding outer
 * rings and holes. Those sections are then loaded into a new selections database as a country
 * node, a grouping node and province nodes. Two ESRI ASCII grid readers are checked for lookups by
 * coordinates and by matrix position. Each test writes its input with Write and runs the importer
 * on the returned path; Dispose clears the SQLite connection pools before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapsAndRanges
{
    /// <summary>
    /// Jobs T11 and T15 of jobs/torleno.md: country/province .DAT import into a shapes DB, random-access
    /// ESRI ASCII grid reader.
    /// </summary>
    public class ImportFilesTests : IDisposable
    {
        /// <summary>
        /// Per-instance folder; every file the tests write goes here, and Dispose deletes it with
        /// all its contents.
        /// </summary>
        private readonly string dir;

        public ImportFilesTests()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) keeps repeated or parallel test
            // instances from sharing a folder.
            dir = Path.Combine(Path.GetTempPath(), "ranges_files_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Pooled connections can keep the .db file open, which would stop the recursive delete
            // below, so the pools are cleared first.
            SQLiteConnection.ClearAllPools();
            // Any cleanup failure is swallowed, so a leftover temp file cannot turn a passing test
            // into a failure.
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Writes text under the test folder and returns its full path; with no encoding given it
        /// uses UTF-8 without a byte-order mark, so the file starts with the text itself.
        /// </summary>
        private string Write(string name, string text, Encoding enc = null)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, text, enc ?? new UTF8Encoding(false));
            return file;
        }

        // Spain (outer square), province Cádiz (triangle with a hole), province Albacete (last section)
        private const string Dat =
            ">OUT;\"Spain\"\n0,36\n4,36\n4,44\n0,44\n" +
            ">OUT;\"Spain\";\"Provincia\";\"Cádiz\"\n0,36\n1,36\n1,37\n" +
            ">INN;\"Spain\";\"Provincia\";\"Cádiz\"\n0.2,36.2\n0.4,36.2\n0.4,36.4\n" +
            ">OUT;\"Spain\";\"Provincia\";\"Albacete\"\n2,38\n3,38\n3,39\n";

        // T11
        [Fact]
        public void DATFile_ImportedAsCountryAndProvincesIntoTheShapesDB()
        {
            // Windows-1252 stores the á of Cádiz as one byte rather than UTF-8's two; the key
            // lookup below only matches if the importer decodes it back to á.
            string file = Write("spain.dat", Dat, Encoding.GetEncoding("Windows-1252"));

            // With false every section is kept, giving 3 entries: Spain, Cádiz and Albacete.
            // Cádiz's INN ring is attached as a hole of its OUT polygon rather than counted as a
            // section of its own.
            DATFileImportation.DatCollection data = DATFileImportation.ImportCountryDATFile(file, false);
            Assert.Equal(3, data.Count);
            // Section keys put each level name in brackets and its value in braces, beginning with
            // the Country level that the OUT line for the country itself gives.
            DATFileImportation.DATFileSection cadiz = data["[Country]{Spain}[Provincia]{Cádiz}"];
            // Index 2 is the third vertex listed in the file, (1,37), so vertex order is kept as
            // read.
            Assert.Equal(new PointF(1, 37), cadiz.Polygons.Single().outer[2]);
            Assert.Equal(new PointF(0.4f, 36.4f), cadiz.Polygons.Single().holes.Single()[2]);
            // With true the same file yields a single section.
            Assert.Single(DATFileImportation.ImportCountryDATFile(file, true));

            string dbFile = Path.Combine(dir, "sel.db");
            // The database file has to exist before a ModestRSelectionsDB can open it as a user
            // DB.
            ModestRSelectionsDB.CreateSelectionsDB(dbFile);
            ModestRSelectionsDB db = new ModestRSelectionsDB(dbFile, ModestRSelectionsDB.ModestRSelectionsDBType.UserDB);
            // The -1 becomes the country node's parent key, as Padre shows below; false leaves an
            // existing country untouched.
            DATFileImportation.AddDATToSelectionsDatabase(data, db, -1, false);
            List<MRSelectionNode> nodes = db.ListaCompletaNodos();
            // Four nodes: the country, a "by Provincia" grouping node named after the level, and
            // one node per province. Ordinal order puts "by Provincia" last because lowercase b
            // sorts after capital S.
            Assert.Equal(new[] { "Albacete", "Cádiz", "Spain", "by Provincia" }, nodes.Select(n => n.Nombre).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            MRSelectionNode spain = nodes.Single(n => n.Nombre == "Spain");
            MRSelectionNode byProv = nodes.Single(n => n.Nombre == "by Provincia");
            Assert.Equal(-1L, spain.Padre);
            Assert.Equal(spain.Clave, byProv.Padre);
            Assert.Equal(byProv.Clave, nodes.Single(n => n.Nombre == "Albacete").Padre);
            // The country's stored outer ring has 4 vertices, the same as the 4 coordinate lines
            // in its section, so no closing point is added.
            Assert.Equal(4, nodes.Single(n => n.Nombre == "Spain").GetSelectionData().Single().outer.Count);

            // the country is there already: not imported again unless overwriting
            DATFileImportation.AddDATToSelectionsDatabase(data, db, -1, false);
            // A second import without overwrite finds Spain present and adds nothing.
            Assert.Equal(4, db.ListaCompletaNodos().Count);
            DATFileImportation.AddDATToSelectionsDatabase(data, db, -1, true);
            // With overwrite the country's nodes are replaced rather than added again, so the
            // count stays at 4.
            Assert.Equal(4, db.ListaCompletaNodos().Count);

            // the older importer keeps the last section too
            DATFileImportationOLD.DatCollection old = DATFileImportationOLD.ImportDATFile(file);
            // The older importer keys its sections by a Levels map; the Albacete entry, the file's
            // final section, holds exactly one polygon.
            Assert.Single(old.Where(kv => kv.Key.Levels.Values.Contains("Albacete")).Single().Value);
        }

        /// <summary>
        /// A hole line with no outer ring earlier in its section has nothing to attach to, so the
        /// import throws and its message names the INN tag.
        /// </summary>
        [Fact]
        public void DATFile_HoleBeforeItsOuterIsRefused()
        {
            string file = Write("bad.dat", ">INN;\"Spain\";\"Provincia\";\"Cádiz\"\n0,36\n1,36\n1,37\n", Encoding.GetEncoding("Windows-1252"));
            Exception e = Assert.ThrowsAny<Exception>(() => DATFileImportation.ImportCountryDATFile(file, false));
            Assert.Contains("INN", e.Message);
        }

        // T16: cells of 1 degree above the cut-off value become polygons
        [Fact]
        public void ESRIASCMatrix_CellsAboveTheCutoffBecomeAreas()
        {
            // 3 columns by 2 rows of 1-degree cells with the lower-left corner at (-10,40). The
            // first data row is the northern one, lat 41..42, and -9999 marks its missing cell.
            string file = Write("areas.asc",
                "ncols 3\nnrows 2\nxllcorner -10\nyllcorner 40\ncellsize 1\nNODATA_value -9999\n1 2 3\n4 5 -9999\n");
            ESRIASCMatrix.ESRIASCHeader header;
            // CheckESRIFile returns true and fills header when the header keywords are all
            // present.
            Assert.True(ESRIASCMatrix.CheckESRIFile(file, out header));
            ESRIASCMatrix grid = ESRIASCMatrix.ReadFromFile(file, false, false);
            bool allowCancel = false;
            // With cut-off 2.5, the cells 3, 4 and 5 are kept, while 1, 2 and the NODATA cell are
            // dropped. Three 1x1-degree cells give an area of about 3 square degrees; allowCancel
            // goes in by ref as false.
            List<ExPolygonF> areas = grid.GetAreas(2.5, false, ref allowCancel);
            // 3 (north-east), 4 and 5 (south-west and south-middle)
            Assert.Equal(3, Clipping.GetArea(areas), 2);   // the detected outlines sit a hair inside the cell edges
            // Every area must overlap the grid's extent, lon -10..-7 and lat 40..42.
            Assert.True(areas.All(a => CoordsRectangle.From(a).IntersectsWith(new CoordsRectangle(-10, -7, 42, 40))));
            // (-7.5, 41.5) falls in column 2 (lon -8..-7) of the northern row, whose value is 3.
            Assert.Equal(3, grid.getValueAtCoords(-7.5, 41.5));

            string bad = Write("notagrid.asc", "hello\nworld\n");
            // A file without a valid header throws instead of returning false.
            Exception e = Assert.ThrowsAny<Exception>(() => ESRIASCMatrix.CheckESRIFile(bad, out header));
            Assert.Contains("valid ESRI ASC format", e.Message);
        }

        // T15: 3 columns x 2 rows of 30' from lon 10, lat 40; the first data row is the northern one
        [Fact]
        public void ESRIASCIICache_ValuesAtCoordsAndCells()
        {
            // Cells of 0.5 degrees: the columns start at lon 10, 10.5 and 11. The northern row
            // (first data line) covers lat 40.5..41 and the southern row covers lat 40..40.5.
            string file = Write("grid.asc",
                "ncols 3\nnrows 2\nxllcorner 10\nyllcorner 40\ncellsize 0.5\nNODATA_value -9999\n1 2 3\n4 -9999 6.5\n");
            ESRIASCIICache grid = ESRIASCIICache.ReadFromFile(file, false, false);
            // (10.2, 40.7) lies in column 0 of the northern row, the file's first value, 1.
            Assert.Equal(1, grid.getValueAtCoords(10.2, 40.7));     // north-west
            // (11.3, 40.2) lies in column 2 of the southern row, the file's last value, 6.5.
            Assert.Equal(6.5, grid.getValueAtCoords(11.3, 40.2));   // south-east
            // getValueAtMatrixPos takes (row, column), with row 0 being the last data line of the
            // file.
            Assert.Equal(4, grid.getValueAtMatrixPos(0, 0));         // row 0 is the southern row
            Assert.Equal(3, grid.getValueAtMatrixPos(1, 2));
            // Longitude 9.9 is west of xllcorner 10, outside the grid, which gives NaN rather than
            // an exception.
            Assert.True(double.IsNaN(grid.getValueAtCoords(9.9, 40.2)));

            // a byte-order mark and no line end after the last value
            ESRIASCIICache marked = ESRIASCIICache.ReadFromFile(Write("bom.asc",
                "ncols 3\nnrows 2\nxllcorner 10\nyllcorner 40\ncellsize 0.5\nNODATA_value -9999\n1 2 3\n4 -9999 6.5", new UTF8Encoding(true)), false, false);
            // A BOM before "ncols" must not break the header, and the final token with no line end
            // after it must still be read.
            Assert.Equal(4, marked.getValueAtMatrixPos(0, 0));
            Assert.Equal(6.5, marked.getValueAtMatrixPos(0, 2));
            Assert.Equal(3, marked.getValueAtMatrixPos(1, 2));

            string bad = Write("bad.asc", "this is not a grid\n1 2 3\n");
            // Text without the grid header makes ReadFromFile throw.
            Assert.ThrowsAny<Exception>(() => ESRIASCIICache.ReadFromFile(bad, false, false));
        }
    }
}
