/*
 * Builds hull polygons around longitude/latitude points, taken either from a map operation list
 * through HullingTransform or from a point list. The convex path runs a monotone-chain hull. When
 * cilindric is set and the points lie on both sides of longitude 0, it also builds the hull of the
 * points with negative longitudes shifted by 360, keeps the smaller hull, and splits it at 180
 * into two polygons. The alpha-shape path triangulates with Bowyer-Watson and drops every triangle
 * with a side longer than alpha times the mean side length. It reports unused points as orphans
 * and chains the sides that belong to exactly one kept triangle into outer rings and holes.
 */
using ModestRLib.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TorleNo
{
    /// <summary>
    /// Extent of occurrence hulls of a set of points (longitude, latitude in degrees):
    /// - convex hull; "cilindric" because the longitude wraps at +-180: the hull that crosses the
    ///   antimeridian is taken when it is smaller, and it is returned split in two at 180.
    /// - alpha shape hull (Burgman and Fox 2003): Delaunay triangulation of the points from which
    ///   every triangle with a side longer than alpha times the mean side length is removed; the hull
    ///   is the union of the remaining triangles and the points left out of them are orphans.
    /// Outer rings are counterclockwise and holes clockwise.
    /// </summary>
    public class ConvexConcaveHull
    {
        /// <summary>
        /// AlphaShapeHull accepts this value but always measures with Distance, which is a plain
        /// Euclidean distance in degrees.
        /// </summary>
        public enum DistanceStyle { Euclidean }

        public ConvexConcaveHull()
        {
        }

        #region Convex hull
        public List<ExPolygonF> CilindricConvexHull(MapMacroOperationList operationList, bool includeAreas, bool includeSamples, bool cilindric)
        {
            // A null operation list gives an empty list here, whereas AlphaShapeHull returns null
            // in the same case.
            if (operationList == null)
                return new List<ExPolygonF>();
            return CilindricConvexHull(HullingTransform.GetConvexHullPointsFromMap(operationList, includeSamples, includeAreas), cilindric);
        }

        public bool TestCilindricConvexHull(MapMacroOperationList operationList, bool includeAreas, bool includeSamples, bool cilindric)
        {
            List<ExPolygonF> hull = CilindricConvexHull(operationList, includeAreas, includeSamples, cilindric);
            // True only when at least one polygon results; the full hull is computed just for this
            // test.
            return hull != null && hull.Count > 0;
        }

        /// <summary>
        /// Convex hull of the points; with cilindric the hull going across the 180 meridian is used
        /// when its area is smaller. Fewer than three points not on one line give an empty list.
        /// </summary>
        public List<ExPolygonF> CilindricConvexHull(List<PointF> points, bool cilindric)
        {
            List<ExPolygonF> result = new List<ExPolygonF>();
            // Fewer than three points cannot enclose an area.
            if (points == null || points.Count < 3)
                return result;
            List<PointF> hull = ConvexHull(points);
            // Collinear points leave a hull with fewer than three vertices, which counts as no
            // hull.
            if (hull.Count < 3)
                return result;
            // Shifting negative longitudes by +360 moves them east of 180; for example, -170
            // becomes 190 and lies next to 175.
            if (cilindric && points.Exists(p => p.X < 0) && points.Exists(p => p.X >= 0))
            {
                List<PointF> shifted = ConvexHull(points.Select(p => p.X < 0 ? new PointF(p.X + 360f, p.Y) : p).ToList());
                // The smaller area wins. With points near 170 and -170, the direct hull spans
                // about 340 degrees of longitude and the shifted hull about 20.
                if (shifted.Count >= 3 && Math.Abs(SignedArea(shifted)) < Math.Abs(SignedArea(hull)))
                {
                    // The part at x <= 180 stays in place, and the part at x >= 180 is shifted
                    // back by 360 to lie just east of -180; a piece with fewer than three vertices
                    // is dropped.
                    List<PointF> west = ClipX(shifted, 180f, true);
                    List<PointF> east = ClipX(shifted, 180f, false).Select(p => new PointF(p.X - 360f, p.Y)).ToList();
                    if (west.Count >= 3) result.Add(new ExPolygonF(west));
                    if (east.Count >= 3) result.Add(new ExPolygonF(east));
                    return result;
                }
            }
            result.Add(new ExPolygonF(hull));
            return result;
        }

        /// <summary>
        /// Andrew's monotone chain; counterclockwise, without repeating the first point.
        /// </summary>
        internal static List<PointF> ConvexHull(List<PointF> points)
        {
            // Distinct removes duplicates that would give zero-length edges; the chain needs the
            // points sorted by X and then by Y.
            List<PointF> pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3)
                return pts;
            // Both passes together write at most twice the point count.
            PointF[] h = new PointF[2 * pts.Count];
            int k = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                while (k >= 2 && Cross(h[k - 2], h[k - 1], pts[i]) <= 0) k--;
                // A point that makes a clockwise or straight turn (Cross <= 0) pops the top of the
                // lower chain, so collinear points on an edge are left out.
                h[k++] = pts[i];
            }
            // The upper pass runs from right to left, and t keeps it from popping into the lower
            // chain.
            for (int i = pts.Count - 2, t = k + 1; i >= 0; i--)
            {
                while (k >= t && Cross(h[k - 2], h[k - 1], pts[i]) <= 0) k--;
                h[k++] = pts[i];
            }
            // The last point written repeats the first, so it is dropped. For example, the corners
            // of the unit square come out as (0,0), (1,0), (1,1), (0,1).
            return h.Take(k - 1).ToList();
        }

        /// <summary>
        /// Part of a convex polygon at the west (keepWest) or east of the meridian x.
        /// </summary>
        private static List<PointF> ClipX(List<PointF> poly, float x, bool keepWest)
        {
            // Walks each edge in turn and keeps the vertices on the wanted side; an edge that
            // crosses the meridian adds its crossing point. For example, with keepWest the edge
            // (170,0)-(190,10) adds (180,5).
            List<PointF> res = new List<PointF>();
            for (int i = 0; i < poly.Count; i++)
            {
                PointF a = poly[i];
                PointF b = poly[(i + 1) % poly.Count];
                bool ina = keepWest ? a.X <= x : a.X >= x;
                bool inb = keepWest ? b.X <= x : b.X >= x;
                if (ina) res.Add(a);
                if (ina != inb)
                {
                    // ina differs from inb only when a.X and b.X differ, so this division never
                    // divides by zero.
                    float t = (x - a.X) / (b.X - a.X);
                    res.Add(new PointF(x, a.Y + t * (b.Y - a.Y)));
                }
            }
            // A vertex lying exactly on x is both kept and produced as a crossing point; Distinct
            // removes the repeat.
            return res.Distinct().ToList();
        }
        #endregion

        #region Alpha shape hull
        public List<ExPolygonF> AlphaShapeHull(MapMacroOperationList operationList, double alpha, DistanceStyle distanceStyle, out List<PointF> orphanPoints, ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            // With no operation list, orphanPoints stays null and the result is null.
            orphanPoints = null;
            if (operationList == null)
                return null;
            return AlphaShapeHull(HullingTransform.GetAlphaShapePointsFromMap(operationList), alpha, distanceStyle, out orphanPoints, ref ExternCancelProcess);
        }

        public bool TestAlphaShapeHullNotNull(MapMacroOperationList operationList, double alpha, DistanceStyle distanceStyle, ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            List<PointF> orphans;
            List<ExPolygonF> hull = AlphaShapeHull(operationList, alpha, distanceStyle, out orphans, ref ExternCancelProcess);
            // True only when at least one polygon results.
            return hull != null && hull.Count > 0;
        }

        /// <summary>
        /// Returns null when no triangle is left (or the process is canceled); then every point is an orphan.
        /// </summary>
        public List<ExPolygonF> AlphaShapeHull(List<PointF> points, double alpha, DistanceStyle distanceStyle, out List<PointF> orphanPoints, ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            orphanPoints = new List<PointF>();
            // Empty input returns null with an empty orphan list.
            if (points == null || points.Count == 0)
                return null;
            // Triangle indices refer to this deduplicated list, and orphans are reported from it.
            List<PointF> pts = points.Distinct().ToList();
            // Null means the process was canceled; fewer than three points give an empty triangle
            // list instead.
            List<int[]> triangles = Delaunay(pts, ExternCancelProcess);
            if (triangles == null)
                return null;

            // mean length of the sides of the triangulation (each side counted once)
            Dictionary<long, double> sides = new Dictionary<long, double>();
            foreach (int[] t in triangles)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = t[e], b = t[(e + 1) % 3];
                    long key = EdgeKey(a, b);
                    if (!sides.ContainsKey(key))
                        sides.Add(key, Distance(pts[a], pts[b]));
                }
            }
            List<int[]> kept = new List<int[]>();
            // With no triangles, sides is empty, so the Average call, which would throw on an
            // empty sequence, is skipped and kept stays empty.
            if (sides.Count > 0)
            {
                // For example, alpha 2 with a mean side length of 1.5 gives a limit of 3, and a
                // triangle with any side above 3 is dropped.
                double limit = alpha * sides.Values.Average();
                kept = triangles.Where(t => Distance(pts[t[0]], pts[t[1]]) <= limit && Distance(pts[t[1]], pts[t[2]]) <= limit && Distance(pts[t[2]], pts[t[0]]) <= limit).ToList();
            }

            // Any point not in a kept triangle becomes an orphan; when nothing is kept, every
            // point is an orphan.
            HashSet<int> used = new HashSet<int>(kept.SelectMany(t => t));
            for (int i = 0; i < pts.Count; i++)
            {
                if (!used.Contains(i)) orphanPoints.Add(pts[i]);
            }
            // Cancellation after triangulation is checked only here, after the orphans are filled
            // in.
            if (kept.Count == 0 || (ExternCancelProcess != null && ExternCancelProcess.Cancel))
                return null;
            return TrianglesToPolygons(pts, kept);
        }

        private static double Distance(PointF a, PointF b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static long EdgeKey(int a, int b)
        {
            // The smaller index goes into the high 32 bits, so (a,b) and (b,a) give the same key;
            // for example, (5,2) gives (2 << 32) | 5.
            return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        }

        /// <summary>
        /// Bowyer-Watson triangulation; triangles as counterclockwise index triples of pts.
        /// </summary>
        private static List<int[]> Delaunay(List<PointF> pts, TaskUtils.ExternCancelation cancel)
        {
            int n = pts.Count;
            List<int[]> result = new List<int[]>();
            if (n < 3)
                return result;
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            // d is the larger extent, at least 1e-6, so points with no spread still get a super
            // triangle with some size.
            double d = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-6);
            double mx = (minX + maxX) / 2, my = (minY + maxY) / 2;
            double[] X = new double[n + 3];
            double[] Y = new double[n + 3];
            for (int i = 0; i < n; i++) { X[i] = pts[i].X; Y[i] = pts[i].Y; }
            // Indices n to n+2 form a super triangle about 20 times the extent around the center,
            // so every point starts inside it.
            X[n] = mx - 20 * d; Y[n] = my - d;
            X[n + 1] = mx; Y[n + 1] = my + 20 * d;
            X[n + 2] = mx + 20 * d; Y[n + 2] = my - d;

            // The super triangle starts in counterclockwise order, which InCircle's sign test
            // requires.
            List<int[]> tris = new List<int[]>() { Ccw(n, n + 1, n + 2, X, Y) };
            for (int i = 0; i < n; i++)
            {
                if (cancel != null && cancel.Cancel)
                    return null;
                // Each new point removes every triangle whose circumcircle contains it.
                List<int[]> bad = tris.Where(t => InCircle(t, X[i], Y[i], X, Y)).ToList();
                // A side met twice is shared by two removed triangles and lies inside the cavity,
                // so it is removed; the sides met once are the cavity boundary.
                Dictionary<long, int[]> border = new Dictionary<long, int[]>();
                foreach (int[] t in bad)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        int a = t[e], b = t[(e + 1) % 3];
                        long key = EdgeKey(a, b);
                        if (border.ContainsKey(key)) border.Remove(key);
                        else border.Add(key, new int[] { a, b });
                    }
                }
                // Contains compares the arrays by reference, so only the triangles collected in
                // bad are removed.
                tris.RemoveAll(t => bad.Contains(t));
                foreach (int[] e in border.Values)
                {
                    // A boundary side collinear with the new point would give a zero-area
                    // triangle, so it is skipped.
                    if (Math.Abs((X[e[1]] - X[e[0]]) * (Y[i] - Y[e[0]]) - (Y[e[1]] - Y[e[0]]) * (X[i] - X[e[0]])) > 0)
                        tris.Add(Ccw(e[0], e[1], i, X, Y));
                }
            }
            foreach (int[] t in tris)
            {
                // Triangles that use a super-triangle vertex are discarded, so only triangles
                // among the input points are returned.
                if (t[0] < n && t[1] < n && t[2] < n)
                    result.Add(t);
            }
            return result;
        }

        private static int[] Ccw(int a, int b, int c, double[] X, double[] Y)
        {
            double cr = (X[b] - X[a]) * (Y[c] - Y[a]) - (Y[b] - Y[a]) * (X[c] - X[a]);
            // A non-negative cross product means c lies left of a->b; otherwise b and c are
            // swapped so that every triangle is counterclockwise.
            return cr >= 0 ? new int[] { a, b, c } : new int[] { a, c, b };
        }

        private static bool InCircle(int[] t, double px, double py, double[] X, double[] Y)
        {
            double ax = X[t[0]] - px, ay = Y[t[0]] - py;
            double bx = X[t[1]] - px, by = Y[t[1]] - py;
            double cx = X[t[2]] - px, cy = Y[t[2]] - py;
            // For a counterclockwise triangle, this determinant is positive when p is inside the
            // circumcircle; the 1e-12 margin treats points on the circle as outside.
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                       - (bx * bx + by * by) * (ax * cy - cx * ay)
                       + (cx * cx + cy * cy) * (ax * by - bx * ay);
            return det > 1e-12;
        }

        /// <summary>
        /// Union of triangles: the sides that belong to one triangle only, chained into rings.
        /// </summary>
        private static List<ExPolygonF> TrianglesToPolygons(List<PointF> pts, List<int[]> tris)
        {
            // Counts the triangles that use each undirected side; a border side is used by exactly
            // one.
            Dictionary<long, int> count = new Dictionary<long, int>();
            foreach (int[] t in tris)
            {
                for (int e = 0; e < 3; e++)
                {
                    long key = EdgeKey(t[e], t[(e + 1) % 3]);
                    count[key] = count.ContainsKey(key) ? count[key] + 1 : 1;
                }
            }
            // directed border sides, in the counterclockwise sense of their triangle
            Dictionary<int, List<int>> next = new Dictionary<int, List<int>>();
            int nEdges = 0;
            foreach (int[] t in tris)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = t[e], b = t[(e + 1) % 3];
                    // Only border sides are kept, in their triangle's counterclockwise direction,
                    // so outer boundaries run counterclockwise and holes run clockwise.
                    if (count[EdgeKey(a, b)] != 1) continue;
                    if (!next.ContainsKey(a)) next.Add(a, new List<int>());
                    next[a].Add(b);
                    nEdges++;
                }
            }
            List<List<PointF>> rings = new List<List<PointF>>();
            while (nEdges > 0)
            {
                // Starts at any vertex with an unused outgoing side; each pass uses up at least
                // one side, so the outer loop ends.
                int start = next.First(kv => kv.Value.Count > 0).Key;
                List<PointF> ring = new List<PointF>();
                int cur = start;
                do
                {
                    ring.Add(pts[cur]);
                    // Where triangles touch at a single vertex, it has several outgoing sides and
                    // the first stored one is taken.
                    int nx = next[cur][0];
                    next[cur].RemoveAt(0);
                    nEdges--;
                    cur = nx;
                } while (cur != start && next.ContainsKey(cur) && next[cur].Count > 0);
                // Fragments with fewer than three vertices are dropped.
                if (ring.Count >= 3) rings.Add(ring);
            }
            // Positive signed area marks outer rings; sorting by ascending area gives each hole to
            // the smallest outer ring that contains its probe.
            List<ExPolygonF> outers = rings.Where(r => SignedArea(r) > 0).Select(r => new ExPolygonF(r)).OrderBy(p => SignedArea(p.outer)).ToList();
            foreach (List<PointF> hole in rings.Where(r => SignedArea(r) < 0))
            {
                // The probe is the midpoint of the hole's first side; a hole whose probe lies in
                // no outer ring is dropped.
                PointF probe = new PointF((hole[0].X + hole[1].X) / 2f, (hole[0].Y + hole[1].Y) / 2f);
                ExPolygonF owner = outers.FirstOrDefault(o => Inside(probe, o.outer));
                if (owner != null) owner.holes.Add(hole);
            }
            return outers;
        }
        #endregion

        #region Utilidades
        private static double Cross(PointF o, PointF a, PointF b)
        {
            // Computed in double. Positive when o->a->b turns counterclockwise; for example,
            // o(0,0), a(1,0), b(0,1) gives 1.
            return ((double)a.X - o.X) * ((double)b.Y - o.Y) - ((double)a.Y - o.Y) * ((double)b.X - o.X);
        }

        /// <summary>
        /// Shoelace formula: positive for counterclockwise rings
        /// </summary>
        internal static double SignedArea(List<PointF> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                PointF p = ring[i], q = ring[(i + 1) % ring.Count];
                // The terms wrap from the last vertex back to the first; for example, the
                // counterclockwise unit square gives 2, which halves to 1.
                a += (double)p.X * q.Y - (double)q.X * p.Y;
            }
            return a / 2;
        }

        private static bool Inside(PointF p, List<PointF> ring)
        {
            bool inside = false;
            // Counts crossings of a ray toward +X, toggling at each one, so an odd count means
            // inside. The first condition skips horizontal edges, so the division never divides by
            // zero.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                    p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            }
            return inside;
        }
        #endregion
    }
}
