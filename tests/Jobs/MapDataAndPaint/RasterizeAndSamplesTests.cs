using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Jobs.MapDataAndPaint
{
    public class RasterizeAndSamplesTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mapdata_" + Guid.NewGuid().ToString("N"));

        public RasterizeAndSamplesTests()
        {
            Directory.CreateDirectory(folder);
        }

        // the habitat-areas database stays: AreasDBCache keeps the first one it opens for the whole test run
        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            Tests.LandWorld.DeleteAllButHabitatAreas(folder);
        }

        private MapProperties LandWorld()
        {
            return Tests.LandWorld.Create(folder);
        }

        private static List<PointF> Square(float x0, float y0, float x1, float y1)
        {
            return new List<PointF> { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) };
        }

        [Fact]
        public void T26_RasterizeMap_FallsBackToGDIAndGivesTheKm2OfALandSquare()
        {
            MapProperties mp = LandWorld();
            MapMacroOperationList map = new MapMacroOperationList();
            // edges in the middle of minutes 75 and 104: cells 76..103 inside, 75 and 104 crossed by the perimeter
            float a = 1 + 15.5f / 60, b = 1 + 44.5f / 60;
            var sq = Square(a, a, b, b);
            map.AddOp(new MapOperationReg(sq, OperationType.FillLand, new long[0], new List<ExPolygonF> { new ExPolygonF(sq) }));
            var cancel = new TaskUtils.ExternCancelation();

            GDIRasterizer rasterizer = new GDIRasterizer(map, mp, ref cancel);
            RasteredMapSparseMatrix raster;
            Dictionary<PolygonType, double> areas;
            bool fastModeUsed;
            Assert.True(rasterizer.RasterizeMap(null, out raster, out areas, true, out fastModeUsed));

            // the GL stand-in cannot render: the GDI+ path did the work
            Assert.True(fastModeUsed);
            // 30 x 30 minutes (lat and lon minutes 75..104 of degree 1), the crossed ones included
            // minutes 75..104 of degree 1 (lon 10875.., lat 5475..) are occupied, the crossed ones included; GDI+
            // engines may add one more pixel row/column on a polygon edge, nothing further out
            for (short lat = 5475; lat <= 5504; lat++)
                for (short lon = 10875; lon <= 10904; lon++)
                    Assert.True(raster.PointIsOccupiedL(lat, lon, PolygonType.LandSelection));
            Assert.InRange(raster.OccupiedCellsCount(), 900, 961);
            Assert.False(raster.PointIsOccupiedL(5472, 10890, PolygonType.LandSelection));
            Assert.False(raster.PointIsOccupiedL(5490, 10907, PolygonType.LandSelection));
            // km2 = sum over the occupied minutes of 1.852 km * (2 pi 6378.1 / 21600) km * cos(latitude of the minute)
            double expected = 0;
            for (short lat = 5400; lat < 5520; lat++)
                for (short lon = 10800; lon < 10920; lon++)
                    if (raster.PointIsOccupiedL(lat, lon, PolygonType.LandSelection))
                        expected += 1.852 * (6378.1 * 2 * Math.PI / 21600) * Math.Cos((lat - 5400) / 60.0 * Math.PI / 180);
            Assert.Equal(new[] { PolygonType.LandSelection }, areas.Keys.ToArray());
            Assert.Equal(expected, areas[PolygonType.LandSelection], 3);
        }

        [Fact]
        public void T26_CancelledRasterizationReportsCancelled()
        {
            MapProperties mp = LandWorld();
            MapMacroOperationList map = new MapMacroOperationList();
            var sq = Square(1, 1, 2, 2);
            map.AddOp(new MapOperationReg(sq, OperationType.FillLand, new long[0], new List<ExPolygonF> { new ExPolygonF(sq) }));
            var cancel = new TaskUtils.ExternCancelation();
            cancel.Cancel = true;

            GDIRasterizer rasterizer = new GDIRasterizer(map, mp, ref cancel);
            RasteredMapSparseMatrix raster;
            Assert.False(rasterizer.RasterizeMap(null, out raster, true));
            Assert.True(rasterizer.Canceled);
        }

        // HP raster cell lon 20..21, lat 30..31 at 1 px/minute: land in the southern half, sea elsewhere
        private static HPDegreeRasterCell HalfLandCell()
        {
            HPDegreeCellSparseMatrix m = new HPDegreeCellSparseMatrix(1);
            // the builder records every pixel, the default type included
            for (int row = 0; row < 60; row++)
                m.AddOccupiedRangeL(row, 0, 59, row < 30 ? PolygonType.Land : PolygonType.Sea);
            return new HPDegreeRasterCell(HPDegreeRasterCell.GetCellIDFromCoords(20.5, 30.5), PolygonType.Sea, false, m);
        }

        [Fact]
        public void T29_HalfLandCellGivesHabitatAtPointsAndKm2PerMinuteAndPacksBack()
        {
            HPDegreeRasterCell cell = HalfLandCell();
            Assert.Equal(PolygonType.Land, cell.GetPointTypeAt(20.5, 30.25));
            Assert.Equal(PolygonType.Sea, cell.GetPointTypeAt(20.5, 30.75));
            // minute (lon 200*60+30, lat 120*60+10): land only; 1.852 * (2 pi 6378.1 / 21600) * cos(30 + 10/60 deg)
            int lonM = 200 * 60 + 30, latM = 120 * 60 + 10;
            Dictionary<PolygonType, double> areas = cell.GetHabitatAreasAtMinuteCellM(lonM, latM);
            Assert.Equal(new[] { PolygonType.Land }, areas.Keys.ToArray());
            Assert.Equal(1.852 * (6378.1 * 2 * Math.PI / 21600) * Math.Cos((30 + 10 / 60.0) * Math.PI / 180), areas[PolygonType.Land], 6);
            Assert.Equal(new[] { PolygonType.Sea }, cell.GetHabitatsInMinuteM(lonM, 120 * 60 + 40).ToArray());

            HPDegreeRasterCell back = HPDegreeRasterCell.UnPack(cell.Pack());
            Assert.Equal(PolygonType.Land, back.GetPointTypeAt(20.5, 30.25));
            Assert.Equal(PolygonType.Sea, back.GetPointTypeAt(20.5, 30.75));
            // a point of another cell is refused
            Assert.ThrowsAny<Exception>(() => cell.GetPointTypeAt(22.5, 30.25));

            // a range over two earlier ones becomes one range: 0..30 is 31 pixels
            HPDegreeCellSparseMatrix m = new HPDegreeCellSparseMatrix(60);
            m.AddOccupiedRangeL(0, 0, 10, PolygonType.Land);
            m.AddOccupiedRangeL(0, 20, 30, PolygonType.Land);
            m.AddOccupiedRangeL(0, 5, 25, PolygonType.Land);
            Assert.Equal(31, m.GetHabitatPixelsAtMinuteCellM(0, 0, out int empty)[PolygonType.Land]);
        }

        [Fact]
        public void T31_SamplesAreValidOnlyWhereTheirHabitatLies()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = folder;
            ModestHighRasterizedDB hp = ModestHighRasterizedDB.CreateHPRasterDB(mp.HPRasterizedMapMatrix, 1);
            hp.InsertCell(HalfLandCell(), true);

            MapMacroOperationList map = new MapMacroOperationList();
            map.AddOp(new MapFillSampleOperation(new PointF(20.5f, 30.25f), new[] { PolygonType.LandSelection }, true, 100, true));
            map.AddOp(new MapFillSampleOperation(new PointF(20.5f, 30.75f), new[] { PolygonType.LandSelection }, true, 100, true));
            // a sample set by hand is not checked
            map.AddOp(new MapFillSampleOperation(new PointF(20.5f, 30.8f), new[] { PolygonType.LandSelection }, false, 100, true));

            int valid, invalid;
            Assert.True(new HighRasterizedChecksamples(mp).CheckSamples(map, out valid, out invalid, null));
            Assert.Equal(1, valid);
            Assert.Equal(1, invalid);

            // a sample in a cell the database does not hold cannot be checked
            bool valida;
            var lost = new MapFillSampleOperation(new PointF(-100.5f, -30.5f), new[] { PolygonType.LandSelection }, true, 100, true);
            Assert.False(new HighRasterizedChecksamples(mp.HPRasterizedMapMatrix, "1").CheckSample(lost, out valida));
            Assert.False(valida);
        }
    }
}
