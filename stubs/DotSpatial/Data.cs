// Stands for: DotSpatial.Data (FeatureSet/IFeatureSet, Feature/IFeature, FeatureType), only the members
// the code calls: open a shapefile (.shp with its .dbf attributes and .prj), reproject to WGS84, select by
// attribute expression, read features; create a feature set, add features and attribute columns, save it
// as .shp/.shx/.dbf/.prj. Reading and writing are handed on to NetTopologySuite.IO.Esri.Shapefile,
// reprojection to ProjNET.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DotSpatial.Projections;
using DotSpatial.Topology;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using ProjNet.CoordinateSystems.Transformations;
using Nts = NetTopologySuite.Geometries;

namespace DotSpatial.Data
{
    public enum FeatureType { Unspecified, Point, Line, Polygon, MultiPoint }

    public interface IFeature
    {
        FeatureType FeatureType { get; }
        IList<Coordinate> Coordinates { get; }
        IBasicGeometry BasicGeometry { get; }
        DataRow DataRow { get; }
        double Area();
    }

    public class Feature : IFeature
    {
        private readonly BasicGeometry geometry;

        public Feature(IBasicGeometry geometry)
        {
            // Only this file's BasicGeometry subclasses are accepted, and any other IBasicGeometry
            // fails this cast with an InvalidCastException, unlike DotSpatial's Feature, which
            // accepts any geometry.
            this.geometry = (BasicGeometry)geometry;
        }

        public FeatureType FeatureType
        {
            get
            {
                if (geometry is Topology.Point) return FeatureType.Point;
                if (geometry is Polygon || geometry is MultiPolygon) return FeatureType.Polygon;
                OtherGeometry o = geometry as OtherGeometry;
                return o != null && o.IsMultiPoint ? FeatureType.MultiPoint : (o != null ? FeatureType.Line : FeatureType.Unspecified);
            }
        }

        public IList<Coordinate> Coordinates { get { return geometry.AllCoordinates().ToList(); } }

        public IBasicGeometry BasicGeometry { get { return geometry; } }

        public DataRow DataRow { get; internal set; }

        /// <summary>Area of a polygon or multipolygon (holes subtracted); 0 for other shapes.</summary>
        public double Area()
        {
            if (geometry is Polygon) return ((Polygon)geometry).Area;
            if (geometry is MultiPolygon) return ((MultiPolygon)geometry).Area;
            return 0;
        }
    }

    public interface IFeatureSet
    {
        ProjectionInfo Projection { get; set; }
        DataTable DataTable { get; }
        IList<IFeature> Features { get; }
        void Reproject(ProjectionInfo target);
        DataColumn[] GetColumns();
        List<IFeature> SelectByAttribute(string filterExpression);
        IFeature AddFeature(IBasicGeometry geometry);
        IFeature AddFeature(IFeature feature);
        void SaveAs(string fileName, bool overwrite);
    }

    public class FeatureSet : IFeatureSet
    {
        private readonly FeatureType featureType;
        private readonly List<IFeature> features = new List<IFeature>();
        private readonly DataTable dataTable = new DataTable();

        public FeatureSet(FeatureType featureType)
        {
            this.featureType = featureType;
        }

        public ProjectionInfo Projection { get; set; }

        public DataTable DataTable { get { return dataTable; } }

        /// <summary>
        /// The list is read-only in this stub, unlike DotSpatial, whose feature list can be added
        /// to directly. New features must go through AddFeature, which also creates their attribute
        /// row in dataTable.
        /// </summary>
        public IList<IFeature> Features { get { return features.AsReadOnly(); } }

        /// <summary>Opens a shapefile: geometries from the .shp, attributes from the .dbf, coordinate system
        /// from the .prj (geographic WGS 84 when there is no .prj).</summary>
        public static IFeatureSet Open(string fileName)
        {
            FeatureSet fs;
            // a record whose polygon is not valid (e.g. of zero area) is skipped with its attributes
            using (var reader = Shapefile.OpenRead(fileName, new ShapefileReaderOptions { GeometryBuilderMode = GeometryBuilderMode.SkipInvalidShapes }))
            {
                FeatureType type;
                switch (reader.ShapeType)
                {
                    case ShapeType.Point: case ShapeType.PointM: case ShapeType.PointZM: type = FeatureType.Point; break;
                    case ShapeType.Polygon: case ShapeType.PolygonM: case ShapeType.PolygonZM: type = FeatureType.Polygon; break;
                    case ShapeType.MultiPoint: case ShapeType.MultiPointM: case ShapeType.MultiPointZM: type = FeatureType.MultiPoint; break;
                    case ShapeType.PolyLine: case ShapeType.PolyLineM: case ShapeType.PolyLineZM: type = FeatureType.Line; break;
                    default: type = FeatureType.Unspecified; break;
                }
                fs = new FeatureSet(type);
                foreach (var field in reader.Fields)
                    fs.dataTable.Columns.Add(field.Name, ColumnType(field));
                string prj = Path.ChangeExtension(fileName, ".prj");
                fs.Projection = File.Exists(prj) && File.ReadAllText(prj).Trim().Length > 0
                    ? new ProjectionInfo(File.ReadAllText(prj).Trim())
                    : KnownCoordinateSystems.Geographic.World.WGS1984;

                while (reader.Read(out bool deleted))
                {
                    if (deleted) continue;
                    BasicGeometry g = FromNts(reader.Geometry);
                    if (g == null) continue;
                    IFeature f = fs.AddFeature(g);
                    foreach (var field in reader.Fields)
                    {
                        object v = field.Value;
                        DataColumn col = fs.dataTable.Columns[field.Name];
                        f.DataRow[col] = v == null ? DBNull.Value : Convert.ChangeType(v, col.DataType, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            return fs;
        }

        /// <summary>Transforms every coordinate into the target coordinate system.</summary>
        public void Reproject(ProjectionInfo target)
        {
            if (Projection == null || target == null) return;
            var tr = new CoordinateTransformationFactory().CreateFromCoordinateSystems(Projection.CoordinateSystem, target.CoordinateSystem);
            foreach (Feature f in features)
            {
                foreach (Coordinate c in ((BasicGeometry)f.BasicGeometry).AllCoordinates())
                {
                    double[] p = tr.MathTransform.Transform(new double[] { c.X, c.Y });
                    c.X = p[0];
                    c.Y = p[1];
                }
            }
            Projection = target;
        }

        public DataColumn[] GetColumns()
        {
            return dataTable.Columns.Cast<DataColumn>().ToArray();
        }

        /// <summary>Features whose attributes match a DataTable filter expression, e.g. "[NAME]='x'".</summary>
        public List<IFeature> SelectByAttribute(string filterExpression)
        {
            HashSet<DataRow> rows = new HashSet<DataRow>(dataTable.Select(filterExpression));
            return features.Where(f => rows.Contains(f.DataRow)).ToList();
        }

        public IFeature AddFeature(IBasicGeometry geometry)
        {
            return AddFeature(new Feature(geometry));
        }

        /// <summary>Adds the feature with a new attribute row.</summary>
        public IFeature AddFeature(IFeature feature)
        {
            Feature f = (Feature)feature;
            DataRow row = dataTable.NewRow();
            dataTable.Rows.Add(row);
            f.DataRow = row;
            features.Add(f);
            return f;
        }

        /// <summary>Writes fileName (.shp) with its .shx, .dbf and .prj.</summary>
        public void SaveAs(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(fileName)) throw new IOException("File exists: " + fileName);
            ShapeType shapeType;
            switch (featureType)
            {
                case FeatureType.Point: shapeType = ShapeType.Point; break;
                case FeatureType.Polygon: shapeType = ShapeType.Polygon; break;
                case FeatureType.MultiPoint: shapeType = ShapeType.MultiPoint; break;
                default: shapeType = ShapeType.PolyLine; break;
            }
            var options = new ShapefileWriterOptions(shapeType);
            Dictionary<DataColumn, string> fieldNames = new Dictionary<DataColumn, string>();
            foreach (DataColumn col in dataTable.Columns)
            {
                // dBASE field names have at most 10 characters
                string name = col.ColumnName.Length > 10 ? col.ColumnName.Substring(0, 10) : col.ColumnName;
                for (int i = 1; fieldNames.Values.Contains(name, StringComparer.OrdinalIgnoreCase); i++)
                    name = name.Substring(0, Math.Min(name.Length, 10 - i.ToString().Length)) + i;
                fieldNames[col] = name;
                if (col.DataType == typeof(string))
                {
                    int len = dataTable.Rows.Cast<DataRow>().Select(r => r[col] == DBNull.Value ? 0 : r[col].ToString().Length).DefaultIfEmpty(0).Max();
                    options.AddCharacterField(name, Math.Max(1, Math.Min(254, len)));
                }
                else
                    options.AddField(name, col.DataType);
            }
            options.Projection = Projection == null ? null : Projection.Wkt;
            using (var writer = Shapefile.OpenWrite(fileName, options))
            {
                foreach (Feature f in features)
                {
                    writer.Geometry = ToNts((BasicGeometry)f.BasicGeometry);
                    foreach (DataColumn col in dataTable.Columns)
                    {
                        object v = f.DataRow[col];
                        writer.Fields[fieldNames[col]].Value = v == DBNull.Value ? null : v;
                    }
                    writer.Write();
                }
            }
        }

        private static Type ColumnType(DbfField field)
        {
            switch (field.FieldType)
            {
                case DbfType.Character: return typeof(string);
                case DbfType.Date: return typeof(DateTime);
                case DbfType.Logical: return typeof(bool);
                case DbfType.Numeric:
                    return field.NumericScale == 0 && field.Length < 19 ? typeof(long) : typeof(double);
                default: return typeof(double);
            }
        }

        private static Coordinate FromNts(Nts.Coordinate c)
        {
            return new Coordinate(c.X, c.Y, double.IsNaN(c.Z) ? 0 : c.Z);
        }

        private static LinearRing FromNts(Nts.LineString ring)
        {
            return new LinearRing(ring.Coordinates.Select(FromNts));
        }

        private static Polygon FromNts(Nts.Polygon p)
        {
            return new Polygon(FromNts(p.ExteriorRing), p.InteriorRings.Select(h => (ILinearRing)FromNts(h)).ToArray());
        }

        /// <summary>A polygon record with one part becomes a Polygon, with several parts a MultiPolygon.</summary>
        private static BasicGeometry FromNts(Nts.Geometry g)
        {
            if (g == null || g.IsEmpty) return null;
            if (g is Nts.Point) return new Topology.Point(g.Coordinate.X, g.Coordinate.Y, double.IsNaN(g.Coordinate.Z) ? 0 : g.Coordinate.Z);
            if (g is Nts.Polygon) return FromNts((Nts.Polygon)g);
            if (g is Nts.MultiPolygon)
            {
                var polys = ((Nts.MultiPolygon)g).Geometries.Cast<Nts.Polygon>().Select(FromNts).ToList();
                return polys.Count == 1 ? (BasicGeometry)polys[0] : new MultiPolygon(polys);
            }
            return new OtherGeometry(g.Coordinates.Select(FromNts), g is Nts.MultiPoint);
        }

        private static readonly Nts.GeometryFactory factory = new Nts.GeometryFactory();

        private static Nts.Coordinate ToNts(Coordinate c)
        {
            return new Nts.Coordinate(c.X, c.Y);
        }

        /// <summary>Ring in shapefile order: outer rings clockwise, holes counter-clockwise.</summary>
        private static Nts.LinearRing ToNtsRing(ILinearRing r, bool clockwise)
        {
            var ring = factory.CreateLinearRing(r.Coordinates.Select(ToNts).ToArray());
            bool ccw = NetTopologySuite.Algorithm.Orientation.IsCCW(ring.CoordinateSequence);
            return ccw == clockwise ? (Nts.LinearRing)ring.Reverse() : ring;
        }

        private static Nts.Polygon ToNts(Polygon p)
        {
            return factory.CreatePolygon(ToNtsRing(p.ExteriorRing, true), p.Holes.Select(h => ToNtsRing(h, false)).ToArray());
        }

        private static Nts.Geometry ToNts(BasicGeometry g)
        {
            if (g is Topology.Point) return factory.CreatePoint(ToNts(((Topology.Point)g).Coordinate));
            if (g is Polygon) return factory.CreateMultiPolygon(new[] { ToNts((Polygon)g) });
            if (g is MultiPolygon) return factory.CreateMultiPolygon(((MultiPolygon)g).Geometries.Cast<Polygon>().Select(ToNts).ToArray());
            OtherGeometry o = (OtherGeometry)g;
            if (o.IsMultiPoint) return factory.CreateMultiPointFromCoords(o.Coordinates.Select(ToNts).ToArray());
            return factory.CreateMultiLineString(new[] { factory.CreateLineString(o.Coordinates.Select(ToNts).ToArray()) });
        }
    }
}
