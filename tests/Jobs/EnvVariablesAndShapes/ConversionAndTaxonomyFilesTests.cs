/*
 * Runs three file jobs inside a temporary folder that each test instance creates and Dispose
 * deletes, ignoring any failure to delete. The first turns a KML polygon into a shapefile and back
 * through the external ogr2ogr program, which must be reachable under that name. The second
 * browses a taxonomy in a small SQLite database laid out with the ITIS table and column names.
 * MakeItisDb has to run before ITISDBAccess opens the file, since it creates both tables the
 * queries read. The third saves a map picture under a species name.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using ModestRLib;
using ModestRLib.Dialogs;
using ModestRLib.Geometry;
using ModestRLib.ITIS;
using ModestRLib.Shapefile;
using TorleNo;
using Xunit;

namespace Tests.Jobs.EnvVariablesAndShapes
{
    /// <summary>Jobs L41 (KML <-> shapefile with ogr2ogr), L45 (ITIS database), L46 (map picture saved into a folder).</summary>
    public class ConversionAndTaxonomyFilesTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives every instance its own folder, so tests and repeated runs do
        /// not share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "envvars_files_" + Guid.NewGuid().ToString("N"));

        public ConversionAndTaxonomyFilesTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// Any error is swallowed, so a folder that cannot be removed does not turn into a test
        /// failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Fact]
        public void L41_KmlPolygonConvertedToShapefileAndBack()
        {
            // a 2 x 3 degree rectangle: area 6 square degrees
            string kml = Path.Combine(dir, "in.kml");
            // Coordinates are lon,lat pairs, and the ring repeats its first vertex to close.
            File.WriteAllText(kml, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><name>A</name>" +
                "<Polygon><outerBoundaryIs><LinearRing><coordinates>1,1 3,1 3,4 1,4 1,1</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark></Document></kml>");
            string shp = Path.Combine(dir, "out.shp");
            TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
            string err;

            // The error text is the assert message, so a failed ogr2ogr run shows why.
            Assert.True(KMLUtils.ConvertKMLToShapeFile(null, kml, shp, "ogr2ogr", ref cancel, out err, false, false), err);

            new ShapeFile(shp).GetPointsPolys(out List<Point3D> points, out List<ExPolygonF> polys);
            // Only a polygon was written, so no point features come back, and the area must
            // survive the conversion to 6 places.
            Assert.Empty(points);
            Assert.Equal(6, Clipping.GetArea(polys), 6);

            string back = Path.Combine(dir, "back.kml");
            // Only the presence of a coordinates element is checked, not the coordinate values.
            Assert.True(KMLUtils.ConvertShapeFileToKML(null, shp, back, "ogr2ogr", 0, System.Text.Encoding.UTF8, "", false, false));
            Assert.Contains("<coordinates>", File.ReadAllText(back));

            // a file that is not there: ogr2ogr fails and the error is returned
            Assert.False(KMLUtils.ConvertKMLToShapeFile(null, Path.Combine(dir, "none.kml"), Path.Combine(dir, "none.shp"), "ogr2ogr", ref cancel, out err, false, false));
            Assert.NotEqual("", err);
        }

        // Animalia > Chordata > Actinopterygii > Salmoniformes > Salmonidae > Salmoninae (subfamily) > Salmo > Salmo trutta
        private string MakeItisDb()
        {
            string db = Path.Combine(dir, "itis.sqlite");
            using (SQLiteConnection c = new SQLiteConnection("data source=" + db))
            {
                c.Open();
                string sql = "CREATE TABLE taxon_unit_types(kingdom_id INTEGER, rank_id INTEGER, rank_name TEXT);" +
                    "CREATE TABLE taxonomic_units(tsn INTEGER, parent_tsn INTEGER, complete_name TEXT, kingdom_id INTEGER, rank_id INTEGER, name_usage TEXT, credibility_rtng TEXT);" +
                    "INSERT INTO taxon_unit_types VALUES (5,10,'Kingdom'),(5,30,'Phylum'),(5,60,'Class'),(5,100,'Order'),(5,140,'Family'),(5,150,'Subfamily'),(5,180,'Genus'),(5,220,'Species');";
                var rows = new[] { "1,0,'Animalia',10", "2,1,'Chordata',30", "3,2,'Actinopterygii',60", "4,3,'Salmoniformes',100", "5,4,'Salmonidae',140",
                    "6,5,'Salmoninae',150", "7,6,'Salmo',180", "8,7,'Salmo trutta',220" };
                foreach (string r in rows)
                {
                    // Each row is tsn, parent tsn, quoted name and rank id; the names hold no
                    // comma, so splitting on commas is enough, and p[2] keeps its quotes ready for
                    // SQL.
                    string[] p = r.Split(',');
                    // Every row gets kingdom 5, matching the rank table, and is marked valid.
                    sql += "INSERT INTO taxonomic_units VALUES (" + p[0] + "," + p[1] + "," + p[2] + ",5," + p[3] + ",'valid','TWG standards met');";
                }
                // an invalid name of the genus is not listed
                sql += "INSERT INTO taxonomic_units VALUES (9,7,'Salmo fario',5,220,'invalid','TWG standards met');";
                // All statements run as one batch, and the using block closes the connection
                // before ITISDBAccess opens the file.
                using (SQLiteCommand cmd = new SQLiteCommand(sql, c)) cmd.ExecuteNonQuery();
            }
            return db;
        }

        [Fact]
        public void L45_ItisTaxonomyIsBrowsedSkippingIntermediateRanks()
        {
            ITISDBAccess itis = new ITISDBAccess(MakeItisDb());

            // The name is given in lower case and still finds tsn 8.
            Assert.Equal(8, itis.TaxonID("salmo trutta"));
            Assert.Equal("Salmonidae", itis.TaxonName(5));
            Assert.Equal("Subfamily", itis.TaxonRankName(6));
            // from the family the next ModestR level is the genus, found below the subfamily
            ITISTaxonRecord genus = Assert.Single(itis.GetNextLevel(5, TaxonomyLevel.Family));
            Assert.Equal("Salmo", genus.Name);
            Assert.Equal(6, genus.ITIS_ParentTsn);
            // Only the valid species is listed under genus 7.
            Assert.Equal(new[] { "Salmo trutta" }, itis.GetNextLevel(7, TaxonomyLevel.Genus).Select(r => r.Name));
            Assert.Equal("Animalia", Assert.Single(itis.GetKingdoms()).Name);

            Taxonomia t = itis.GetUpperLevels(8, TaxonomyLevel.Species);
            // The Taxonomia form holds only its named ranks, so kingdom, phylum and subfamily are
            // absent from it.
            Assert.Equal(new[] { "Actinopterygii", "Salmoniformes", "Salmonidae", "Salmo", "Salmo trutta" }, new[] { t.Clase, t.Orden, t.Familia, t.Genero, t.Especie });
            // The record form lists every ancestor from the kingdom down, subfamily included, and
            // leaves out the taxon itself.
            Assert.Equal(new[] { "Animalia", "Chordata", "Actinopterygii", "Salmoniformes", "Salmonidae", "Salmoninae", "Salmo" },
                itis.GetUpperLevels(new ITISTaxonRecord { ITIS_Tsn = 8, ITIS_ParentTsn = 7 }).Select(r => r.Name));
            // An unknown name gives -1 rather than an exception.
            Assert.Equal(-1, itis.TaxonID("Homo sapiens"));
        }

        [Fact]
        public void L45_AFileWithoutTheItisTableIsRejected()
        {
            string db = Path.Combine(dir, "other.sqlite");
            using (SQLiteConnection c = new SQLiteConnection("data source=" + db))
            {
                c.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE t(a INTEGER)", c)) cmd.ExecuteNonQuery();
            }
            // The file is a working SQLite database without the expected tables, so the check
            // fails and the constructor is expected to throw.
            Assert.False(ITISDBAccess.CheckIsITISDB(db, false));
            Assert.ThrowsAny<Exception>(() => new ITISDBAccess(db));
        }

        [Fact]
        public void L46_MapPictureSavedIntoAFolderUnderTheSpeciesName()
        {
            Bitmap picture = new Bitmap(20, 10);
            // A solid red fill lets the pixel colours be checked after saving.
            using (Graphics g = Graphics.FromImage(picture)) g.Clear(Color.Red);
            string folder = dir;
            Taxonomia species = new Taxonomia();
            species.Especie = "Salmo trutta";

            // folder is passed by ref, so a call could change it; both files are then looked for
            // in dir.
            Assert.True(MapScreenShoot.SaveMapScreenShoot(picture, species, true, ref folder, ExportMapAsImageOptionsForm.ImageFormat.BMP, 90));
            Assert.True(MapScreenShoot.SaveMapScreenShoot(picture, null, true, ref folder, ExportMapAsImageOptionsForm.ImageFormat.JPEG, 90));

            // Each Bitmap is disposed before Dispose deletes the folder, since an open Bitmap
            // keeps its file locked. BMP is lossless and is matched exactly, while lossy JPEG is
            // checked by channel thresholds.
            using (Bitmap bmp = new Bitmap(Path.Combine(dir, "Salmo trutta.bmp")))
            {
                Assert.Equal(new Size(20, 10), bmp.Size);
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(5, 5).ToArgb());
            }
            // without a taxonomy the file is named after a placeholder species
            using (Bitmap jpg = new Bitmap(Path.Combine(dir, "Species_1.jpg")))
                Assert.True(jpg.GetPixel(10, 5).R > 200 && jpg.GetPixel(10, 5).G < 60);
        }
    }
}
