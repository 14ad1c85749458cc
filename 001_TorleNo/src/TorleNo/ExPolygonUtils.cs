/*
 * Converts ExPolygon shapes, an integer outer ring plus optional integer hole rings, to and from a
 * pipe-delimited text form, scaled PointF lists and JPolygon objects. Scaling divides or
 * multiplies by a caller-supplied integer factor, so the same factor must be used in both
 * directions. The equality helpers compare rings point by point in order, and ListsEquals matches
 * whole polygons regardless of list order.
 */
using ClipperLib;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xurxo;

namespace TorleNo
{
	public static class ExPolygonUtils
	{
		/// <summary>
		/// Reads the layout ExPolygonToString writes: an "outer" token, then "x;y" tokens up to
		/// "hole", with each "hole" token opening a new hole ring. Unknown tokens are skipped,
		/// outer is always created while holes stays null without a hole section, and long.Parse
		/// throws on malformed numbers.
		/// </summary>
		public static ExPolygon ExPolygonFromString(string line)
		{
			// outer|232915231;542652431|232915231;542652431|232915231;542652431|232915231;542652431
			ExPolygon SPg = new ExPolygon();
			string[] SplittedWKT = line.Split('|');
			int aa = 0;
			SPg.outer = new List<IntPoint>();
			while (aa < SplittedWKT.Length)
			{
				if (SplittedWKT[aa] == "outer")
				{
					aa++;
					while (aa < SplittedWKT.Length && SplittedWKT[aa] != "hole")
					{
						string[] Coords = SplittedWKT[aa].Split(';');
						IntPoint nuIP = new IntPoint();
						nuIP.X = long.Parse(Coords[0]);
						nuIP.Y = long.Parse(Coords[1]);
						SPg.outer.Add(nuIP);
						aa++;
					}
				}
				else if (SplittedWKT[aa] == "hole")
				{
					aa++;
					List<IntPoint> InList = new List<IntPoint>();
					while (aa < SplittedWKT.Length && SplittedWKT[aa] != "hole")
					{
						string[] Coords = SplittedWKT[aa].Split(';');
						IntPoint nuIP = new IntPoint();
						nuIP.X = long.Parse(Coords[0]);
						nuIP.Y = long.Parse(Coords[1]);
						InList.Add(nuIP);
						aa++;
					}
					if (SPg.holes == null) SPg.holes = new List<List<IntPoint>>();
					SPg.holes.Add(InList);
				}
				else
				{
					aa++;
				}
			}
			return SPg;
		}
		public static JPolygon ExPolygonToJPolygon(ExPolygon SPg, long IFactor2, float IntersectionLayerZ)
		{
			JPoint[] OuterPointsArray = new JPoint[SPg.outer.Count];
			int bb = 0;
			float DenY = IFactor2;
			foreach (IntPoint IP in SPg.outer)
			{
				// Division happens in single precision, so with a factor of 1,000,000 the value
				// 232915231 becomes about 232.915 at float precision, and every point gets the
				// same Z.
				JPoint JP = new JPoint(IP.X / DenY, IP.Y / DenY, (float)IntersectionLayerZ);
				OuterPointsArray[bb] = JP;
				bb++;
			}
			JPolygon JPg;
			if (SPg.holes != null && SPg.holes.Count > 0)
			{
				JPolygon[] HolePointsArray = new JPolygon[SPg.holes.Count];
				int cc = 0;
				foreach (List<IntPoint> IList in SPg.holes)
				{
					JPoint[] HJPA = new JPoint[IList.Count];
					bb = 0;
					foreach (IntPoint IP in IList)
					{
						JPoint JP = new JPoint(IP.X / DenY, IP.Y / DenY, (float)IntersectionLayerZ);
						HJPA[bb] = JP;
						bb++;
					}
					HolePointsArray[cc] = new JPolygon(HJPA);
					cc++;
				}
				JPg = new JPolygon(OuterPointsArray, HolePointsArray);
			}
			else
			{
				JPg = new JPolygon(OuterPointsArray);
			}
			return JPg;
		}
		public static string ExPolygonToString(ExPolygon poly)
		{
			System.Text.StringBuilder bob = new System.Text.StringBuilder();
			bob.Append("outer|");
			foreach (IntPoint nuPoint in poly.outer)
			{
				bob.Append(nuPoint.X.ToString() + ";" + nuPoint.Y.ToString() + "|");
			}
			// Drops the trailing "|" after the last point, so outer points (1,2) and (3,4) give
			// "outer|1;2|3;4", and each hole adds "|hole|" followed by its points the same way.
			bob.Remove(bob.Length - 1, 1);
			if (poly.holes != null)
			{
				foreach (List<IntPoint> holes in poly.holes)
				{
					bob.Append("|hole|");
					foreach (IntPoint hole in holes)
					{
						bob.Append(hole.X.ToString() + ";" + hole.Y.ToString() + "|");
					}
					bob.Remove(bob.Length - 1, 1);
				}
			}
			return bob.ToString();
		}
		public static ExPolygon PointFListToExPolygon(List<PointF> Pg, long IFactor2)
		{
			ExPolygon nuPoly = new ExPolygon();
			nuPoly.outer = new List<IntPoint>();
			foreach (PointF PF in Pg)
			{
				// The product is computed in float and then truncated toward zero, so 2.5 with
				// factor 1000 gives 2500, but large factors lose digits to float precision.
				long x = (long)((float)PF.X * IFactor2);
				long y = (long)((float)PF.Y * IFactor2);
				nuPoly.outer.Add(new IntPoint(x, y));
			}
			return nuPoly;
		}

		public static List<PointF> ExpolygonToPointF(ExPolygon SPg, long IFactor2)
		{//In the compare module you need an extra EXTREMPOINT, the one repetedit with coordinates of the first point
			float DenY = IFactor2;
			List<PointF> FinalPg = new List<PointF>();
			foreach (IntPoint ip in SPg.outer)
			{
				float x2 = ip.X / DenY;
				float y2 = ip.Y / DenY;
				FinalPg.Add(new PointF(x2, y2));
			}

			// Repeats the first outer point at the end, which needs at least one outer point;
			// holes are not converted.
			float x = SPg.outer[0].X / DenY;
			float y = SPg.outer[0].Y / DenY;

			FinalPg.Add(new PointF(x, y));
			return FinalPg;
		}
		public static List<ExPolygon> ExpolyListFromPointLists(List<List<IntPoint>> pointlists)
		{
			if (pointlists == null) return null;
			List<ExPolygon> epolys = new List<ExPolygon>();
			foreach (List<IntPoint> list in pointlists)
			{
				ExPolygon t = new ExPolygon();
				// Each list becomes the outer ring by reference, not by copy, and holes stay null.
				t.outer = list;
				epolys.Add(t);
			}
			return epolys;
		}

		public static bool ListsEquals(List<ExPolygon> list1, List<ExPolygon> list2)
		{
			if (list1 == null && list2 == null) return true;
			if (list1 == null || list2 == null) return false;
			if (list1.Count() != list2.Count()) return false;

			// Each match is removed from a working copy of list2, so order is ignored but repeat
			// counts must agree: [A, A, B] against [A, B, B] fails at the second A.
			List<ExPolygon> remaining = new List<ExPolygon>(list2);
			foreach (ExPolygon epoly in list1)
			{
				int idx = remaining.FindIndex(op => epoly.IsEqualTo(op));
				if (idx < 0)
					return false;
				remaining.RemoveAt(idx);
			}

			return true;
		}
		public static bool IsEqualTo(this ExPolygon thisExpoly, ExPolygon otherPoly)
		{
			if (otherPoly == null) return false;
			// Rings must match point for point from the same starting index, so a rotated copy of
			// a ring is unequal, and a null hole list differs from an empty one.
			if ((otherPoly.outer == null && thisExpoly.outer == null) && (otherPoly.holes == null && thisExpoly.holes == null)) return true;
			if (otherPoly.outer == null && thisExpoly.outer != null) return false;
			if (otherPoly.outer != null && thisExpoly.outer == null) return false;
			if (otherPoly.holes != null && thisExpoly.holes == null) return false;
			if (otherPoly.holes == null && thisExpoly.holes != null) return false;
			if (otherPoly.outer.Count != thisExpoly.outer.Count) return false;
			if ((thisExpoly.holes != null && otherPoly.holes != null) && (otherPoly.holes.Count != thisExpoly.holes.Count)) return false;
			for (int a = 0; a < thisExpoly.outer.Count; a++)
			{
				if (otherPoly.outer[a] != thisExpoly.outer[a]) return false;
			}

			if (thisExpoly.holes != null)
			{
				for (int a = 0; a < thisExpoly.holes.Count; a++)
				{
					if (otherPoly.holes[a].Count() != thisExpoly.holes[a].Count())
						return false;
					for (int b = 0; b < thisExpoly.holes[a].Count; b++)
					{
						if (otherPoly.holes[a][b] != thisExpoly.holes[a][b])
							return false;
					}
				}
			}
			return true;
		}
	}
}
