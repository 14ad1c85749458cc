/*
 * Runs polygon Boolean operations (intersection, difference, union) and area sums on polygons with
 * holes, using ClipperLib. Float-coordinate ExPolygonF inputs are scaled to integer ExPolygon with
 * MapProperties.DefaultIFactorGradesToInt, clipped, and scaled back with the same factor. Most
 * list operations first call GetPotentialIntersectingPolys, a bounding-box prefilter, so the
 * clipper only sees polygons that may overlap. Union of many polygons can be done as a parallel
 * pairwise tree (GetUnionV2, GetUnionV4) or as a sequential fold (GetUnionV3). PolygonOrientator
 * separately reorders vertex lists by angle around their vertex average.
 */
using System;
using System.Collections.Generic;
using ClipperLib;
using System.Linq;
using ModestRLib.Geometry;
using System.Threading.Tasks;

namespace TorleNo
{
    /// <summary>
    /// Stateless static helpers, except PolygonOrientator, whose instances hold the reference point
    /// used by its comparers. Every Boolean method builds its own Clipper, so calls share no
    /// clipper state.
    /// </summary>
    public class Clipping
    {
        /// <summary>
        /// Reorders polygon vertices by their polar angle around the average of the ring's
        /// vertices. The comparers read the refPoint or refPointI field rather than a parameter, so
        /// the matching field must be set before each Sort. One instance should not sort two lists
        /// at once, because both sorts would read the same field. Sorting by angle puts vertices in
        /// sweep order around that point, which can change which vertices become neighbours if the
        /// ring is not laid out around it.
        /// </summary>
        public class PolygonOrientator
        {
            /// <summary>
            /// Centre used by the PointF comparers; SortPolygonF overwrites it before each ring is
            /// sorted.
            /// </summary>
            System.Drawing.PointF refPoint;

            /// <summary>
            /// Sorts the outer ring by descending angle and each hole by ascending angle, so holes
            /// end up in the opposite angular order to the outer ring. Each ring gets its own
            /// centre: the outer ring's centre is replaced by each hole's centre before that hole
            /// is sorted. The lists are sorted in place, and a null holes list is skipped.
            /// </summary>
            public void SortPolygonF(ExPolygonF result)
            {
                refPoint = GetCentralPoint(result.outer);
                result.outer.Sort(SortCornersCounterClockwise);

                if (result.holes != null)
                {
                    foreach (List<System.Drawing.PointF> hole in result.holes)
                    {
                        refPoint = GetCentralPoint(hole);
                        hole.Sort(SortCornersClockwise);
                    }
                }
            }

            /// <summary>
            /// Centre used by the IntPoint comparers; kept separate from refPoint so the float and
            /// integer paths do not overwrite each other.
            /// </summary>
            ClipperLib.IntPoint refPointI;

            /// <summary>
            /// Integer twin of SortPolygonF: the outer ring goes in descending angle, each hole in
            /// ascending angle, each around its own vertex average, sorted in place.
            /// </summary>
            public void SortPolygon(ExPolygon result)
            {
                refPointI = GetCentralPoint(result.outer);
                result.outer.Sort(SortCornersCounterClockwise);

                if (result.holes != null)
                {
                    foreach (List<ClipperLib.IntPoint> hole in result.holes)
                    {
                        refPointI = GetCentralPoint(hole);
                        hole.Sort(SortCornersClockwise);
                    }
                }
            }

            /// <summary>
            /// Orders by ascending Math.Atan2 angle, which lies in (-π, π]. Example with centre
            /// (0,0): (1,0) has angle 0, (0,1) has π/2, (-1,0) has π, so they sort in that order.
            /// Points at equal angles compare as 0, and List.Sort does not keep their original
            /// order.
            /// </summary>
            public int SortCornersClockwise(System.Drawing.PointF A, System.Drawing.PointF B)
            {
                double angleA = Math.Atan2(A.Y - refPoint.Y, A.X - refPoint.X);
                double angleB = Math.Atan2(B.Y - refPoint.Y, B.X - refPoint.X);
                if (angleA < angleB) return -1;
                else if (angleB < angleA) return 1;
                return 0;
            }

            /// <summary>
            /// Same angles as SortCornersClockwise with the result signs swapped, giving descending
            /// angle: (-1,0), (0,1), (1,0) for the example there.
            /// </summary>
            public int SortCornersCounterClockwise(System.Drawing.PointF A, System.Drawing.PointF B)
            {
                double angleA = Math.Atan2(A.Y - refPoint.Y, A.X - refPoint.X);
                double angleB = Math.Atan2(B.Y - refPoint.Y, B.X - refPoint.X);
                if (angleA < angleB) return 1;
                else if (angleB < angleA) return -1;
                return 0;
            }


            /// <summary>
            /// Returns the plain average of the vertices, not the area centroid, so a cluster of
            /// closely spaced vertices pulls it toward that side.
            /// </summary>
            public System.Drawing.PointF GetCentralPoint(List<System.Drawing.PointF> points)
            {
                // Float division: an empty list gives 0f/0, which is NaN, and every angle compared
                // against a NaN centre is NaN as well.
                float XO = points.Select(op => op.X).Sum() / points.Select(op => op.X).Count();
                float YO = points.Select(op => op.Y).Sum() / points.Select(op => op.Y).Count();

                System.Drawing.PointF centroid = new System.Drawing.PointF(XO, YO);
                return centroid;
            }



            /// <summary>
            /// Integer-point version of the ascending-angle comparer; the long differences are
            /// converted to double before Atan2.
            /// </summary>
            public int SortCornersClockwise(IntPoint A, IntPoint B)
            {
                double angleA = Math.Atan2(A.Y - refPointI.Y, A.X - refPointI.X);
                double angleB = Math.Atan2(B.Y - refPointI.Y, B.X - refPointI.X);
                if (angleA < angleB) return -1;
                else if (angleB < angleA) return 1;
                return 0;
            }

            /// <summary>
            /// Integer-point version of the descending-angle comparer.
            /// </summary>
            public int SortCornersCounterClockwise(IntPoint A, IntPoint B)
            {
                double angleA = Math.Atan2(A.Y - refPointI.Y, A.X - refPointI.X);
                double angleB = Math.Atan2(B.Y - refPointI.Y, B.X - refPointI.X);
                if (angleA < angleB) return 1;
                else if (angleB < angleA) return -1;
                return 0;
            }


            /// <summary>
            /// Vertex average of an integer ring, computed in double and then cut back to long.
            /// </summary>
            public IntPoint GetCentralPoint(List<IntPoint> points)
            {
                // Enumerable.Sum over long is checked, so coordinate sums beyond the long range
                // throw OverflowException instead of wrapping.
                double XO = (points.Select(op => op.X).Sum() * 1.0) / (points.Select(op => op.X).Count() * 1.0);
                double YO = (points.Select(op => op.Y).Sum() * 1.0) / (points.Select(op => op.Y).Count() * 1.0);

                // The cast truncates toward zero: X values 0, 1, 2, 4 average to 7/4 = 1.75, which
                // becomes 1; -1.75 would become -1.
                IntPoint centroid = new IntPoint((long)XO, (long)YO);
                return centroid;
            }



        }


        /// <summary>
        /// Rebuilds the polygons as the non-zero union of all their rings after scaling to
        /// integers, which merges overlaps and outputs the result as new ExPolygons. Returns null
        /// only if GetUnion returns null.
        /// </summary>
        public static List<ExPolygonF> TrySimplifyPolygon(List<ExPolygonF> Pg1)
        {

            List<ExPolygon> expoly1 = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);

            List<ExPolygon> polys = GetUnion(expoly1);
            if (polys != null) return ExPolygonF.ExPolygonListToExPolygonFList(polys, MapProperties.DefaultIFactorGradesToInt);
            return null;
        }

        /// <summary>
        /// Single-polygon convenience that wraps Pg1 in a one-item list.
        /// </summary>
        public static List<ExPolygonF> TrySimplifyPolygon(ExPolygonF Pg1)
        {
            List<ExPolygonF> tmp = new List<ExPolygonF>();
            tmp.Add(Pg1);

            return TrySimplifyPolygon(tmp);
        }


        /// <summary>
        /// Get intersection with holes conserved after intersection process 
        /// </summary>
        public static List<ExPolygonF> GetIntersectionConservingHoles(List<ExPolygonF> Pg1, List<ExPolygonF> Pg2)
        {
            // Float wrapper that scales both lists, intersects them while cutting out every hole
            // of both inputs, and scales the result back.
            List<ExPolygon> expoly1 = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);
            List<ExPolygon> expoly2 = ExPolygonF.ExPolygonFListToExpolygonList(Pg2, MapProperties.DefaultIFactorGradesToInt);
            List<ExPolygon> newpolylist = GetIntersectionConservingHoles(expoly1, expoly2);
            if (newpolylist != null) return ExPolygonF.ExPolygonListToExPolygonFList(newpolylist, MapProperties.DefaultIFactorGradesToInt);
            return null;
        }


        /// <summary>
        /// Get intersection with holes conserved after intersection process 
        /// </summary>
        public static List<ExPolygon> GetIntersectionConservingHoles(List<ExPolygon> Pg1, List<ExPolygon> Pg2)
        {
            //PRECOMPUTE INTERSECTION WITH INT FARMES
            List<ExPolygon> APg1;
            List<ExPolygon> APg2;
            // The prefilter returns false when either list is null or empty or the overall frames
            // do not meet; an empty list is returned then, not null.
            if (!GetPotentialIntersectingPolys(Pg1, Pg2, out APg1, out APg2))
            {
                return new List<ExPolygon>();
            }

            return InternalGetIntersectionConservingHoles(APg1, APg2);
        }

        /// <summary>
        /// Subject is the union of Pg1's outer rings. Clip is Pg2's outer rings plus every hole of
        /// both inputs. After the intersection, all collected holes are subtracted with
        /// GetDifference, so hole areas are removed explicitly instead of depending on ring
        /// winding.
        /// </summary>
        private static List<ExPolygon> InternalGetIntersectionConservingHoles(List<ExPolygon> APg1, List<ExPolygon> APg2)
        {
            //PRECOMPUTE INTERSECTION WITH INT FARMES
            List<ExPolygon> Pg1;
            List<ExPolygon> Pg2;
            // Runs the same box prefilter again on lists the public caller has already filtered.
            // The second pass can only drop more polygons, because the frames it recomputes are no
            // larger than before.
            if (!GetPotentialIntersectingPolys(APg1, APg2, out Pg1, out Pg2))
            {
                return new List<ExPolygon>();
            }


            Clipper cp = new Clipper();
            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();
            // Gathers the hole rings of both inputs for the subtraction after the intersection.
            List<List<IntPoint>> holes = new List<List<IntPoint>>();

            foreach (var p in Pg1)
            {
                SimPg.Add(p.outer);
                if (p.holes != null && p.holes.Count > 0)
                {
                    holes.AddRange(p.holes);
                    // Holes join the clip set, not the subject set. Under non-zero filling, their
                    // area adds to the clip region instead of cancelling the subject's outer ring,
                    // and the later subtraction removes it.
                    cp.AddPolygons(p.holes, PolyType.ptClip);
                }
            }

            cp.AddPolygons(SimPg, PolyType.ptSubject);

            List<List<IntPoint>> SimPg2 = new List<List<IntPoint>>();
            foreach (var p in Pg2)
            {
                SimPg2.Add(p.outer);
                if (p.holes != null && p.holes.Count > 0)
                {
                    holes.AddRange(p.holes);
                    cp.AddPolygons(p.holes, PolyType.ptClip);
                }
            }
            // Clip outer rings are added after all holes; the order of adding does not change the
            // clipper's result.
            cp.AddPolygons(SimPg2, PolyType.ptClip);



            List<ExPolygon> solution = new List<ExPolygon>();
            // Non-zero fill for both sets: a point counts as inside when its winding sum over that
            // set's rings is not 0. GetDifference then removes the holes collected from both
            // inputs.
            cp.Execute(ClipType.ctIntersection, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);


            // rest holes into ex polys
            solution = GetDifference(solution, holes);

            return solution;
        }


        /// <summary>
        /// Intersects two single polygons and returns an empty list when either is null, has an
        /// empty outer ring, or its frame misses the other's. Each polygon's holes stay in its own
        /// set, so under non-zero filling a hole cuts its outer ring only when it winds the
        /// opposite way and cancels the winding to 0.
        /// </summary>
        public static List<ExPolygon> GetIntersection(ExPolygon Pg1, ExPolygon Pg2)
        {

            List<ExPolygon> solution = new List<ExPolygon>();

            // Only Count is checked on outer, so a null outer list throws here instead of
            // returning empty.
            if (Pg1 == null || Pg2 == null || Pg1.outer.Count == 0 || Pg2.outer.Count == 0) return solution;

            // Cheap frame test first: when LongRectangle.IntersectsWith reports no overlap, the
            // clipper is not run at all.
            LongRectangle PgFR1 = LongRectangle.From(Pg1);
            LongRectangle PgFR2 = LongRectangle.From(Pg2);

            if (!PgFR1.IntersectsWith(PgFR2))
                return solution;


            Clipper cp = new Clipper();


            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();
            SimPg.Add(Pg1.outer);
            // Pg1's holes go in as subject rings beside its outer ring, and Pg2's holes go in as
            // clip rings beside Pg2's outer.
            if (Pg1.holes != null)
                cp.AddPolygons(Pg1.holes, PolyType.ptSubject);
            cp.AddPolygons(SimPg, PolyType.ptSubject);

            List<List<IntPoint>> SimPg2 = new List<List<IntPoint>>();
            SimPg2.Add(Pg2.outer);
            if (Pg2.holes != null)
                cp.AddPolygons(Pg2.holes, PolyType.ptClip);
            cp.AddPolygons(SimPg2, PolyType.ptClip);



            // Any ExPolygons the clipper builds are added to the list created above, so the empty
            // list returned by the early exits has the same type as a real result.
            cp.Execute(ClipType.ctIntersection, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            return solution;
        }

        /// <summary>
        /// Get Polygonlist that's in commen in pg1 and pg2
        /// </summary>
        public static List<ExPolygonF> GetIntersection(ExPolygonF pg1, ExPolygonF pg2)
        {
            // Wraps both polygons in one-item lists and uses the list overload, which scales to
            // integers and runs the box prefilter.
            List<ExPolygonF> Pg1List = new List<ExPolygonF>();
            Pg1List.Add(pg1);

            List<ExPolygonF> Pg2List = new List<ExPolygonF>();
            Pg2List.Add(pg2);

            return GetIntersection(Pg1List, Pg2List);
        }

        /// <summary>
        /// Get Polygonlist that's in commen in Pg1 and Pg2
        /// </summary>
        public static List<ExPolygonF> GetIntersection(List<ExPolygonF> Pg1, List<ExPolygonF> Pg2)
        {
            // Both lists are scaled with the same factor, so the integer results can be scaled
            // back to float coordinates with it.
            List<ExPolygon> expoly1 = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);
            List<ExPolygon> expoly2 = ExPolygonF.ExPolygonFListToExpolygonList(Pg2, MapProperties.DefaultIFactorGradesToInt);

            List<ExPolygon> polys = GetIntersection(expoly1, expoly2);

            // A null result is passed through as null; otherwise the integer polygons are scaled
            // back.
            if (polys != null) return ExPolygonF.ExPolygonListToExPolygonFList(polys, MapProperties.DefaultIFactorGradesToInt);
            return null;

        }

        /// <summary>
        /// Get Polygonlist that's in commen in Pg1 and Pg2
        /// </summary>
        public static List<ExPolygonF> GetIntersection(List<ExPolygonF> Pg1, ExPolygonF Pg2)
        {

            // Mixed overload: wraps Pg2 in a one-item list.
            List<ExPolygonF> Pg2List = new List<ExPolygonF>();
            Pg2List.Add(Pg2);


            return GetIntersection(Pg1, Pg2List);
        }

        /// <summary>
        /// Get Ipoints that's in commen between a polygon and explygons
        /// </summary>
        public static List<ExPolygon> GetIntersection(List<IntPoint> Pg1, List<ExPolygon> Pg2)
        {

            // Builds an ExPolygon with only an outer ring from Pg1; its holes field is left as the
            // constructor sets it, which the list intersection treats as no holes when null or
            // empty.
            ExPolygon pg1epl = new ExPolygon();
            pg1epl.outer = Pg1;

            List<ExPolygon> PolysList = new List<ExPolygon>();
            PolysList.Add(pg1epl);


            // The argument order is swapped: Pg2 becomes the subject side and the wrapped ring the
            // clip side. Intersection gives the same area either way.
            List<ExPolygon> expg2 = Pg2;


            List<ExPolygon> solution = GetIntersection(expg2, PolysList);

            return solution;
        }

        /// <summary>
        /// Get Ipoints that's in commen between a polygon and explygons
        /// </summary>
        public static List<ExPolygon> GetIntersection(List<ExPolygon> Pg1, List<List<IntPoint>> Pg2)
        {
            // Turns each point list of Pg2 into an ExPolygon through ExPolygonUtils, then runs the
            // list intersection.
            List<ExPolygon> Pg2Epl = ExPolygonUtils.ExpolyListFromPointLists(Pg2);
            List<ExPolygon> solution = GetIntersection(Pg1, Pg2Epl);
            return solution;
        }

        /// <summary>
        /// Bounding-box prefilter shared by intersection and difference. It returns false when
        /// either list is null or empty, or when the frames of the two whole lists do not meet per
        /// LongRectangle.IntersectsWith. Otherwise it keeps the Pg2 members whose frame meets Pg1's
        /// overall frame, recomputes the frame of those kept members, and keeps the Pg1 members
        /// whose frame meets it. The frames are coarse: a kept polygon may still overlap nothing,
        /// so the clipper does the exact work.
        /// </summary>
        public static bool GetPotentialIntersectingPolys(List<ExPolygon> Pg1, List<ExPolygon> Pg2, out List<ExPolygon> APg1, out List<ExPolygon> APg2)
        {
            // The out lists are assigned first, so the early false returns hand back empty lists,
            // never null.
            APg1 = new List<ExPolygon>();
            APg2 = new List<ExPolygon>();

            //PRECOMPUTE INTERSECTION WITH INT FARMES
            if (Pg1 == null || Pg1.Count == 0 || Pg2 == null || Pg2.Count == 0)
            {
              
                // Null and empty inputs both end here, so callers cannot tell "nothing to compare"
                // from "frames do not meet".
                return false;
            } 

            //COMPUTE BIG AREA POLY1 AND POLY2
            LongRectangle PgFR1 = LongRectangle.From(Pg1);
            // Frames of the whole lists, from LongRectangle.From over each list.
            LongRectangle PgFR2 = LongRectangle.From(Pg2);

            if (!PgFR2.IntersectsWith(PgFR1))
                return false;
            
            // ADD APG1
            APg1 = Pg1;
            APg2 = Pg2;

            //COMPUTE POLY2 in Rect(Pg1)
            List<ExPolygon> APolyList2 = new List<ExPolygon>();
            // Keeps each Pg2 member whose own frame meets Pg1's overall frame; a member outside it
            // cannot overlap any Pg1 polygon.
            foreach (ExPolygon poly2 in APg2)
            { //Remove all no intersected polys with Pg1(commonPart);

                LongRectangle C2 = LongRectangle.From(poly2);
                    if (PgFR1.IntersectsWith(C2))
                {
                    APolyList2.Add(poly2);
                }
            }
            // ADD APG2 INTERSECTED WITH Rect(PG1)
            APg2 = APolyList2;

            //RECOMPUTE FRAME OF PG2
            PgFR2 = LongRectangle.From(APg2);
            // Pg1 is filtered against the narrowed Pg2 frame, not the first one, so a Pg1 polygon
            // near only the dropped Pg2 members is dropped as well.
            List<ExPolygon> APolyList1 = new List<ExPolygon>();
            foreach (ExPolygon poly1 in APg1)
            {
                LongRectangle C1 = LongRectangle.From(poly1);

                //Remove all no intersected polys with Pg2(commonPart)
                if (PgFR2.IntersectsWith(C1))
                {
                    APolyList1.Add(poly1);
                }
            }
            // ADD APG1
            APg1 = APolyList1;

            // True means the overall frames met. The kept members are references to the input
            // ExPolygons, not copies.
            return true;
        }


        /// <summary>
        /// Get Polygonlist that's in commen in Pg1 and Pg2
        /// </summary>
        public static List<ExPolygon> GetIntersection(List<ExPolygon> APg1, List<ExPolygon> APg2)
        {

            //PRECOMPUTE INTERSECTION WITH INT FARMES
            List<ExPolygon> Pg1;
            List<ExPolygon> Pg2;
            // Intersection with filtered inputs; an empty list, not null, is returned when the
            // prefilter fails.
            if (!GetPotentialIntersectingPolys(APg1, APg2, out Pg1, out Pg2))
            {
                return new List<ExPolygon>();
            }




            // Pg1 outers and holes form the subject set, Pg2's the clip set. A hole therefore
            // removes area only where it winds against its own outer ring and cancels the non-zero
            // count.
            Clipper cp = new Clipper();
            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();

            foreach (var p in Pg1)
            {
                // Outer rings are collected and added in one call after the loop, and the holes
                // are added per polygon as they are met.
                SimPg.Add(p.outer);
                if (p.holes != null && p.holes.Count > 0)
                    cp.AddPolygons(p.holes, PolyType.ptSubject);
            }

            cp.AddPolygons(SimPg, PolyType.ptSubject);

            List<List<IntPoint>> SimPg2 = new List<List<IntPoint>>();
            foreach (var p in Pg2)
            {
                SimPg2.Add(p.outer);
                if (p.holes != null && p.holes.Count > 0)
                    cp.AddPolygons(p.holes, PolyType.ptClip);
            }
            cp.AddPolygons(SimPg2, PolyType.ptClip);



            List<ExPolygon> solution = new List<ExPolygon>();
            // The result is a new list of ExPolygons built by the clipper from both sets' non-zero
            // regions.
            cp.Execute(ClipType.ctIntersection, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            return solution;
        }

        /// <summary>
        /// Get difference 
        /// </summary>
        public static List<ExPolygon> GetDifference(List<List<IntPoint>> Pg1, List<List<IntPoint>> Pg2)
        {
            // Each point list becomes an ExPolygon through ExPolygonUtils before the ExPolygon
            // difference runs.
            List<ExPolygon> Pg1List = ExPolygonUtils.ExpolyListFromPointLists(Pg1);

            List<ExPolygon> Pg2List = ExPolygonUtils.ExpolyListFromPointLists(Pg2);

            return GetDifference(Pg1List, Pg2List);
        }

        /// <summary>
        /// Get difference 
        /// </summary>
        public static List<ExPolygon> GetDifference(List<ExPolygon> APg1, List<ExPolygon> APg2)
        {
            // Nothing to subtract, or nothing to subtract from: the same APg1 reference is
            // returned, not a copy, so later edits to the result also change the caller's list.
            if (APg1 == null || APg1.Count == 0 || APg2 == null || APg2.Count == 0)
            {
                return APg1;
            }
            //PRECOMPUTE INTERSECTION WITH INT FARMES
            List<ExPolygon> Pg1;
            List<ExPolygon> Pg2;
            List<ExPolygon> NoIntersectPgs = new List<ExPolygon>();
            // When the frames do not meet, APg1 is returned as is and the clipper is not run.
            if (!GetPotentialIntersectingPolys(APg1, APg2, out Pg1, out Pg2))
            {
                return APg1;
            }

            // The APg1 members the prefilter dropped have frames that miss every Pg2 polygon, so
            // subtracting leaves them whole. They skip the clipper and are appended to the result
            // unchanged. Contains compares the entries the way ExPolygon.Equals does.
            NoIntersectPgs = APg1.Where(op => !Pg1.Contains(op)).ToList();

            Clipper cp = new Clipper();

            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();
            List<List<IntPoint>> SimPg2 = new List<List<IntPoint>>();

            // Each side's holes join its own ring set, so a hole takes effect only when its
            // winding cancels its outer ring under non-zero filling.
            foreach (var p in Pg1)
            {
                SimPg.Add(p.outer);
                if (p.holes != null && p.holes.Count > 0)
                    cp.AddPolygons(p.holes, PolyType.ptSubject);
            }

            cp.AddPolygons(SimPg, PolyType.ptSubject);

            foreach (var p in Pg2)
            {
                SimPg2.Add(p.outer);
                if (p.holes != null && p.holes.Count > 0)
                    cp.AddPolygons(p.holes, PolyType.ptClip);
            }


            cp.AddPolygons(SimPg2, PolyType.ptClip);

            List<ExPolygon> solution = new List<ExPolygon>();
            // Difference is subject minus clip. The untouched polygons are appended after the
            // clipper output, so the result's order is not the input order.
            cp.Execute(ClipType.ctDifference, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);
            solution.AddRange(NoIntersectPgs);
            return solution;
        }

        /// <summary>
        /// Wraps pg1 in a one-item list for the ExPolygon difference.
        /// </summary>
        public static List<ExPolygon> GetDifference(ExPolygon pg1, List<ExPolygon> APg2)
        {
            List<ExPolygon> APg1 = new List<ExPolygon>();
            APg1.Add(pg1);
            return GetDifference(APg1, APg2);
        }

        public static List<ExPolygon> GetDifference(List<ExPolygon> Pg1, List<List<IntPoint>> Pg2)
        {
            // Pg2's point lists are turned into ExPolygons, kept in the local named Pg1List, and
            // subtracted from Pg1.
            List<ExPolygon> Pg1List = ExPolygonUtils.ExpolyListFromPointLists(Pg2);

            return GetDifference(Pg1, Pg1List);
        }

        /// <summary>
        /// Get difference 
        /// </summary>
        public static List<ExPolygonF> GetDifference(List<ExPolygonF> Pg1, List<List<System.Drawing.PointF>> IPg2)
        {
            // An empty or null subtrahend returns Pg1 itself, skipping the integer scaling so the
            // float coordinates are not rounded.
            if (IPg2 == null || IPg2.Count == 0)
            {
                return Pg1;
            }

            List<ExPolygonF> Pg2exPolys = new List<ExPolygonF>();
            // Each ring becomes its own ExPolygonF through that type's constructor taking a point
            // list.
            Pg2exPolys.AddRange(IPg2.Select(op => new ExPolygonF(op)));

            return GetDifference(Pg1, Pg2exPolys);
        }

        /// <summary>
        /// Get difference 
        /// </summary>
        public static List<ExPolygonF> GetDifference(List<ExPolygonF> Pg1, List<ExPolygonF> Pg2)
        {
            // The same early return as above: Pg1 is handed back as the same reference, unscaled.
            if (Pg2 == null || Pg2.Count == 0)
            {
                return Pg1;
            }

            // Both sides are scaled with one factor before the integer difference.
            List<ExPolygon> expoly1 = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);
            List<ExPolygon> expoly2 = ExPolygonF.ExPolygonFListToExpolygonList(Pg2, MapProperties.DefaultIFactorGradesToInt);

            List<ExPolygon> solution = GetDifference(expoly1, expoly2);

            // A null from the integer difference means APg1 was null, because that method returns
            // the same list it was given.
            if (solution == null) return null;
            return ExPolygonF.ExPolygonListToExPolygonFList(solution, MapProperties.DefaultIFactorGradesToInt);

        }

        /// <summary>
        /// Get geometry difference 
        /// </summary>
        public static List<ExPolygonF> GetDifference(ExPolygonF pg1, ExPolygonF pg2)
        {

            // Single-polygon float difference through one-item lists.
            List<ExPolygonF> Pg1List = new List<ExPolygonF>();
            Pg1List.Add(pg1);

            List<ExPolygonF> Pg2List = new List<ExPolygonF>();
            Pg2List.Add(pg2);

            return GetDifference(Pg1List, Pg2List);
        }




        /// <summary>
        /// Get Polygonlist that unifies all 
        /// </summary>
        public static List<ExPolygonF> GetUnionConservingHoles(List<ExPolygonF> Pg1)
        {
            // Scales to integers, unions, and scales back. A null result is returned as null.
            List<ExPolygon> Pg1List = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);


            List<ExPolygon> polys = GetUnionConservingHoles(Pg1List);

            // Fewer than two polygons end at the early return below, so the input list itself
            // comes back, not a copy.
            if (polys == null) return null;
            return ExPolygonF.ExPolygonListToExPolygonFList(polys, MapProperties.DefaultIFactorGradesToInt);

        }


        /// <summary>
        /// Get Polygonlist that unifies all 
        /// </summary>
        public static List<ExPolygon> GetUnionConservingHoles(List<ExPolygon> Pg1)
        {

            // With 0 or 1 polygon nothing is merged and the holes are left as given; a null list
            // throws on Count.
            if (Pg1.Count < 2) return Pg1;


            Clipper cp = new Clipper();

            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();

            List<List<IntPoint>> Holes = new List<List<IntPoint>>();

            // Only outer rings are unioned; every hole of every input is gathered for subtraction
            // afterwards. A hole in one polygon is therefore cut out even where another polygon
            // covers it.
            foreach (ExPolygon pg in Pg1)
            {
                SimPg.Add(pg.outer);

                if (pg.holes != null && pg.holes.Count > 0)
                    Holes.AddRange(pg.holes);

            }

            // Only a subject set is added, so the union merges the outer rings among themselves.
            cp.AddPolygons(SimPg, PolyType.ptSubject);

            List<ExPolygon> solution = new List<ExPolygon>();
            bool success = cp.Execute(ClipType.ctUnion, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);
            // The holes run through the list difference, which boxes them against the union and
            // returns the union untouched when no frames meet.
            if (Holes.Count > 0)
                solution = GetDifference(solution, Holes);

            return solution;
        }

        /// <summary>
        /// Get Polygonlist that unifies all 
        /// </summary>
        public static List<ExPolygonF> GetUnionV2(List<ExPolygonF> Pg1, bool ShowProgress)
        {
            // Float wrapper around the parallel pairwise union, with no null check on the result
            // before scaling back.
            List<ExPolygon> Pg1List = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);


            List<ExPolygon> polys = GetUnionV2(Pg1List, ShowProgress);
            return ExPolygonF.ExPolygonListToExPolygonFList(polys, MapProperties.DefaultIFactorGradesToInt);
        }

        /// <summary>
        /// Get Polygonlist that unifies all 
        /// </summary>
        public static List<ExPolygonF> GetUnionV3(List<ExPolygonF> Pg1)
        {

            // Sequential fold: each polygon is unioned with everything merged so far, one clipper
            // run per polygon. It does the same union as GetUnionV2 without threads.
            List<ExPolygon> Pg1List = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);

            List<ExPolygon> AllFinalPolys = new List<ExPolygon>();

            // The first step unions an empty list with one polygon, so even a single input goes
            // through the clipper once.
            foreach (ExPolygon poly in Pg1List)
            { 
                List<ExPolygon> subgroup = new List<ExPolygon>();
                subgroup.Add(poly);
                AllFinalPolys = GetUnion(AllFinalPolys, subgroup);
            }

            return ExPolygonF.ExPolygonListToExPolygonFList(AllFinalPolys, MapProperties.DefaultIFactorGradesToInt);
        }


        /// <summary>
        /// Get Polygonlist that unifies all 
        /// </summary>
        public static List<ClipperLib.ExPolygon> GetUnionV2(List<ClipperLib.ExPolygon> expolylist, bool ShowProgress, string messageWait = "")
        {
            // An empty message is replaced by the default progress text.
            if (string.IsNullOrEmpty(messageWait)) messageWait = "Merging polygons...";

            // Each input starts as its own one-item group, and each round merges pairs of groups.
            List<ExPolygon>[] expolArray = new List<ExPolygon>[expolylist.Count];

            int igp = 0;
            foreach (ExPolygon p in expolylist)
            {
                expolArray[igp] = new List<ExPolygon>();
                expolArray[igp].Add(p);
                igp++;
            }

            // Bound for the progress bar: floor(log2 n) + 2, which is 4 for 5 inputs. The loop
            // runs ceil(log2 n) rounds, 3 for 5 inputs, so the bar does not reach its end.
            int taskcount = (int)(Math.Log(expolylist.Count, 2)) + 2;
            int taskpercent = 0;
            int arraySize;
            List<ExPolygon>[] solution;
            do
            {
                // Half the groups, rounded up. With 5 groups the rounds give 3, then 2, then 1:
                // pairs (0,1) and (2,3) merge and group 4 is carried over, and so on.
                arraySize = expolArray.Length / 2 + expolArray.Length % 2;
                if (ShowProgress)
                {
                    WaitformThreaded.SetPanelProgressBar(messageWait, taskcount, taskpercent++, false, false);
                }
                solution = new List<ExPolygon>[arraySize];

                // Each i writes only solution[i] and reads only groups 2i and 2i+1, and GetUnion
                // makes its own Clipper, so the iterations share no writable state.
                Parallel.For(0, solution.Length, i =>
                {
                    int idATask = i * 2;
                    int idBTask = i * 2 + 1;

                    // Pair check: with an odd count, the last index has no partner and is copied
                    // forward unchanged.
                    if (expolArray.Length - 1 >= idBTask)
                    {
                        solution[i] = GetUnion(expolArray[idATask], expolArray[idBTask]);

                    }
                    else
                    {
                        //FIX EXPOLY SERIALIZABLE
                        solution[i] = new List<ExPolygon>();
                        // The carried group is copied into a new list instead of reusing the
                        // previous round's list object.
                        solution[i].AddRange(expolArray[idATask]);
                    }
                });

                expolArray = solution;
            }
            while (solution.Length > 1);

            // An empty input ends after one round with a zero-length array and returns an empty
            // list. A single input is returned without being run through the clipper.
            List<ExPolygon> finalres = expolArray.Length > 0 ? expolArray[0] : new List<ExPolygon>();
            return finalres;
        }

        /// <summary>
        /// The same pairwise parallel union as GetUnionV2, reporting progress through taskpercent
        /// instead of a progress window.
        /// </summary>
        public static List<ClipperLib.ExPolygon> GetUnionV4(List<ClipperLib.ExPolygon> expolylist, ref int taskpercent)
        {

            List<ExPolygon>[] expolArray = new List<ExPolygon>[expolylist.Count];

            int igp = 0;
            foreach (ExPolygon p in expolylist)
            {
                expolArray[igp] = new List<ExPolygon>();
                expolArray[igp].Add(p);
                igp++;
            }

            int taskcount = (int)(Math.Log(expolylist.Count, 2)) + 2;
            int taskstep = 0;
            int arraySize;
            List<ExPolygon>[] solution;
            do
            {
                arraySize = expolArray.Length / 2 + expolArray.Length % 2;
                // Percent from the round counter: with taskcount 4 (5 inputs) the three rounds
                // write 0, 25 and 50. It is written before each round, never inside the parallel
                // body.
                taskpercent = (taskstep * 100) / taskcount;
                taskstep++;
                solution = new List<ExPolygon>[arraySize];

                Parallel.For(0, solution.Length, i =>
                {
                    int idATask = i * 2;
                    int idBTask = i * 2 + 1;

                    if (expolArray.Length - 1 >= idBTask)
                    {
                        solution[i] = GetUnion(expolArray[idATask], expolArray[idBTask]);

                    }
                    else
                    {
                        solution[i] = new List<ExPolygon>();
                        solution[i].AddRange(expolArray[idATask]);
                    }
                });

                expolArray = solution;
            }
            while (solution.Length > 1);

            List<ExPolygon> finalres = expolArray.Length > 0 ? expolArray[0] : new List<ExPolygon>();

            return finalres;
        }


        /// <summary>
        /// Get Polygonlist that unifies subjects with the clip polygon.
        /// </summary>
        public static List<ExPolygon> GetUnionZonasARodear(List<ExPolygon> Pg1, List<IntPoint> Pg2)
        {
            // The subject is Pg1's outer rings. The clip is Pg1's holes plus the ring Pg2. Union
            // keeps any point inside either set, so the result covers every Pg1 outer ring and
            // Pg2.
            Clipper cp = new Clipper();

            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();
            foreach (ExPolygon pg in Pg1)
            {
                SimPg.Add(pg.outer);
                if (pg.holes != null && pg.holes.Count > 0)
                    cp.AddPolygons(pg.holes, PolyType.ptClip);
            }

            cp.AddPolygons(SimPg, PolyType.ptSubject);

            List<List<IntPoint>> SimPg2 = new List<List<IntPoint>>();
            SimPg2.Add(Pg2);

            cp.AddPolygons(SimPg2, PolyType.ptClip);

            List<ExPolygon> solution = new List<ExPolygon>();
            // A new list is returned; the inputs are not changed.
            cp.Execute(ClipType.ctUnion, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);
            return solution;
        }
        /// <summary>
        /// Get Polygonlist that unifies all 
        /// </summary>
        public static List<ExPolygonF> GetUnion(List<ExPolygonF> Pg1)
        {
            // Float wrapper: scales, unions with the single-list GetUnion, and scales back.
            List<ExPolygon> Pg1List = ExPolygonF.ExPolygonFListToExpolygonList(Pg1, MapProperties.DefaultIFactorGradesToInt);


            List<ExPolygon> polys = GetUnion(Pg1List);
            return ExPolygonF.ExPolygonListToExPolygonFList(polys, MapProperties.DefaultIFactorGradesToInt);

        }

        /// <summary>
        /// Get Polygonlist that unifies all 
        /// </summary>
        public static List<ExPolygon> GetUnion(List<ExPolygon> Pg1)
        {

            // Non-zero union of the outer rings and holes of all polygons together as one subject
            // set.
            Clipper cp = new Clipper();

            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();
            foreach (ExPolygon pg in Pg1)
            {
                SimPg.Add(pg.outer);

                // Holes are subject rings like the outers, so a hole stays open only if its
                // winding cancels the outer ring's to 0; a hole wound the same way is filled.
                if (pg.holes != null && pg.holes.Count > 0)
                    cp.AddPolygons(pg.holes, PolyType.ptSubject);
            }

            cp.AddPolygons(SimPg, PolyType.ptSubject);



            List<ExPolygon> solution = new List<ExPolygon>();
            // The bool from Execute is not checked, so a failed run returns whatever the clipper
            // left in solution.
            bool res = cp.Execute(ClipType.ctUnion, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            return solution;
        }


        /// <summary>
        /// Get Polygonlist that's union from subjects and clips  
        /// Union is Subjects.retain(clips) + clips.discard(Subjects)
        /// </summary>
        public static List<ExPolygon> GetUnion(List<ExPolygon> Pg1, List<ExPolygon> Pg2)
        {

            // Two-set union: Pg1's rings as subject and Pg2's as clip, each set read with non-zero
            // filling. GetUnionV2 and GetUnionV4 use this for every pair merge.
            Clipper cp = new Clipper();

            List<List<IntPoint>> SimPg = new List<List<IntPoint>>();
            foreach (ExPolygon pg in Pg1)
            {
                SimPg.Add(pg.outer);

                if (pg.holes != null && pg.holes.Count > 0)
                    cp.AddPolygons(pg.holes, PolyType.ptSubject);
            }

            cp.AddPolygons(SimPg, PolyType.ptSubject);


            List<List<IntPoint>> SimPg2 = new List<List<IntPoint>>();

            foreach (ExPolygon pg in Pg2)
            {
                SimPg2.Add(pg.outer);

                if (pg.holes != null && pg.holes.Count > 0)
                    cp.AddPolygons(pg.holes, PolyType.ptClip);
            }


            cp.AddPolygons(SimPg2, PolyType.ptClip);


            List<ExPolygon> solution = new List<ExPolygon>();
            bool res = cp.Execute(ClipType.ctUnion, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);

            return solution;
        }


        /// <summary>
        /// Get Area
        /// </summary>
        public static double GetArea(List<ExPolygon> polys)
        {

            // Sums GetArea of each polygon; a null or empty list gives 0.
            if (polys == null || polys.Count == 0) return 0;
            else
            {
                double tmparea = 0;
                foreach (ExPolygon pl in polys)
                {
                    tmparea += GetArea(pl);
                }
                return tmparea;
            }
        }
        /// <summary>
        /// Absolute area of the outer ring minus the absolute area of each hole, so ring winding
        /// does not affect the result. Example: outer 10×10 = 100, one 2×3 hole = 6, area 94. The
        /// result is in squared integer units.
        /// </summary>
        public static double GetArea(ExPolygon poly)
        {
            if (poly == null) return 0;
            else
            {
                double tmparea = 0;

                // area of outer layer
                tmparea += Math.Abs(Clipper.Area(poly.outer));

                if (poly.holes != null && poly.holes.Count > 0)
                {
                    // remove area of holes
                    foreach (var op in poly.holes)
                    {
                        tmparea -= Math.Abs(Clipper.Area(op));
                    }
                }


                return tmparea;
            }
        }

        /// <summary>
        /// Scales one float polygon and measures it. The result stays in squared scaled-integer
        /// units, without the division the list overload below applies.
        /// </summary>
        public static double GetArea(ExPolygonF polyf)
        {
            if (polyf == null || polyf.outer == null) return 0;
            return GetArea(polyf.ToExPolygon(MapProperties.DefaultIFactorGradesToInt));
        }

        public static double GetArea(List<ExPolygonF> polyflist)
        {
            // Dividing by the factor squared converts squared integer units back to squared float
            // units: an area of 100 in float units becomes 100·f² after scaling by f, and this
            // division restores 100.
            double tmparea = Math.Abs(GetArea(ExPolygonF.ExPolygonFListToExpolygonList(polyflist, MapProperties.DefaultIFactorGradesToInt)) / (MapProperties.DefaultIFactorGradesToInt * MapProperties.DefaultIFactorGradesToInt));
            return tmparea;
        }


        /// <summary>
        /// Converts the point ring to an integer ExPolygon through ExPolygonUtils and measures it
        /// in squared scaled units.
        /// </summary>
        public static double GetArea(List<System.Drawing.PointF> polyf)
        {
            return GetArea(ExPolygonUtils.PointFListToExPolygon(polyf, MapProperties.DefaultIFactorGradesToInt));
        }


        public static double GetArea(List<IntPoint> poly)
        {
            if (poly == null) return 0;
            // Signed area straight from Clipper.Area, without Math.Abs, so the sign follows the
            // ring's winding, unlike the ExPolygon overloads.
            return Clipper.Area(poly);
        }

    }
}
