/*
 * Writes points and polygons to shapefiles with ExportShapeFileUtils, reads them back through
 * ShapeFile and checks geometry, attributes, attribute filters and reprojection. Each instance
 * writes into its own temporary folder, which the constructor makes and Dispose deletes, ignoring
 * any failure to delete. Geometry is compared as sorted coordinate sets, so point order, ring
 * start and ring direction do not matter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ModestRLib.Geometry;
using ModestRLib.Shapefile;
using TorleNo;
using Xunit;

namespace Tests.Stubs
{
    /// <summary>Shapefiles written by ExportShapeFileUtils/ShapeProxyMap and read by ShapeFile, over the
    /// DotSpatial replacement (NetTopologySuite shapefile I/O).</summary>
    public class StubsShapefileTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "stubsshp" + Guid.NewGuid().ToString("N"));

        public StubsShapefileTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        private static ExPolygonF SquareWithHole()
        {
            // The outer square, -5..5 by 40..50, has area 100, and the hole, -1..1 by 44..46, has
            // area 4, so the area read back should be 96.
            var p = new ExPolygonF(new List<PointF> { new PointF(-5, 40), new PointF(5, 40), new PointF(5, 50), new PointF(-5, 50) });
            p.holes = new List<List<PointF>> { new List<PointF> { new PointF(-1, 44), new PointF(-1, 46), new PointF(1, 46), new PointF(1, 44) } };
            return p;
        }

        [Fact]
        public void WrittenPointsAndPolygonWithHoleAreReadBack()
        {
            var points = new List<Point3D> { new Point3D(-3.5, 42.25, 0), new Point3D(2.125, 48.5, 0) };
            var geo = new MultiGeometryList(new List<ExPolygonF> { SquareWithHole() }, points, "Salmo trutta");
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(Path.Combine(dir, "map.shp"), "Species", new List<MultiGeometryList> { geo });

            // points and polygons go to two files (ShapeProxyMap.SaveToFile)
            var pointsFile = new ShapeFile(Path.Combine(dir, "map_occurrences.shp"));
            pointsFile.GetPointsPolys(out List<Point3D> readPoints, out List<ExPolygonF> noPolys);
            Assert.Empty(noPolys);
            // Only X and Y are compared, sorted as tuples, so the order of the points read back
            // and their Z values are not checked.
            Assert.Equal(points.Select(p => (p.X, p.Y)).OrderBy(p => p), readPoints.Select(p => (p.X, p.Y)).OrderBy(p => p));
            // The field named in the save call carries the name that was given to
            // MultiGeometryList.
            Assert.Contains("Salmo trutta", pointsFile.GetShapeSchema()["Species"]);

            var polyFile = new ShapeFile(Path.Combine(dir, "map_shapes.shp"));
            Assert.True(polyFile.ContainsPolys());
            polyFile.GetPointsPolys(out List<Point3D> noPoints, out List<ExPolygonF> polys);
            Assert.Empty(noPoints);
            var poly = Assert.Single(polys);
            // Distinct drops the repeated closing vertex that a written ring may carry, and
            // sorting takes start point and direction out of the comparison.
            Assert.Equal(SquareWithHole().outer.OrderBy(p => p.X).ThenBy(p => p.Y), poly.outer.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y));
            var hole = Assert.Single(poly.holes);
            Assert.Equal(SquareWithHole().holes[0].OrderBy(p => p.X).ThenBy(p => p.Y), hole.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y));
            // 100 - 4 = 96 confirms that the hole was read as a hole and not as a second outer
            // ring.
            Assert.Equal(96, Clipping.GetArea(polys), 6);
        }

        [Fact]
        public void FilterByAttributeKeepsOnlyMatchingShapes()
        {
            var geos = new List<MultiGeometryList>
            {
                new MultiGeometryList(new List<ExPolygonF> { SquareWithHole() }, "A"),
                new MultiGeometryList(new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(10, 0), new PointF(12, 0), new PointF(12, 2), new PointF(10, 2) }) }, "B"),
            };
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(Path.Combine(dir, "two.shp"), "Name", geos);
            var shp = new ShapeFile(Path.Combine(dir, "two.shp"));
            // Only record B, a 2 x 2 square, passes the filter, so the area is 4.
            Assert.True(shp.SetFilter("[Name]='B'"));
            shp.GetPointsPolys(out List<Point3D> pts, out List<ExPolygonF> polys);
            Assert.Equal(4, Clipping.GetArea(polys), 6);
            // A fresh reader is used for the second filter, and since no record has Name C,
            // SetFilter returns false.
            Assert.False(new ShapeFile(Path.Combine(dir, "two.shp")).SetFilter("[Name]='C'"));
        }

        [Fact]
        public void ProjectedShapefileIsReprojectedToWgs84()
        {
            // a point on the central meridian of UTM zone 30N at latitude 42: northing = 0.9996 x meridian arc
            // of 42 degrees on WGS 84 (4649776.22 m, computed independently by numeric integration)
            var geo = new MultiGeometryList(null, new List<Point3D> { new Point3D(500000, 4649776.2248, 0) }, "utm");
            // The saved geometry has no polygons, only the single projected point.
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(Path.Combine(dir, "utm.shp"), "Name", new List<MultiGeometryList> { geo });
            // The .prj is written after saving, so the reader takes the data as UTM zone 30N with
            // central meridian -3.
            File.WriteAllText(Path.Combine(dir, "utm.prj"),
                "PROJCS[\"WGS_1984_UTM_Zone_30N\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]]," +
                "PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0]," +
                "PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",-3.0],PARAMETER[\"Scale_Factor\",0.9996]," +
                "PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]");
            new ShapeFile(Path.Combine(dir, "utm.shp")).GetPointsPolys(out List<Point3D> pts, out List<ExPolygonF> polys);
            var p = Assert.Single(pts);
            // Easting 500000 equals the false easting, so the point lies on the central meridian
            // at longitude -3.
            Assert.Equal(-3, p.X, 6);
            Assert.Equal(42, p.Y, 6);
        }
    }
}
