/*
 * Provides an integer axis-aligned bounding box and three 2D segment types over float, double and
 * long points. LongRectangle orders its bounds at construction so that Left <= Right and Down <=
 * Up. It builds bounding boxes from Clipper point lists and polygons and tests containment,
 * overlap and exact rectangular shape. The three segment classes share one parametric intersection
 * routine that reports colinear overlap separately, and each turns a point ring into edges.
 * SegmentF also measures point and segment distances, which its collection search uses after
 * narrowing both collections to the segments near the overlap of their bounding boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ModestRLib.Geometry;
using TorleNo;
using ClipperLib;

namespace ModestRLib.Geometry
{
	/// <summary>
	/// Up is the larger Y bound and Down the smaller. The property setters store values as given,
	/// so the ordering holds only for bounds set by a constructor or the From methods.
	/// </summary>
	public class LongRectangle
	{

		long _Left;
		long _Right;
		long _Up;
		long _Down;

		public long Left
		{
			get
			{
				return _Left;
			}
			set
			{
				_Left = value;
			}

		}

		public long Right
		{
			get
			{
				return _Right;
			}
			set
			{
				_Right = value;
			}

		}

		public long Up
		{
			get
			{
				return _Up;
			}
			set
			{
				_Up = value;
			}

		}

		public long Down
		{
			get
			{
				return _Down;
			}
			set
			{
				_Down = value;
			}

		}

		public long Width
		{
			get
			{
				return _Right - Left;
			}
		}

		public long Height
		{
			get
			{
				return _Up - _Down;
			}
		}


		/// <summary>
		/// Bounds may arrive in any order and are swapped into place, so (5, 1, 0, 3) yields Left
		/// 1, Right 5, Up 3, Down 0.
		/// </summary>
		public LongRectangle(long Left, long Right, long Up, long Down)
		{
			if (Left < Right)
			{
				_Left = Left;
				_Right = Right;
			}
			else
			{
				_Left = Right;
				_Right = Left;
			}

			if (Down < Up)
			{
				_Up = Up;
				_Down = Down;
			}
			else
			{
				_Up = Down;
				_Down = Up;
			}
		}

		public LongRectangle(LongRectangle rect)
		{
			_Left = rect.Left;
			_Right = rect.Right;
			_Up = rect.Up;
			_Down = rect.Down;
		}

		/// <summary>
		/// Wraps the polygon in a one-item list so the enumerable overload does the scan.
		/// </summary>
		public static LongRectangle From(ExPolygon poly)
		{
			List<ExPolygon> lpoly = new List<ExPolygon>(); lpoly.Add(poly);
			return From(lpoly);
		}

		/// <summary>
		/// The points become the outer ring of a polygon with no holes.
		/// </summary>
		public static LongRectangle From(List<IntPoint> plist)
		{
			ExPolygon ep = new ClipperLib.ExPolygon();
			ep.outer = plist;
			return From(ep);
		}

		/// <summary>
		/// Only outer rings are scanned; holes are ignored. With no points, min stays at
		/// long.MaxValue and max at long.MinValue, and the constructor swap turns that into a box
		/// spanning the whole long range.
		/// </summary>
		public static LongRectangle From(System.Collections.Generic.IEnumerable<ExPolygon> plist)
		{
			IntPoint minPoint = new IntPoint(long.MaxValue, long.MaxValue);
			IntPoint maxPoint = new IntPoint(long.MinValue, long.MinValue);
			foreach (ExPolygon ep in plist)
				foreach (IntPoint p in ep.outer)
				{
					if (p.X < minPoint.X) minPoint.X = p.X;
					if (p.X > maxPoint.X) maxPoint.X = p.X;
					if (p.Y < minPoint.Y) minPoint.Y = p.Y;
					if (p.Y > maxPoint.Y) maxPoint.Y = p.Y;
				}
			return new LongRectangle( minPoint.X, maxPoint.X, maxPoint.Y, minPoint.Y);
		}


		/// <summary>
		/// Corners come out as top-left, bottom-left, bottom-right, top-right, with Y growing
		/// upward.
		/// </summary>
		public List<IntPoint> ToPointList()
		{
			List<IntPoint> lp = new List<IntPoint>();
			lp.Add(new IntPoint(Left, Up));
			lp.Add(new IntPoint(Left, Down));
			lp.Add(new IntPoint(Right, Down));
			lp.Add(new IntPoint(Right, Up));
			return lp;
		}

		/// <summary>
		/// The ring counts as a rectangle when its points and the four corners of its own bounding
		/// box are the same set: every point must be a corner and every corner must appear.
		/// Repeated points pass. The ring (0,0),(5,0),(10,0),(10,5),(0,5) fails because (5,0) is
		/// not a corner of the 0..10 by 0..5 box.
		/// </summary>
		public static bool IsRectangle(List<IntPoint> plist)
		{
			List<IntPoint> lp = From(plist).ToPointList();
			foreach (IntPoint p in plist)
				if (!lp.Contains(p))
					return false;
			return lp.All(p => plist.Contains(p));
		}

		/// <summary>
		/// Any hole rules the polygon out; a null holes list counts as none.
		/// </summary>
		public static bool IsRectangle(ClipperLib.ExPolygon poly)
		{
			if (poly.holes != null && poly.holes.Count>0)
				return false;
			return IsRectangle(poly.outer);
		}

		/// <summary>
		/// Exactly one polygon is required; an empty list or several polygons return false.
		/// </summary>
		public static bool IsRectangle(List<ClipperLib.ExPolygon> plist)
		{
			if (plist.Count != 1 )
				return false;
			if (plist[0].holes != null && plist[0].holes.Count > 0)
				return false;
			return IsRectangle(plist[0].outer);
		}

		/// <summary>
		/// All four bounds are inclusive, so points on an edge are contained.
		/// </summary>
		public bool Contains(Point p)
		{
			if (p.X < Left)
				return false;
			if (p.X > Right)
				return false;
			if (p.Y < Down)
				return false;
			if (p.Y > Up)
				return false;
			return true;
		}
		/// <summary>
		/// True when the other box lies fully inside this one; shared edges are allowed.
		/// </summary>
		public bool Contains(LongRectangle p)
		{
			if (p.Left < Left)
				return false;
			if (p.Right > Right)
				return false;
			if (p.Down < Down)
				return false;
			if (p.Up > Up)
				return false;
			return true;
		}

		/// <summary>
		/// The comparisons are strict, so boxes that only share an edge or a corner count as
		/// intersecting.
		/// </summary>
		public bool IntersectsWith(LongRectangle otherRect)
		{
			if (Left > otherRect.Right) return false;
			if (Right < otherRect.Left) return false;
			if (Up < otherRect.Down) return false;
			if (Down > otherRect.Up) return false;
			return true;
		}

		public bool Contains(long lon, long lat)
		{
			if (lon < Left)
				return false;
			if (lon > Right)
				return false;
			if (lat < Down)
				return false;
			if (lat > Up)
				return false;
			return true;
		}

		/// <summary>
		/// Instances match only when their runtime types are identical and all four bounds are
		/// equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
				return false;
			LongRectangle p = (LongRectangle)obj;
			return p.Left == Left && p.Right == Right && p.Up == Up && p.Down == Down;
		}
	}

}

namespace ModestRLib.Geometry
{
	/// <summary>
	/// Segment between two float points; both ends are public fields that callers may reassign.
	/// </summary>
	public class SegmentF
	{
		public PointF A;
		public PointF B;

		public SegmentF(PointF A, PointF B)
		{
			this.A = A;
			this.B = B;
		}

		public double MinimalDistanceTo(PointF outerpoint)
		{
			PointF v = A;
			PointF w = B;

			double dx = w.X - v.X;
			double dy = w.Y - v.Y;
			// A zero-length segment is a single point, so the plain point distance is the answer.
			if (dx == 0.0 && dy == 0.0) return MathUtils.Euclidean.EuclideanDistance(v, outerpoint);   // v == w case

			// Consider the line extending the segment, parameterized as v + t (w - v).
			// We find projection of point p onto the line.
			// It falls where t = [(p-v) . (w-v)] / |w-v|^2
			// We clamp t from [0,1] to handle points outside the segment.
			double t = ((outerpoint.X - v.X) * dx + (outerpoint.Y - v.Y) * dy) / (dx * dx + dy * dy);
			// Example: A(0,0), B(10,0) and point (15,3) give t = 15*10/100 = 1.5. That clamps to
			// B, and the distance is sqrt(25+9), about 5.83.
			PointF projection;
			if (t < 0)
				projection = v;
			else if (t > 1)
				projection = w;
			else
				projection = new PointF(
					(float)(v.X + t * dx),
					(float)(v.Y + t * dy));

			return MathUtils.Euclidean.EuclideanDistance(projection, outerpoint);
		}
		/// <summary>
		/// Segments that touch are at distance 0. Otherwise the closest pair of points includes an
		/// endpoint of one segment, so the four endpoint-to-segment distances are enough.
		/// </summary>
		public double MinimalDistanceTo(SegmentF othersegment)
		{
			bool Colinear;
			PointF pintersect;
			bool iintersect = SegmentsIntersectionPoint(A, B, othersegment.A, othersegment.B, out pintersect, out Colinear);
			if (iintersect) // colineales solo se tocan si se solapan (SegmentsIntersectionPoint lo comprueba)
				return 0;
			double mindist = Math.Min(MinimalDistanceTo(othersegment.A), MinimalDistanceTo(othersegment.B));
			double mindist2 = Math.Min(othersegment.MinimalDistanceTo(A), othersegment.MinimalDistanceTo(B));
			return Math.Min(mindist, mindist2);
		}

		public bool IntersectWith(SegmentF othersegment)
		{
			return SegmentsIntersect(A, B, othersegment.A, othersegment.B);
		}
		/// <summary>
		/// Only proper crossings count: colinear overlaps return false here even though
		/// SegmentsIntersectionPoint reports them as true.
		/// </summary>
		public static bool SegmentsIntersect(PointF Seg1Init, PointF Seg1End, PointF Seg2Init, PointF Seg2End)
		{
			bool colinear;
			PointF p;
			return SegmentsIntersectionPoint(Seg1Init, Seg1End, Seg2Init, Seg2End, out p, out colinear) && !colinear;
		}

		/// <summary>
		/// Solves Seg1Init + ua*(Seg1End-Seg1Init) = Seg2Init + ub*(Seg2End-Seg2Init). div is the
		/// cross product of the two directions and is zero for parallel lines; ua here still holds
		/// only the numerator.
		/// </summary>
		public static bool SegmentsIntersectionPoint(PointF Seg1Init, PointF Seg1End, PointF Seg2Init, PointF Seg2End, out PointF result, out bool colinear)
		{
			result = new PointF(0, 0);
			colinear = false;
			double x;
			double y;
			y = Seg1Init.Y - Seg2Init.Y;
			x = Seg2End.X - Seg2Init.X;
			double ya = Seg1Init.X - Seg2Init.X;
			double yb = Seg2End.Y - Seg2Init.Y;
			double yc = Seg1End.X - Seg1Init.X;
			double yd = Seg1End.Y - Seg1Init.Y;
			double div = yc * yb - yd * x;
			double ua = y * x - ya * yb;

			if (div == 0)
			{
				// Parallel lines with a zero numerator coincide. Overlap is then decided by
				// whether Seg1Init lies in Seg2's bounding box or Seg2Init lies in Seg1's, and
				// that start point is returned.
				if (ua == 0)
				{
					colinear = true;
					if (Math.Min(Seg2Init.X, Seg2End.X) <= Seg1Init.X && Seg1Init.X <= Math.Max(Seg2Init.X, Seg2End.X) && Math.Min(Seg2Init.Y, Seg2End.Y) <= Seg1Init.Y && Seg1Init.Y <= Math.Max(Seg2Init.Y, Seg2End.Y))
					{
						result = Seg1Init;
						return true;
					}
					else if (Math.Min(Seg1Init.X, Seg1End.X) <= Seg2Init.X && Seg2Init.X <= Math.Max(Seg1Init.X, Seg1End.X) && Math.Min(Seg1Init.Y, Seg1End.Y) <= Seg2Init.Y && Seg2Init.Y <= Math.Max(Seg1Init.Y, Seg1End.Y))
					{
						result = Seg2Init;
						return true;
					}
					else return false;
				}
				return false; //Its just paralel lines
			}
			// Both parameters must lie in [0,1] with the ends included, so segments meeting at a
			// shared vertex intersect. Example: (0,0)-(2,2) against (0,2)-(2,0) gives div = -8, ua
			// = -4/-8 = 0.5 and ub = 0.5, so the result is (1,1).
			ua = ua / div;
			if (ua < 0 || ua > 1)
				return false;
			double ub = y * yc - ya * yd;
			ub = ub / div;
			if (ub < 0 || ub > 1)
				return false;
			result = new PointF((float)(Seg1Init.X + ua * yc), (float)(Seg1Init.Y + ua * yd));

			return true;
		}

		/// <summary>
		/// Builds edges between consecutive points, skipping zero-length ones. A closing edge is
		/// added only when the first and last points differ, so [a,b,c] and [a,b,c,a] both yield
		/// ab, bc and ca.
		/// </summary>
		public static List<SegmentF> GetSegments(List<PointF> polygon)
		{
			if (polygon == null)
				return null;
			List<SegmentF> segs = new List<SegmentF>();
			for (int i = 1; i < polygon.Count; i++)
			{
				if (polygon[i - 1] != polygon[i])
					segs.Add(new SegmentF(polygon[i - 1], polygon[i]));
			}
			if (polygon[0] != polygon[polygon.Count - 1])
			{
				segs.Add(new SegmentF(polygon[polygon.Count - 1], polygon[0]));
			}
			return segs;
		}

		/// <summary>
		/// A threshold of 0 means the search exits early only when two segments actually touch.
		/// </summary>
		public static double MinimalDistanceBetweenSegmentCollections(List<SegmentF> segmentsA, List<SegmentF> segmentsB, ref TaskUtils.ExternCancelation cancellationToken)
		{
			return Internal_DistanceBetweenSegmentCollections(segmentsA, segmentsB, ref cancellationToken, 0);
		}

		/// <summary>
		/// The search stops at the first pair within the threshold, so the returned flag is
		/// reliable but the distance behind it need not be the true minimum.
		/// </summary>
		public static bool CheckSegmentCollectionsIntersectOrContiguous(List<SegmentF> segmentsA, List<SegmentF> segmentsB, ref TaskUtils.ExternCancelation cancellationToken, double minimaldistanceThreshoold = 0)
		{
			double mindist = Internal_DistanceBetweenSegmentCollections(segmentsA, segmentsB, ref cancellationToken, minimaldistanceThreshoold);
			return mindist <= minimaldistanceThreshoold;
		}

		/// <summary>
		/// Narrows both collections first. If neither bounding box holds the other, only segments
		/// whose own box meets the overlap of the two boxes are kept. If the overlap is missing or
		/// leaves one side empty, both boxes grow by 1 and the test repeats. The remaining pairs
		/// are then compared in parallel: each worker keeps its own minimum and merges it into
		/// totalMin under a lock.
		/// </summary>
		private static double Internal_DistanceBetweenSegmentCollections(List<SegmentF> segmentsA, List<SegmentF> segmentsB, ref TaskUtils.ExternCancelation cancellationToken, double minimaldistanceThreshoold = 0)
		{
			CoordsRectangle intersection;
			bool intersect = false;
			double totalMin = double.MaxValue;

			// A ref parameter cannot be captured by a lambda, so the parallel body reads this
			// local copy.
			TaskUtils.ExternCancelation lcancellationToken = cancellationToken;

			//Reduce segments and repeat operation if the reduction is deemed appropriate

			CoordsRectangle rectA = CoordsRectangle.From(segmentsA);
			CoordsRectangle rectB = CoordsRectangle.From(segmentsB);

			List<SegmentF> ls1 = null;
			List<SegmentF> ls2 = null;

			bool signal = false;


			do
			{
				intersection = null;
				// When one box holds the other, intersection stays null and the full collections
				// are searched.
				if (rectA.ContainsOrColinear(rectB) || rectB.ContainsOrColinear(rectA))
				{
					signal = true;
				}
				else
				{
					intersection = rectA.IntersectionWith(rectB);
					if (intersection != null)
					{
						ls1 = segmentsA.Where((s) => { return intersection.IntersectsWith(CoordsRectangle.From(new List<SegmentF> { s })); }).ToList();
						ls2 = segmentsB.Where((s) => { return intersection.IntersectsWith(CoordsRectangle.From(new List<SegmentF> { s })); }).ToList();
					}
					if (intersection == null || ls1.Count == 0 || ls2.Count == 0)
					{
						rectA.Inflate(1);
						rectB.Inflate(1);
					}
					signal = intersection != null && ls1.Count > 0 && ls2.Count > 0;
				}
			} while (!signal);

			if (intersection != null)
			{
				segmentsA = ls1;
				segmentsB = ls2;
			}

			System.Threading.Tasks.Parallel.ForEach<SegmentF, double>(segmentsA,
				() => double.MaxValue, // initial state
				(segmentA, loopState, submin) =>
				{

					// Stop prevents new iterations from starting, but the current iteration still
					// finishes its inner loop.
					if (lcancellationToken.Cancel) loopState.Stop();
					foreach (SegmentF segmentB in segmentsB)
					{
						double mindist = segmentA.MinimalDistanceTo(segmentB);
						if (submin > mindist) submin = mindist;
						if (submin <= minimaldistanceThreshoold)
							break;
					}
					// Reaching the threshold halts the whole loop, and intersect records whether
					// the hit was an exact touch; in that case the final result is forced to 0.
					if (submin <= minimaldistanceThreshoold)
					{
						lock (segmentsA)
							intersect = (submin == 0);
						loopState.Stop();
					}
					return submin;
				},
				(d) =>
				{
					// Runs once per worker with that worker's minimum; the lock serialises the
					// merges.
					lock (segmentsA)
					{
						if (d < totalMin) totalMin = d;
					}
				}//final action
			);
			if (intersect)
				totalMin = 0;
			return totalMin;
		}
	}

	/// <summary>
	/// Same intersection and edge-building logic as SegmentF over double-precision points, but
	/// without distance methods.
	/// </summary>
	public class SegmentDouble
	{
		public PointD A;
		public PointD B;

		public SegmentDouble(PointD A, PointD B)
		{
			this.A = A;
			this.B = B;
		}

		public bool IntersectWith(SegmentDouble othersegment)
		{
			return SegmentsIntersect(A, B, othersegment.A, othersegment.B);
		}
		public static bool SegmentsIntersect(PointD Seg1Init, PointD Seg1End, PointD Seg2Init, PointD Seg2End)
		{
			bool colinear;
			PointD p;
			return SegmentsIntersectionPoint(Seg1Init, Seg1End, Seg2Init, Seg2End, out p, out colinear) && !colinear;
		}

		public static bool SegmentsIntersectionPoint(PointD Seg1Init, PointD Seg1End, PointD Seg2Init, PointD Seg2End, out PointD result, out bool colinear)
		{
			result = new PointD(0, 0);
			colinear = false;
			double x;
			double y;
			y = Seg1Init.Y - Seg2Init.Y;
			x = Seg2End.X - Seg2Init.X;
			double ya = Seg1Init.X - Seg2Init.X;
			double yb = Seg2End.Y - Seg2Init.Y;
			double yc = Seg1End.X - Seg1Init.X;
			double yd = Seg1End.Y - Seg1Init.Y;
			double div = yc * yb - yd * x;
			double ua = y * x - ya * yb;

			if (div == 0)
			{
				if (ua == 0)
				{
					colinear = true;
					if (Math.Min(Seg2Init.X, Seg2End.X) <= Seg1Init.X && Seg1Init.X <= Math.Max(Seg2Init.X, Seg2End.X) && Math.Min(Seg2Init.Y, Seg2End.Y) <= Seg1Init.Y && Seg1Init.Y <= Math.Max(Seg2Init.Y, Seg2End.Y))
					{
						result = Seg1Init;
						return true;
					}
					else if (Math.Min(Seg1Init.X, Seg1End.X) <= Seg2Init.X && Seg2Init.X <= Math.Max(Seg1Init.X, Seg1End.X) && Math.Min(Seg1Init.Y, Seg1End.Y) <= Seg2Init.Y && Seg2Init.Y <= Math.Max(Seg1Init.Y, Seg1End.Y))
					{
						result = Seg2Init;
						return true;
					}
					else return false;
				}
				return false; //Its just paralel lines
			}
			ua = ua / div;
			if (ua < 0 || ua > 1)
				return false;
			double ub = y * yc - ya * yd;
			ub = ub / div;
			if (ub < 0 || ub > 1)
				return false;
			// The intersection keeps full double precision because no cast is applied.
			result = new TorleNo.PointD((Seg1Init.X + ua * yc), (Seg1Init.Y + ua * yd));

			return true;
		}

		public static List<SegmentDouble> GetSegments(List<PointD> polygon)
		{
			if (polygon == null)
				return null;
			List<SegmentDouble> segs = new List<SegmentDouble>();
			for (int i = 1; i < polygon.Count; i++)
			{
				if (polygon[i - 1] != polygon[i])
					segs.Add(new SegmentDouble(polygon[i - 1], polygon[i]));
			}
			if (polygon[0] != polygon[polygon.Count - 1])
			{
				segs.Add(new SegmentDouble(polygon[polygon.Count - 1], polygon[0]));
			}
			return segs;
		}
	}

	/// <summary>
	/// Same logic over Clipper integer points. The arithmetic runs in double and the long casts
	/// truncate toward zero, so a crossing at (2.7, -1.5) becomes (2, -1).
	/// </summary>
	public class SegmentD
	{
		public IntPoint A;
		public IntPoint B;

		public SegmentD(IntPoint A, IntPoint B)
		{
			this.A = A;
			this.B = B;
		}

		public bool IntersectWith(SegmentD othersegment)
		{
			return SegmentsIntersect(A, B, othersegment.A, othersegment.B);
		}
		public static bool SegmentsIntersect(IntPoint Seg1Init, IntPoint Seg1End, IntPoint Seg2Init, IntPoint Seg2End)
		{
			bool colinear;
			IntPoint p;
			return SegmentsIntersectionPoint(Seg1Init, Seg1End, Seg2Init, Seg2End, out p, out colinear) && !colinear;
		}

		public static bool SegmentsIntersectionPoint(IntPoint Seg1Init, IntPoint Seg1End, IntPoint Seg2Init, IntPoint Seg2End, out IntPoint result, out bool colinear)
		{
			result = new IntPoint(0, 0);
			colinear = false;
			double x;
			double y;
			y = Seg1Init.Y - Seg2Init.Y;
			x = Seg2End.X - Seg2Init.X;
			double ya = Seg1Init.X - Seg2Init.X;
			double yb = Seg2End.Y - Seg2Init.Y;
			double yc = Seg1End.X - Seg1Init.X;
			double yd = Seg1End.Y - Seg1Init.Y;
			double div = yc * yb - yd * x;
			double ua = y * x - ya * yb;

			if (div == 0)
			{
				if (ua == 0)
				{
					colinear = true;
					if (Math.Min(Seg2Init.X, Seg2End.X) <= Seg1Init.X && Seg1Init.X <= Math.Max(Seg2Init.X, Seg2End.X) && Math.Min(Seg2Init.Y, Seg2End.Y) <= Seg1Init.Y && Seg1Init.Y <= Math.Max(Seg2Init.Y, Seg2End.Y))
					{
						result = Seg1Init;
						return true;
					}
					else if (Math.Min(Seg1Init.X, Seg1End.X) <= Seg2Init.X && Seg2Init.X <= Math.Max(Seg1Init.X, Seg1End.X) && Math.Min(Seg1Init.Y, Seg1End.Y) <= Seg2Init.Y && Seg2Init.Y <= Math.Max(Seg1Init.Y, Seg1End.Y))
					{
						result = Seg2Init;
						return true;
					}
					else return false;
				}
				return false; //Its just paralel lines
			}
			ua = ua / div;
			if (ua < 0 || ua > 1)
				return false;
			double ub = y * yc - ya * yd;
			ub = ub / div;
			if (ub < 0 || ub > 1)
				return false;
			result = new IntPoint((long)(Seg1Init.X + ua * yc), (long)(Seg1Init.Y + ua * yd));

			return true;
		}

		/// <summary>
		/// Uses the same consecutive-edge and closing-edge rule as SegmentF.GetSegments.
		/// </summary>
		public static List<SegmentD> GetSegments(List<IntPoint> polygon)
		{
			if (polygon == null)
				return null;
			List<SegmentD> segs = new List<SegmentD>();
			for (int i = 1; i < polygon.Count; i++)
			{
				if (polygon[i - 1] != polygon[i])
					segs.Add(new SegmentD(polygon[i - 1], polygon[i]));
			}
			if (polygon[0] != polygon[polygon.Count - 1])
			{
				segs.Add(new SegmentD(polygon[polygon.Count - 1], polygon[0]));
			}
			return segs;
		}
	}
}
