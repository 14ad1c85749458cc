/*
 * Checks that one map layer survives binary packing and an XML round trip, and that packed data
 * claiming a newer class version is refused. It also checks that hull computations give the
 * expected areas and orphan points. MakeMap builds a layer holding a land fill, a sample and a
 * placemark, and AssertSameMap compares a loaded copy with it, operation by operation. The hull
 * tests run HullingTransform on maps holding only samples and compare areas in square degrees
 * through Clipping.GetArea.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using ModestRLib.Geometry;
using TorleNo;
using Xunit;

namespace Tests.Maps
{
    public class MapsMacroAndHullTests
    {
        // A map of Lynx pardinus: one land fill (the square 0..2 x 0..2), one sample and one placemark.
        private static CustomizableMapMacroOpList MakeMap(MapProperties mp)
        {
            var map = new CustomizableMapMacroOpList(mp);
            map.Name = "Lynx pardinus";
            map.ID = "lynx";
            var square = new List<PointF> { new PointF(0, 0), new PointF(2, 0), new PointF(2, 2), new PointF(0, 2) };
            map.AddOp(new MapOperationReg(square, OperationType.FillLand, new long[0], new List<ExPolygonF> { new ExPolygonF(square) }));
            // The sample is restricted to land selection and marked valid, which AssertSameMap
            // reads back through IsValid and GetValidHabitats.
            map.AddOp(new MapFillSampleOperation(new PointF(-3.5f, 40.25f), new[] { PolygonType.LandSelection }, false, 100, true));
            // The placemark holds one point and an ARGB colour, compared below as UserSeleccion
            // and Color.
            map.AddOp(MapOperationReg.CreatePlacemarkOp(new PointF(1, 2), 10, Color.Red.ToArgb()));
            return map;
        }

        private static void AssertSameMap(CustomizableMapMacroOpList map, CustomizableMapMacroOpList back)
        {
            Assert.Equal("Lynx pardinus", back.Name);
            Assert.Equal("lynx", back.ID);
            // UniqueID must survive loading, so a loaded map keeps the same identity as the saved
            // one.
            Assert.Equal(map.UniqueID, back.UniqueID);
            Assert.Equal(3, back.getList().Count);
            // IsEqualTo compares the fill and the sample by content; the placemark is checked
            // field by field instead.
            Assert.True(map.getList()[0].IsEqualTo(back.getList()[0]));
            Assert.True(map.getList()[1].IsEqualTo(back.getList()[1]));
            var sample = Assert.IsType<MapFillSampleOperation>(back.getList()[1]);
            Assert.Equal(new PointF(-3.5f, 40.25f), sample.PointSampleF);
            Assert.True(sample.IsValid);
            var placemark = back.getList()[2];
            Assert.Equal(OperationType.Point, placemark.OperationType);
            Assert.Equal(new PointF(1, 2), placemark.UserSeleccion.Single());
            Assert.Equal(Color.Red.ToArgb(), placemark.Color);
            Assert.Equal(new[] { PolygonType.LandSelection }, back.GetValidHabitats(true).ToArray());
        }

        [Fact]
        public void PackedMapUnpacksEqual()
        {
            var mp = new MapProperties();
            var map = MakeMap(mp);

            byte[] packed = map.Pack();
            var back = CustomizableMapMacroOpList.UnPack(packed, mp);

            AssertSameMap(map, back);
            // Packing the loaded map again gives the same bytes, so nothing is lost or reordered
            // between Pack and UnPack.
            Assert.Equal(packed, back.Pack());
        }

        [Fact]
        public void MapXMLRoundTripKeepsOperationsAndProperties()
        {
            var mp = new MapProperties();
            var map = MakeMap(mp);

            string xml = map.ToString();
            // FromString parses the XML that ToString produced.
            var back = CustomizableMapMacroOpList.FromString(xml, mp);

            AssertSameMap(map, back);
        }

        [Fact]
        public void PackedDataOfANewerClassVersionIsRefused()
        {
            var mp = new MapProperties();
            var map = MakeMap(mp);
            byte[] packed = map.Pack();
            // the base list is followed by the tag string (int length + 26 chars), the format version
            // and the class version
            var baseList = new MapMacroOperationList();
            baseList.AddOpList(map.getList());
            // The offset counts each character of the tag as one byte; packing the operations
            // alone gives the length of the leading part.
            int classVersionPos = baseList.Pack().Length + 4 + "CustomizableMapMacroOpList".Length + 4;
            // Confirms that the offset really lands on the class version, currently 1, before
            // changing it.
            Assert.Equal(1, System.BitConverter.ToInt32(packed, classVersionPos));
            // Setting the low byte to 2 turns the stored version into 2, newer than the reader
            // handles.
            packed[classVersionPos] = 2;

            // UnPack must throw this specific exception, not just any failure.
            Assert.Throws<ModestRMapNewerFileFormat>(() => CustomizableMapMacroOpList.UnPack(packed, mp));
        }

        private static MapMacroOperationList SamplesMap(params PointF[] points)
        {
            var map = new MapMacroOperationList();
            foreach (var p in points)
                map.AddOp(new MapFillSampleOperation(p, new[] { PolygonType.LandSelection }, false, 100, true));
            return map;
        }

        /// <summary>
        /// Runs the hull on samples only (areas excluded) with the given mode and alpha, asserts
        /// that it reports success, and returns the hull with the points left outside it in
        /// orphans.
        /// </summary>
        private static List<ExPolygonF> Hull(MapMacroOperationList map, EOOCalculationMode mode, double alpha, out List<PointF> orphans)
        {
            var options = new HullingOptions();
            options.HullMode = mode;
            options.IncludeSamples = true;
            options.IncludeAreas = false;
            options.AlphaValue = alpha;
            var cancel = new TaskUtils.ExternCancelation();
            List<ExPolygonF> hull;
            Assert.True(HullingTransform.CalculateHullForMapCancelable(map, options, out hull, out orphans, false, ref cancel));
            return hull;
        }

        [Fact]
        public void ConvexHullAreaOfARectangleWithAnInnerPoint()
        {
            // rectangle 4 x 3 degrees; (2,1) lies inside
            var map = SamplesMap(new PointF(0, 0), new PointF(4, 0), new PointF(4, 3), new PointF(0, 3), new PointF(2, 1));
            List<PointF> orphans;
            var hull = Hull(map, EOOCalculationMode.ConvexHull, 0, out orphans);
            // 4 × 3 = 12 square degrees; the inner point (2,1) does not change the convex hull.
            Assert.Equal(12.0, Clipping.GetArea(hull), 6);
        }

        [Fact]
        public void AlphaHullLeavesOutTheFarPointUnlessAlphaIsLarge()
        {
            // square 0..2 with its centre: 4 triangles (sides 2, spokes sqrt 2); the far point (10,1)
            // adds the triangle (2,0),(2,2),(10,1) with two sides sqrt 65.
            // mean side = (4*2 + 4*sqrt2 + 2*sqrt65) / 10 = 2.978; alpha 2 -> limit 5.96 < 8.06
            var map = SamplesMap(new PointF(0, 0), new PointF(2, 0), new PointF(2, 2), new PointF(0, 2), new PointF(1, 1), new PointF(10, 1));
            List<PointF> orphans;

            // Each long side of the far triangle, about 8.06, is above the 5.96 limit, so that
            // triangle is dropped. The four inner triangles remain, making the 2x2 square of area
            // 4, and (10,1) is left as an orphan.
            var hull = Hull(map, EOOCalculationMode.ConcaveHull, 2, out orphans);
            Assert.Equal(4.0, Clipping.GetArea(hull), 6);
            Assert.Equal(new[] { new PointF(10, 1) }, orphans.ToArray());

            // alpha 3 -> limit 8.93: the far triangle (base 2, height 8) stays: 4 + 8
            hull = Hull(map, EOOCalculationMode.ConcaveHull, 3, out orphans);
            // 8.06 is under the 8.93 limit, so the far triangle of area ½·2·8 = 8 joins the
            // square.
            Assert.Equal(12.0, Clipping.GetArea(hull), 6);
            Assert.Empty(orphans);
        }

        [Fact]
        public void ConvexHullOfARangeAcrossTheAntimeridianIsSplitAt180()
        {
            // land at lon 170..180 and -180..-170, lat 0..10 (first and last minute rows of each block)
            var raster = new RasteredMapSparseMatrix();
            // Rows are (lat + 90)·60, so 90·60 is lat 0 and 100·60 - 1 is the last minute row
            // below lat 10.
            foreach (short lat in new short[] { 90 * 60, 100 * 60 - 1 })
            {
                // Columns are (lon + 180)·60: 350·60 .. 360·60-1 is lon 170..180, and 0 .. 10·60-1
                // is lon -180..-170.
                raster.AddOccupiedRangeL(lat, (short)(350 * 60), (short)(360 * 60 - 1), PolygonType.Land);
                raster.AddOccupiedRangeL(lat, 0, (short)(10 * 60 - 1), PolygonType.Land);
            }

            // The occupied cells touch both ends of the column range, so the hull has to treat the
            // two blocks as one range across 180.
            var hull = raster.GetContainingConvexHull();

            // across the antimeridian: 20 x 10 degrees (not 360 x 10), in two pieces of 10 x 10
            Assert.Equal(2, hull.Count);
            // Each piece is 10 × 10 = 100 square degrees; together they make 200.
            Assert.Equal(100.0, Clipping.GetArea(new List<ExPolygonF> { hull[0] }), 3);
            Assert.Equal(200.0, Clipping.GetArea(hull), 3);
        }

        [Fact]
        public void EndemicRectangleLimitsCompareWidthWithWidth()
        {
            // lon 0..10 on the equator: 10 * pi/180 * 6371 = 1111.9 km wide; lat 0..1: 111.2 km high
            Assert.True(DatosMapaEspecies.IsLimitedToRect(0, 1, 0, 10, 1200, 200));
            // With the limits swapped, the 1111.9 km width exceeds 200, so the result is false.
            Assert.False(DatosMapaEspecies.IsLimitedToRect(0, 1, 0, 10, 200, 1200));
        }
    }
}
