/*
 * Runs round-trip and arithmetic checks on map data types: GeoObject3D packing, minute ranges and
 * zones, map operations in binary and XML form, dispersal variables, latitude-gradient richness
 * and rarity, the MapRaster polygon grid index, and BinaryMatrix. The tests build their inputs in
 * memory, except the grid-index test, which writes under a fresh temporary folder that it removes
 * in finally. The Samples helper turns points into a map of LandSelection sample operations, and
 * SpeciesMap fills a sparse minute raster with whole 1-degree cells. Expected values are derived
 * from the input numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ClipperLib;
using TorleNo;
using Xurxo;
using Xunit;

namespace Tests.Jobs.MapDataAndPaint
{
    public class DataTypesTests
    {
        [Fact]
        public void T28_GeoObject3DPacksAndUnpacksEqual()
        {
            GeoObject3D gob = new GeoObject3D("CellOb-3-4");
            gob.FillMode_Front = GOB3DFillMode.Filled;
            gob.FillMode_Back = GOB3DFillMode.Unfilled;
            gob.TransformedWorld = true;
            gob.m_VertexBuffer.m_nVertics = 3;
            // Three vertices as x, y, z triples: 9 floats, which are the 36 bytes in the size
            // check.
            gob.m_VertexBuffer.m_Positions = new float[] { 0, 0, 1, 2, 0, 1, 0, 2.5f, 1 };
            // One index buffer holding one triangle over the vertices 0, 1, 2.
            gob.m_IndexBuffer = new[] { new IndexBuffer(new[] { 0, 1, 2 }) { PrimitivesCount = 1 } };

            byte[] packed = GeoObject3dPack.Pack(gob);
            // 4+4 fill modes, 1+1 flags, 4+10 name, 4+4+9*4 vertices, 4 buffers + 4+4+4+3*4 buffer
            Assert.Equal(4 + 4 + 1 + 1 + 4 + 10 + 4 + 4 + 36 + 4 + 4 + 4 + 4 + 12, packed.Length);
            GeoObject3D back = GeoObject3dPack.UnPack(packed);
            Assert.True(GeoObject3dPack.TestEquals(gob, back));
            Assert.Equal("CellOb-3-4", back.m_Name);
            Assert.Equal(gob.m_VertexBuffer.m_Positions, back.m_VertexBuffer.m_Positions);
            Assert.Equal(new[] { 0, 1, 2 }, back.m_IndexBuffer[0].m_Indices);

            // a changed copy is told apart
            back.FillMode_Back = GOB3DFillMode.Filled;
            // For this difference TestEquals throws instead of returning false, hence ThrowsAny.
            Assert.ThrowsAny<Exception>(() => GeoObject3dPack.TestEquals(gob, back));
        }

        [Fact]
        public void T33_MinuteRangesIntersectJoinAndTouch()
        {
            ICoordsRange a = ICoordsRangeFactory.CoordsRangeObject(20, 10);   // given in any order
            ICoordsRange b = ICoordsRangeFactory.CoordsRangeObject(15, 30);
            // 10..20 and 15..30 share the minutes 15..20.
            ICoordsRange i = a.IntersectionWith(b);
            Assert.Equal(15, i.Init);
            Assert.Equal(20, i.End);
            // 21..25 shares no minute with 10..20, but it starts right after 20, so it is
            // contiguous; 22..25 leaves 21 uncovered and is not.
            Assert.Null(a.IntersectionWith(ICoordsRangeFactory.CoordsRangeObject(21, 25)));
            Assert.True(a.IsContiguousWith(ICoordsRangeFactory.CoordsRangeObject(21, 25)));
            Assert.False(a.IsContiguousWith(ICoordsRangeFactory.CoordsRangeObject(22, 25)));
            // The joined range runs from the smaller Init, 10, to the larger End, 30.
            ICoordsRange u = CoordsRange.AddRanges(a, b);
            Assert.Equal(10, u.Init);
            Assert.Equal(30, u.End);
            // a one-minute range is a point range
            ICoordsRange p = ICoordsRangeFactory.CoordsRangeObject(7, 7);
            Assert.IsType<CoordsPointRange>(p);
            Assert.True(p.Contains(7));
            Assert.False(p.Contains(8));
        }

        [Fact]
        public void T40_TextOperationCopiesCompareEqualAndFractionalSampleSizeSurvivesXML()
        {
            MapTextAddReg text = MapOperationReg.CreateTextOp(new[] { new PointF(1, 2) }, "Lynx", Color.Red.ToArgb(), new Font(FontFamily.GenericSansSerif, 12f));
            // copies through the binary and the XML formats hold equal fonts, not the same Font object
            Assert.True(text.IsEqualTo(MapOperationReg.UnPack(text.Pack())));
            // The XML copy must compare equal as well as the binary one.
            Assert.True(text.IsEqualTo(MapOperationReg.FromXML(text.ToXML())));
            MapTextAddReg other = MapOperationReg.CreateTextOp(new[] { new PointF(1, 2) }, "Lynx", Color.Red.ToArgb(), new Font(FontFamily.GenericSansSerif, 14f));
            // Only the font size differs, 14 against 12, and that alone makes the copies unequal.
            Assert.False(text.IsEqualTo(other));
            MapOperationReg placemark = MapOperationReg.CreatePlacemarkOp(new PointF(1, 2), 10, Color.Red.ToArgb());
            Assert.True(placemark.IsEqualTo(MapOperationReg.UnPack(placemark.Pack())));

            MapFillSampleOperation sample = new MapFillSampleOperation(new PointF(-3.5f, 40.25f), new[] { PolygonType.LandSelection }, false, 100, true);
            sample.Size = 1.5f;
            // A fractional size of 1.5 must survive XML without being rounded.
            Assert.Equal(1.5f, MapOperationReg.FromXML(sample.ToXML()).Size);
            // a node that is not an operation is refused
            Assert.ThrowsAny<Exception>(() => MapOperationReg.FromXML(new System.Xml.Linq.XElement("Other")));
        }

        private static MapMacroOperationList Samples(params PointF[] points)
        {
            var map = new MapMacroOperationList();
            foreach (var p in points)
                map.AddOp(new MapFillSampleOperation(p, new[] { PolygonType.LandSelection }, false, 100, true));
            return map;
        }

        [Fact]
        public void T38_DispersalVariablesGiveLatitudeLongitudeAndMeanDistance()
        {
            // The arguments are longitude then latitude, so each variable returns its own
            // coordinate.
            Assert.Equal(40.25, new LatitudinalDispersion().getValueAtCoords(-3.5, 40.25));
            Assert.Equal(-3.5, new LongitudinalDispersion().getValueAtCoords(-3.5, 40.25));

            // three occurrences on the equator one degree apart (1 degree = 6371 * pi / 180 km): mean distance to the two others
            MeanDistanceBetweenSamples md = new MeanDistanceBetweenSamples();
            Assert.False(md.IsLoaded());
            md.LoadVariable(Samples(new PointF(10.5f, 0), new PointF(11.5f, 0), new PointF(12.5f, 0)));
            double deg = 6371 * Math.PI / 180;
            // From 10.5 the others are 1 and 2 degrees away, so the mean is 1.5 * deg, about 166.8
            // km; from 11.5 both are 1 degree away, giving deg, about 111.2 km.
            Assert.Equal(deg * (0 + 1 + 2) / 2, md.getValueAtCoords(10.5, 0), 3);
            Assert.Equal(deg * (1 + 0 + 1) / 2, md.getValueAtCoords(11.5, 0), 3);
            // A position with no occurrence gives NaN.
            Assert.True(double.IsNaN(md.getValueAtCoords(50.5, 0)));
            // cell means are not supported by design
            Assert.ThrowsAny<Exception>(() => md.getMeanValueForCell(10, 1, 60));
        }

        /// <summary>
        /// For each lon, lat pair, 60 calls cover the cell: the first argument runs over (lat + 90)
        /// * 60 + 0..59 and the last two bound (lon + 180) * 60 .. + 59, so cell (0, 0) takes
        /// 5400..5459 and 10800..10859.
        /// </summary>
        private static MapaEspecies SpeciesMap(double aoo, params int[] degreeCells)
        {
            // degreeCells: pairs lon, lat of the 1-degree cells the species occupies
            RasteredMapSparseMatrix raster = new RasteredMapSparseMatrix();
            for (int k = 0; k < degreeCells.Length; k += 2)
                for (int lat = 0; lat < 60; lat++)
                    raster.AddOccupiedRangeL((short)((degreeCells[k + 1] + 90) * 60 + lat), (short)((degreeCells[k] + 180) * 60), (short)((degreeCells[k] + 180) * 60 + 59), PolygonType.Land);
            MapaEspecies mapa = new MapaEspecies();
            mapa.SetRasterData(raster);
            // AreaOcupada is the AOO that the rarity mean divides by.
            mapa.AreaOcupada = aoo;
            return mapa;
        }

        [Fact]
        public void T37_RichnessCountsSpeciesPerBandCell()
        {
            // 4 x 4 degrees in 2 x 2 degree boxes
            LatitudeGradientsAnalizer lg = new LatitudeGradientsAnalizer(2, 2, new CoordsRectangle(0d, 4d, 4d, 0d));
            Assert.True(lg.AddMapToLatGradients(SpeciesMap(100, 0, 0), PolygonType.Land));
            // The second species shares cell (0, 0) with the first and adds cell (3, 3), so the
            // south-west box counts 2 and the north-east box counts 1.
            Assert.True(lg.AddMapToLatGradients(SpeciesMap(400, 0, 0, 3, 3), PolygonType.Land));

            double[,] richness = lg.getRichnessMatrix();
            Assert.Equal(2, richness.GetLength(0));
            Assert.Equal(2, richness.GetLength(1));
            // counts, not 0/1: the south-west box holds both species, the north-east box one
            Assert.Equal(new[] { 0d, 0d, 1d, 2d }, richness.Cast<double>().OrderBy(v => v).ToArray());
            // The test takes row 0 as holding the two-species box and lets the column order go
            // either way; sw records which column it is.
            int sw = richness[0, 0] == 2 ? 0 : 1;
            Assert.Equal(2, richness[0, sw]);
            Assert.Equal(1, richness[1, 1 - sw]);
            // rarity: mean of 1/AOO of the species of the box
            Assert.Equal((1 / 100d + 1 / 400d) / 2, lg.getRarityMatrix()[0, sw], 9);
            // The per-band totals are compared in the orientation that sw picked.
            Assert.Equal(new[] { 2, 1 }, sw == 0 ? lg.getTotalSpeciesRichnessVector() : Enumerable.Reverse(lg.getTotalSpeciesRichnessVector()).ToArray());

            // a map outside the bounds changes nothing
            Assert.False(lg.AddMapToLatGradients(SpeciesMap(100, 20, 20), PolygonType.Land));
            // A box size of zero is refused.
            Assert.Throws<Exception>(() => new LatitudeGradientsAnalizer(0, 2));
        }

        [Fact]
        public void T46_GridIndexFindsThePolygonsOfACellAndReadsBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mapdata_mr_" + Guid.NewGuid().ToString("N"));
            try
            {
                // 100 x 100 units in 10 x 10 cells of 10 units
                MapRaster mr = new MapRaster(folder, 0, 0, 100, 100, 10, 10);
                var a = new List<IntPoint> { new IntPoint(5, 5), new IntPoint(15, 5), new IntPoint(15, 15) };
                var b = new List<IntPoint> { new IntPoint(75, 75), new IntPoint(85, 75), new IntPoint(85, 85) };
                // Only the returned file list is kept, to check that it holds one file in a Land
                // subfolder.
                List<string> files = mr.InsertPolygon(a, new IntPoint(5, 5), new IntPoint(15, 15), PolygonType.Land);
                mr.InsertPolygon(b, new IntPoint(75, 75), new IntPoint(85, 85), PolygonType.Land);
                mr.InsertPolygon(b, new IntPoint(75, 75), new IntPoint(85, 85), PolygonType.RiverLine);

                Assert.True(File.Exists(files.Single()));
                Assert.Equal(Path.Combine(folder, "Land", "0.dat"), Path.GetFullPath(files.Single()));
                // The box 0..9 only reaches polygon a, whose id is 0.
                Assert.Equal(new long[] { 0 }, mr.GetAffectedPolygons(new IntPoint(0, 0), new IntPoint(9, 9), PolygonType.Land).ToArray());
                // Ids follow insertion order across all types: b as Land is 1, and b as RiverLine
                // is 2. Each query returns only the type it asks for.
                Assert.Equal(new long[] { 1 }, mr.GetAffectedPolygons(new IntPoint(80, 80), new IntPoint(82, 82), PolygonType.Land).ToArray());
                Assert.Equal(new long[] { 2 }, mr.GetAffectedPolygons(new IntPoint(80, 80), new IntPoint(82, 82), PolygonType.RiverLine).ToArray());
                Assert.Empty(mr.GetAffectedPolygons(new IntPoint(80, 80), new IntPoint(82, 82), PolygonType.Lake));

                string index = Path.Combine(folder, "index.dat");
                // The index is saved with JFile and loaded back, and the reloaded index must give
                // the same answer.
                JFile.SaveObjectToFile(index, mr);
                MapRaster back = MapRaster.FileUnSerializeMapRaster(index);
                Assert.Equal(new long[] { 1 }, back.GetAffectedPolygons(new IntPoint(80, 80), new IntPoint(82, 82), PolygonType.Land).ToArray());

                // a file that is not a map raster index is refused
                JFile.SaveObjectToFile(index, new List<string> { "x" });
                // A file holding a List<string> instead of an index makes the load throw.
                Assert.ThrowsAny<Exception>(() => MapRaster.FileUnSerializeMapRaster(index));
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch { }
            }
        }

        [Fact]
        public void T47_MinuteZonesAndBitMatrices()
        {
            ZoneInMinuteCells z1 = new ZoneInMinuteCells(10, 20, 40, 30);
            ZoneInMinuteCells z2 = new ZoneInMinuteCells(15, 25, 50, 35);
            ZoneInMinuteCells inter = z1.IntersectionWith(z2);
            // The overlap keeps the larger of the first arguments and the smaller of the second,
            // 15..20, and the smaller of the third with the larger of the fourth, 40 and 35.
            Assert.True(inter.IsEqualTo(new ZoneInMinuteCells(15, 20, 40, 35)));
            // Width counts minutes inclusively: 20 - 15 + 1 = 6.
            Assert.Equal(6, inter.Width);
            // The zone starting at 21 lies wholly past 20, so the intersection is null.
            Assert.Null(z1.IntersectionWith(new ZoneInMinuteCells(21, 25, 40, 30)));
            int index = 0;
            // The index is passed by ref so the reader can advance it past the zone it reads.
            Assert.True(ZoneInMinuteCells.ReadZoneInMinuteCellsFromPack(z1.Pack(), ref index).IsEqualTo(z1));
            // a zone of second cells wider and taller than the minutes of the world keeps its size
            HPZoneInSecondCells hp = new HPZoneInSecondCells(0, 40000, 20000, 0);
            // Both counts are inclusive: 40000 - 0 + 1 and 20000 - 0 + 1.
            Assert.Equal(new[] { 40001, 20001 }, new[] { hp.Width, hp.Height });
            // -3.5 deg lon is minute (180 - 3.5) * 60 = 10590
            Assert.Equal(10590, CoordsUtils.CoordToLinearMinute(-3.5, CoordType.Longitude));
            // a quarter second west of 0 lies in the second before 180 * 3600
            Assert.Equal(180 * 3600 - 1, CoordsUtils.CoordToLinearSecond(-0.25 / 3600, CoordType.Longitude));

            // 4 rows by 6 columns: 24 cells.
            BinaryMatrix m = new BinaryMatrix(4, 6, 1.0);
            m.Set(0, 0);
            m.Set(3, 5);
            BinaryMatrix n = new BinaryMatrix(4, 6, 1.0);
            n.Set(1, 2);
            // The union of m's two cells and n's one distinct cell holds 3 true values.
            Assert.Equal(3, m.DoOrWith(n).CountNumTrueValues());
            // The inverse count of 24 - 2 = 22 shows that m still has only its own two cells after
            // DoOrWith.
            Assert.Equal(24 - 2, m.Inverse().CountNumTrueValues());
            BinaryMatrix back = BinaryMatrix.UnPack(m.Pack().ToArray());
            Assert.True(back[3, 5]);
            Assert.False(back[1, 2]);

            // twice the cell size: half the rows and columns; cell (1,2) holds the source cell (2,4)
            BinaryMatrix big = new BinaryMatrix(4, 6, 1.0);
            big.Set(2, 4);
            // Halving 4 x 6 gives 2 x 3, and source cell (2, 4) lands in (2 / 2, 4 / 2) = (1, 2).
            BinaryMatrix half = big.Rescale(2.0);
            Assert.Equal(2, half.RowCount);
            Assert.Equal(3, half.ColCount);
            Assert.True(half[1, 2]);
            Assert.Equal(1, half.CountNumTrueValues());
            // A zero row count throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new BinaryMatrix(0, 6, 1.0));
        }
    }
}
