// Stands for: ClipperLib (Angus Johnson's polygon clipper, the old C# API with ExPolygon),
// only the members the code calls. The clipping itself is handed on to NuGet Clipper2 (Clipper2Lib).
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib
{
    /// <summary>Integer point (coordinates scaled by the caller).</summary>
    [System.Serializable]
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long X, long Y)
        {
            this.X = X;
            this.Y = Y;
        }

        public static bool operator ==(IntPoint a, IntPoint b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(IntPoint a, IntPoint b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is IntPoint && this == (IntPoint)obj; }
        public override int GetHashCode() { return X.GetHashCode() * 31 ^ Y.GetHashCode(); }
    }

    /// <summary>An outer ring with its holes (holes may be null).</summary>
    public class ExPolygon
    {
        public List<IntPoint> outer;
        public List<List<IntPoint>> holes;
    }

    public enum PolyType { ptSubject, ptClip }
    public enum ClipType { ctIntersection, ctUnion, ctDifference }
    public enum PolyFillType { pftNonZero }

    public class Clipper
    {
        private readonly Paths64 subjects = new Paths64();
        private readonly Paths64 clips = new Paths64();

        public bool AddPolygons(List<List<IntPoint>> polys, PolyType polyType)
        {
            if (polys == null) return false;
            Paths64 target = polyType == PolyType.ptSubject ? subjects : clips;
            bool any = false;
            foreach (List<IntPoint> poly in polys)
            {
                if (poly == null || poly.Count < 3) continue;
                target.Add(ToPath(poly));
                any = true;
            }
            return any;
        }

        /// <summary>Clips the added polygons; the solution holds each outer ring with its holes.
        /// Fill rule: non-zero (the only one the code passes).</summary>
        public bool Execute(ClipType clipType, List<ExPolygon> solution, PolyFillType subjFillType, PolyFillType clipFillType)
        {
            if (solution == null) return false;
            solution.Clear();
            Clipper64 c = new Clipper64();
            c.PreserveCollinear = false;
            c.ReverseSolution = false;
            if (subjects.Count > 0) c.AddSubject(subjects);
            if (clips.Count > 0) c.AddClip(clips);
            PolyTree64 tree = new PolyTree64();
            // subjFillType and clipFillType are ignored here, and NonZero is passed for both
            // subjects and clips, unlike ClipperLib, which applies each fill type argument to its
            // own set of polygons.
            bool ok = c.Execute(ToClipType(clipType), FillRule.NonZero, tree);
            if (!ok) return false;
            for (int i = 0; i < tree.Count; i++)
                AddOuter(tree.Child(i), solution);
            return true;
        }

        /// <summary>Signed area (positive for counter-clockwise rings with Y up).</summary>
        public static double Area(List<IntPoint> poly)
        {
            if (poly == null || poly.Count < 3) return 0;
            return Clipper2Lib.Clipper.Area(ToPath(poly));
        }

        private static void AddOuter(PolyPath64 node, List<ExPolygon> solution)
        {
            ExPolygon ex = new ExPolygon();
            ex.outer = FromPath(node.Polygon);
            ex.holes = new List<List<IntPoint>>();
            for (int i = 0; i < node.Count; i++)
            {
                PolyPath64 hole = node.Child(i);
                ex.holes.Add(FromPath(hole.Polygon));
                for (int j = 0; j < hole.Count; j++)
                    AddOuter(hole.Child(j), solution);
            }
            solution.Add(ex);
        }

        private static Path64 ToPath(List<IntPoint> poly)
        {
            Path64 p = new Path64(poly.Count);
            foreach (IntPoint ip in poly) p.Add(new Point64(ip.X, ip.Y));
            return p;
        }

        private static List<IntPoint> FromPath(Path64 path)
        {
            List<IntPoint> l = new List<IntPoint>(path == null ? 0 : path.Count);
            if (path != null)
                foreach (Point64 p in path) l.Add(new IntPoint(p.X, p.Y));
            return l;
        }

        private static Clipper2Lib.ClipType ToClipType(ClipType ct)
        {
            switch (ct)
            {
                case ClipType.ctIntersection: return Clipper2Lib.ClipType.Intersection;
                case ClipType.ctUnion: return Clipper2Lib.ClipType.Union;
                default: return Clipper2Lib.ClipType.Difference;
            }
        }
    }
}
