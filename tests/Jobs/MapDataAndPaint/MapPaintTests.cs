/*
 * Drives MapPaint and related raster classes against a temporary data folder that holds only an
 * empty VisualData directory, or one hand-built LOD level where a test needs it. The tests check
 * the world projection and the transparency switch, how an operation list is replayed into clipped
 * fills and deleted samples, which tiles and big polygons a rectangle touches, and that samples
 * are painted onto an image at their pixel. Further classes check GLRasterWindow's tile region and
 * HighRasterMatrix's backup and preparation of the HP database. Each MapPaint is hosted by the
 * class's UserControl, which Dispose releases along with the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapDataAndPaint
{
    public class MapPaintTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mapdata_mp_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The host control for every MapPaint in this class; T44 sizes it to 360 x 180 so that one
        /// pixel covers one degree.
        /// </summary>
        private readonly UserControl glHost = new UserControl();

        public MapPaintTests()
        {
            // a data folder without tiles (no L* levels)
            Directory.CreateDirectory(Path.Combine(folder, "VisualData"));
        }

        public void Dispose()
        {
            glHost.Dispose();
            try { Directory.Delete(folder, true); } catch { }
        }

        private MapPaint NewMapPaint()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;
            // The MapPaint reads its tiles and levels from the test folder through DataFolder.
            return new MapPaint(glHost, mp);
        }

        private static List<PointF> Square(float x0, float y0, float x1, float y1)
        {
            // Corners go (x0,y0), (x1,y0), (x1,y1), (x0,y1), counterclockwise with y upward; the
            // first point is not repeated at the end.
            return new List<PointF> { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) };
        }

        [Fact]
        public void T42_BaseMapProjectionAndTransparencyAreSet()
        {
            MapPaint map = NewMapPaint();
            // north up: the world projection runs from -90 (down) to 90 (up)
            Assert.Equal(-90f, map.XuGL.OrthogonalDownClippingPlane);
            Assert.Equal(90f, map.XuGL.OrthogonalUpClippingPlane);

            using (PictureBox pb = new PictureBox())
            {
                // Turning transparency on clears the PictureBox background and sets the GL clear
                // colour's alpha to 0; turning it off restores SystemColors.Control and alpha 1.
                map.SetTransparency(true, pb);
                Assert.Equal(Color.Transparent.ToArgb(), pb.BackColor.ToArgb());
                Assert.Equal(0f, map.XuGL.ClearColor.Alpha);
                map.SetTransparency(false, pb);
                Assert.Equal(SystemColors.Control.ToArgb(), pb.BackColor.ToArgb());
                Assert.Equal(1f, map.XuGL.ClearColor.Alpha);
            }
        }

        [Fact]
        public void T43_PerformOperationListClipsFillsByRestoresDeletesSamplesAndKeepsFillsFromData()
        {
            MapPaint map = NewMapPaint();
            MapMacroOperationList ops = new MapMacroOperationList();
            var fill = Square(0, 0, 2, 2);
            // The fill carries its own ExPolygonF list, which the Restore below clips.
            ops.AddOp(new MapOperationReg(fill, OperationType.FillLand, new long[0], new List<ExPolygonF> { new ExPolygonF(fill) }));
            // restore the square 1..3: one 1 x 1 corner leaves the fill
            ops.AddOp(new MapOperationReg(Square(1, 1, 3, 3), OperationType.Restore));
            // This sample lies outside the DeleteSamples square 5..6 and stays; the next one, at
            // (5.5, 5.5), lies inside it and is marked Deleted.
            ops.AddOp(new MapFillSampleOperation(new PointF(0.5f, 0.5f), new[] { PolygonType.LandSelection }, false, 100, true));
            ops.AddOp(new MapFillSampleOperation(new PointF(5.5f, 5.5f), new[] { PolygonType.LandSelection }, false, 100, true));
            var delete = new MapOperationReg(Square(5, 5, 6, 6), OperationType.DeleteSamples);
            delete.Text = "11";
            ops.AddOp(delete);
            MapOperationReg fromData = new MapOperationReg();
            fromData.OperationType = OperationType.FillFromData;
            ops.AddOp(fromData);

            bool recheck = false;
            MapMacroOperationList done = map.PerformOperationList(ops, false, false, ref recheck, null);

            Assert.NotNull(done);
            // All six operations stay, in order: fill, restore, two samples, delete and the
            // FillFromData operation, which is the same object that was added.
            Assert.Equal(6, done.Count());
            // Area 3 is the 2 x 2 fill (4) less its 1 x 1 overlap with the restored square 1..3.
            Assert.Equal(3.0, Clipping.GetArea(done.getList()[0].ExPolygonList), 6);
            var samples = done.getList().OfType<MapFillSampleOperation>().ToList();
            Assert.False(samples[0].Deleted);
            Assert.True(samples[1].Deleted);
            Assert.Same(fromData, done.getList()[5]);
            // With a FillFromData operation in it, the list reports that it depends on map data.
            Assert.True(done.ContainsDependentMapData);

            // a fill of fewer than three distinct points cannot be performed: the list fails
            MapMacroOperationList bad = new MapMacroOperationList();
            // The two points (0,0) and (1,1) enclose no area, so the whole list yields null.
            bad.AddOp(new MapOperationReg(new List<PointF> { new PointF(0, 0), new PointF(1, 1) }, OperationType.FillLand));
            Assert.Null(map.PerformOperationList(bad, false, false, ref recheck, null));
        }

        [Fact]
        public void T45_AffectedTilesAndBigPolygonsOfARectangle()
        {
            // LOD 0 of the land layer: a 36 x 18 grid of 10-degree tiles with one big polygon over (1,1)-(5,5)
            string land = Path.Combine(folder, "VisualData", "L0", "Land");
            // The world extent -180..180 by -90..90 is split into 36 x 18 tiles of 10 degrees
            // each.
            FMapRaster2 raster = new FMapRaster2(land, -180, -90, 180, 90, 36, 18);
            // The first polygon inserted gets id 0; the big-polygon object expected below is
            // GOBNr0.gob.
            Assert.Equal(0L, raster.InsertPolygon(new PointF(1, 1), new PointF(5, 5)));
            // The raster is written before MapPaint is built, so the new instance finds exactly
            // one level.
            Xurxo.JFile.SaveObjectToFile(Path.Combine(land, "LODRaster.dat"), raster);
            MapPaint map = NewMapPaint();

            List<List<List<EditObject>>> affected = map.GetAffectedObjects(new PointF(2, 2), new PointF(3, 3));

            Assert.Single(affected);                         // one LOD level in the data folder
            // The result is indexed by level, then by habitat in MapPaint.Habitats order, and each
            // entry lists the objects touched.
            Assert.Equal(MapPaint.Habitats.Length, affected[0].Count);
            List<EditObject> landObjects = affected[0][Array.IndexOf(MapPaint.Habitats, "Land")];
            // tile column (2 + 180) / 10 = 18, row (2 + 90) / 10 = 9
            Assert.Equal(new[] { "CellOb-18-9.gob", "GOBNr0.gob" }, landObjects.Select(o => Path.GetFileName(o.FullPath)).ToArray());
            // The tile object is not a big polygon, while the GOB object is.
            Assert.Equal(new[] { false, true }, landObjects.Select(o => o.IsBigPg).ToArray());
            Assert.All(affected[0].Where((objs, i) => MapPaint.Habitats[i] != "Land"), objs => Assert.Empty(objs));
            // far from the big polygon only the tile is affected
            Assert.Single(map.GetAffectedObjects(new PointF(100, 50), new PointF(101, 51))[0][Array.IndexOf(MapPaint.Habitats, "Land")]);
        }

        [Fact]
        public void T44_SamplesAreDrawnOnTheImageAtTheirPixel()
        {
            glHost.Size = new Size(360, 180);   // 1 pixel per degree over the world
            MapPaint map = NewMapPaint();
            MapMacroOperationList ops = new MapMacroOperationList();
            ops.AddOp(new MapFillSampleOperation(new PointF(10.5f, 50.5f), new[] { PolygonType.LandSelection }, false, 1000, true));
            // a red placemark at lon -100, lat 0 (pixel 80, 90), its 16-pixel pin drawn above that point
            ops.AddOp(MapOperationReg.CreatePlacemarkOp(new PointF(-100, 0), 4500000f / 360, Color.Red.ToArgb()));

            using (PictureBox pb = new PictureBox())
            {
                // A white image the size of the host, so any drawn pixel stands out as non-white.
                Bitmap white = new Bitmap(360, 180);
                using (Graphics g = Graphics.FromImage(white))
                    g.Clear(Color.White);
                pb.Image = white;
                // The operations are painted onto pb.Image, which is read back as a Bitmap below.
                map.RenderMapOperationListOnImage(pb, ops);

                Bitmap result = (Bitmap)pb.Image;
                // lon 10.5 -> x 190; lat 50.5 -> y 180 - 140.5 = 39
                Color c = result.GetPixel(190, 39);
                Assert.NotEqual(Color.White.ToArgb(), c.ToArgb());
                // The sample mark is greener than it is red or blue.
                Assert.True(c.G > c.R && c.G > c.B);
                // Pixel (80, 80) is 10 pixels above the placemark point (80, 90), inside the pin
                // drawn above it, and is exactly red.
                Assert.Equal(Color.Red.ToArgb(), result.GetPixel(80, 80).ToArgb());
                // the south of the world stays white
                Assert.Equal(Color.White.ToArgb(), result.GetPixel(190, 150).ToArgb());
            }
        }
    }
}

namespace Tests.Jobs.MapDataAndPaint
{
    public class GLRasterWindowTests
    {
        [Fact]
        public void T27_TileRegionAndPolygonsArePrepared()
        {
            GLRasterWindow window = new GLRasterWindow("ogr2ogr");
            // one 1-degree tile at 60 pixels per degree, the way GDIRasterizer selects it
            window.SelectRegion(1, 2, 2, 1, 60);
            // The four arguments land on the clipping planes as left 1, up 2, right 2 and down 1.
            Assert.Equal(1f, window.XuGL.OrthogonalLeftClippingPlane);
            Assert.Equal(2f, window.XuGL.OrthogonalRightClippingPlane);
            Assert.Equal(2f, window.XuGL.OrthogonalUpClippingPlane);
            Assert.Equal(1f, window.XuGL.OrthogonalDownClippingPlane);
            var square = new List<PointF> { new PointF(1.2f, 1.2f), new PointF(1.8f, 1.2f), new PointF(1.8f, 1.8f), new PointF(1.2f, 1.8f) };
            IEnumerable<long> ids = window.FillSelectionPolygons(new List<ExPolygonF> { new ExPolygonF(square) }, Color.Red);
            // A square inside the tile yields at least one id from the fill.
            Assert.NotEmpty(ids);
        }
    }
}

namespace Tests.Jobs.MapDataAndPaint
{
    public class HighRasterMatrixTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mapdata_hr_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Releasing pooled connections first keeps an open handle on HP.db from blocking the
            // delete.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(folder, true); } catch { }
        }

        [Fact]
        public void T30_WorldRasterBacksUpAndPreparesTheDatabase()
        {
            Directory.CreateDirectory(Path.Combine(folder, "VisualData"));
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;
            string db = Path.Combine(folder, "HP.db");
            // An existing file at the database path, so the move to HP.db.bak can be checked by
            // its content.
            File.WriteAllText(db, "old");

            // the cells are rendered by GL only (no GDI+ path): what follows the hand-off is the renderer's, not tested here
            Record.Exception(() => HighRasterMatrix.RasterizeWorldMap(mp, 1, db, true, true, false, false, true));

            // up to the hand-off: the old file was backed up and a new HP database with 1 pixel per minute made
            Assert.Equal("old", File.ReadAllText(db + ".bak"));
            // Reopening the database from the file shows that the setting of 1 pixel per minute
            // was stored.
            ModestHighRasterizedDB hp = new ModestHighRasterizedDB(db);
            Assert.Equal(1, hp.GetPixelsPerMinute());
            // The new database holds no cell for the first world degree at (-179.5, -89.5).
            Assert.False(hp.CellExists(HPDegreeRasterCell.GetCellIDFromCoords(-179.5, -89.5)));
        }
    }
}
