// Stands for: DotSpatial.Topology (DotSpatial 1.x geometry types), only the members the code calls:
// Coordinate, LinearRing/ILinearRing, Polygon (with holes), MultiPolygon, Point.
// Plain geometry holders; areas are computed here, shapefile I/O is handed on to NetTopologySuite (see Data.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Topology
{
    public class Coordinate
    {
        public double X;
        public double Y;
        public double Z;

        public Coordinate(double x, double y) : this(x, y, double.NaN) { }

        public Coordinate(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>Any geometry a feature can hold.</summary>
    public interface IBasicGeometry
    {
    }

    /// <summary>Base of the geometries of this replacement: gives every coordinate (for reprojection).</summary>
    public abstract class BasicGeometry : IBasicGeometry
    {
        internal abstract IEnumerable<Coordinate> AllCoordinates();
    }

    public interface ILinearRing
    {
        IList<Coordinate> Coordinates { get; }
        int NumPoints { get; }
    }

    /// <summary>A closed ring (closed here when the given points are not).</summary>
    public class LinearRing : ILinearRing
    {
        private readonly List<Coordinate> coordinates;

        public LinearRing(IEnumerable<Coordinate> points)
        {
            coordinates = points.ToList();
            if (coordinates.Count > 0)
            {
                Coordinate f = coordinates[0], l = coordinates[coordinates.Count - 1];
                if (f.X != l.X || f.Y != l.Y) coordinates.Add(new Coordinate(f.X, f.Y, f.Z));
            }
        }

        public IList<Coordinate> Coordinates { get { return coordinates; } }

        public int NumPoints { get { return coordinates.Count; } }

        /// <summary>Unsigned area of the ring (shoelace).</summary>
        internal double RingArea()
        {
            double a = 0;
            for (int i = 0; i + 1 < coordinates.Count; i++)
                a += coordinates[i].X * coordinates[i + 1].Y - coordinates[i + 1].X * coordinates[i].Y;
            return Math.Abs(a / 2.0);
        }
    }

    public class Point : BasicGeometry
    {
        internal readonly Coordinate Coordinate;

        public Point(double x, double y, double z)
        {
            Coordinate = new Coordinate(x, y, z);
        }

        internal override IEnumerable<Coordinate> AllCoordinates() { yield return Coordinate; }
    }

    public class Polygon : BasicGeometry
    {
        private readonly ILinearRing shell;
        private readonly ILinearRing[] holes;

        public Polygon(ILinearRing shell) : this(shell, null) { }

        public Polygon(ILinearRing shell, ILinearRing[] holes)
        {
            this.shell = shell;
            this.holes = holes ?? new ILinearRing[0];
        }

        public ILinearRing ExteriorRing { get { return shell; } }

        public ILinearRing[] Holes { get { return holes; } }

        public bool IsEmpty { get { return shell == null || shell.NumPoints == 0; } }

        /// <summary>Area of the outer ring less the areas of the holes.</summary>
        public double Area
        {
            get
            {
                if (IsEmpty) return 0;
                double a = RingArea(shell);
                foreach (ILinearRing h in holes) a -= RingArea(h);
                return a;
            }
        }

        private static double RingArea(ILinearRing r)
        {
            LinearRing lr = r as LinearRing;
            if (lr == null) lr = new LinearRing(r.Coordinates);
            return lr.RingArea();
        }

        internal override IEnumerable<Coordinate> AllCoordinates()
        {
            IEnumerable<Coordinate> c = shell == null ? Enumerable.Empty<Coordinate>() : shell.Coordinates;
            foreach (ILinearRing h in holes) c = c.Concat(h.Coordinates);
            return c;
        }
    }

    public class MultiPolygon : BasicGeometry
    {
        private readonly Polygon[] polygons;

        internal MultiPolygon(IEnumerable<Polygon> polygons)
        {
            this.polygons = polygons.ToArray();
        }

        public IBasicGeometry[] Geometries { get { return polygons; } }

        internal double Area { get { return polygons.Sum(p => p.Area); } }

        internal override IEnumerable<Coordinate> AllCoordinates() { return polygons.SelectMany(p => p.AllCoordinates()); }
    }

    /// <summary>Lines and multi-points read from a shapefile (the code only skips them).</summary>
    internal class OtherGeometry : BasicGeometry
    {
        internal readonly List<Coordinate> Coordinates;
        internal readonly bool IsMultiPoint;

        internal OtherGeometry(IEnumerable<Coordinate> coordinates, bool isMultiPoint)
        {
            Coordinates = coordinates.ToList();
            IsMultiPoint = isMultiPoint;
        }

        internal override IEnumerable<Coordinate> AllCoordinates() { return Coordinates; }
    }
}
