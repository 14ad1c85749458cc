/*
 * Axis-aligned box in degrees, with Left and Right bounding longitude on the X axis and Down and
 * Up bounding latitude on the Y axis. The From overloads scan points, segments or polygon outer
 * rings for their extreme coordinates and hand them to the four-value constructor, which orders
 * each pair. Rounding and clamping to the world range come either from From options or from
 * mutating instance methods. The box converts back into corner lists, polygons, minute-cell zones
 * and text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using TorleNo;
using ModestRLib.Geometry;

namespace TorleNo
{
	[Serializable]
	public class CoordsRectangle
	{
		/// <summary>
		/// Every side starts at double.MaxValue, so a rectangle made by the parameterless
		/// constructor has Width and Height of 0 until its sides are assigned.
		/// </summary>
		double _Left = double.MaxValue;
		double _Right = double.MaxValue;
		double _Up = double.MaxValue;
		double _Down = double.MaxValue;

		/// <summary>
		/// The setters store values as given and never reorder them, so code that assigns sides
		/// directly must keep Left &lt;= Right and Down &lt;= Up itself. Otherwise Width or Height
		/// goes negative and the Contains tests reject every point.
		/// </summary>
		public double Left { get { return _Left; } set { _Left = value; } }
		public double Right { get { return _Right; } set { _Right = value; } }
		public double Up { get { return _Up; } set { _Up = value; } }
		public double Down { get { return _Down; } set { _Down = value; } }
		public double Width { get { return _Right - Left; } }
		public double Height { get { return _Up - _Down; } }

		/// <summary>
		/// Each pair is sorted whatever order the caller used; for example (10, -5, 2, 8) gives
		/// Left -5, Right 10, Down 2, Up 8.
		/// </summary>
		public CoordsRectangle(double Left, double Right, double Up, double Down)
		{
			if (Left < Right)
			{
				this._Left = Left;
				this._Right = Right;
			}
			else
			{
				this._Left = Right;
				this._Right = Left;
			}
			if (Down < Up)
			{
				this._Up = Up;
				this._Down = Down;
			}
			else
			{
				this._Up = Down;
				this._Down = Up;
			}
		}

		public CoordsRectangle() { }

		public CoordsRectangle(CoordsRectangle rect)
		{
			this._Left = rect.Left;
			this._Right = rect.Right;
			this._Up = rect.Up;
			this._Down = rect.Down;
		}

		/// <summary>
		/// west left, east right, north up, south down
		/// </summary>
		public static CoordsRectangle GetWorldRect()
		{
			return new CoordsRectangle(-180, 180, (90), -(90));
		}
		public static CoordsRectangle From(List<PointF> plist, CoordsRectangleRound RoundToDegree = CoordsRectangleRound.None)
		{
			return From(new ExPolygonF(plist), RoundToDegree);
		}
		/// <summary>
		/// Scans the A endpoints of all segments, then the B endpoints, against a running minimum
		/// and maximum. Null gives null, while an empty list leaves the extremes untouched and the
		/// constructor's reordering yields a box from double.MinValue to double.MaxValue on both
		/// axes.
		/// </summary>
		public static CoordsRectangle From(List<SegmentF> plist)
		{
			if (plist == null) return null;
			PointD pmin = new PointD(double.MaxValue, double.MaxValue);
			PointD pmax = new PointD(double.MinValue, double.MinValue);
			foreach (PointF pp in plist.Select(s => s.A))
			{
				if (pp.X < pmin.X) pmin.X = pp.X;
				if (pp.X > pmax.X) pmax.X = pp.X;
				if (pp.Y < pmin.Y) pmin.Y = pp.Y;
				if (pp.Y > pmax.Y) pmax.Y = pp.Y;
			}
			foreach (PointF pp in plist.Select(s => s.B))
			{
				if (pp.X < pmin.X) pmin.X = pp.X;
				if (pp.X > pmax.X) pmax.X = pp.X;
				if (pp.Y < pmin.Y) pmin.Y = pp.Y;
				if (pp.Y > pmax.Y) pmax.Y = pp.Y;
			}

			return new CoordsRectangle(pmin.X, pmax.X, pmax.Y, pmin.Y);
		}

		public static CoordsRectangle From(List<PointD> plist)
		{
			if (plist == null) return null;
			PointD pmin = new PointD(double.MaxValue, double.MaxValue);
			PointD pmax = new PointD(double.MinValue, double.MinValue);
			foreach (PointD pp in plist)
			{
				if (pp.X < pmin.X) pmin.X = pp.X;
				if (pp.X > pmax.X) pmax.X = pp.X;
				if (pp.Y < pmin.Y) pmin.Y = pp.Y;
				if (pp.Y > pmax.Y) pmax.Y = pp.Y;
			}

			return new CoordsRectangle(pmin.X, pmax.X, pmax.Y, pmin.Y);
		}

		public static CoordsRectangle From(ExPolygonF poly, CoordsRectangleRound RoundToDegree = CoordsRectangleRound.None)
		{
			// Unlike the list overloads, a missing or empty outer ring returns a zero-size box at
			// longitude -180, latitude -90 rather than null.
			if (poly == null || poly.outer == null || poly.outer.Count == 0) return new CoordsRectangle(-180, -180, -90, -90);
			List<ExPolygonF> lista = new List<ExPolygonF>();
			lista.Add(poly);
			return From(lista, RoundToDegree);
		}

		/// <summary>
		/// Widens the box outward to whole degrees: Left and Down are floored and Right and Up are
		/// ceiled, so Left 2.3 and Right 3.1 become 2 and 4.
		/// </summary>
		public void RoundToDegree()
		{
			_Left = (float)Math.Floor(_Left);
			_Right = (float)Math.Ceiling(_Right);
			_Down = (float)Math.Floor(_Down);
			_Up = (float)Math.Ceiling(_Up);
		}

		public void ApplyConstraints()
		{
			if (_Left < -180) _Left = -180;
			if (_Right > 180) _Right = 180;
			if (_Down < -90) _Down = -90;
			if (_Up > 90) _Up = 90;
		}

		public bool ComplyEarthConstraints()
		{
			if (_Left < -180) return false;
			if (_Right > 180) return false;
			if (_Down < -90) return false;
			if (_Up > 90) return false;
			return true;
		}

		/// <summary>
		/// Builds the union box of the outer rings only; hole rings are not read and polygons whose
		/// outer is null are skipped. A null list gives null, and the extremes are tracked in
		/// float.
		/// </summary>
		public static CoordsRectangle From(IEnumerable<ExPolygonF> plist, CoordsRectangleRound RoundToDegree = CoordsRectangleRound.None)
		{
			if (plist == null) return null;
			PointF pmin = new PointF(float.MaxValue, float.MaxValue);
			PointF pmax = new PointF(float.MinValue, float.MinValue);
			foreach (ExPolygonF poly in plist)
			{
				if (poly.outer != null)
				{
					foreach (PointF pp in poly.outer)
					{
						if (pp.X < pmin.X) pmin.X = pp.X;
						if (pp.X > pmax.X) pmax.X = pp.X;
						if (pp.Y < pmin.Y) pmin.Y = pp.Y;
						if (pp.Y > pmax.Y) pmax.Y = pp.Y;
					}
				}
			}
			if (RoundToDegree == CoordsRectangleRound.RoundToDegree)
			{
				pmin.X = (float)Math.Floor(pmin.X);
				pmax.X = (float)Math.Ceiling(pmax.X);
				pmin.Y = (float)Math.Floor(pmin.Y);
				pmax.Y = (float)Math.Ceiling(pmax.Y);
			}
			// Rounds outward to whole arc minutes by scaling by 60: a minimum X of 2.51 gives
			// floor(150.6) = 150, i.e. 2.5, and a maximum of 3.02 gives ceil(181.2) = 182, i.e.
			// about 3.0333.
			if (RoundToDegree == CoordsRectangleRound.RoundToMinute)
			{
				pmin.X = (float)Math.Floor(pmin.X * 60) / 60;
				pmax.X = (float)Math.Ceiling(pmax.X * 60) / 60;
				pmin.Y = (float)Math.Floor(pmin.Y * 60) / 60;
				pmax.Y = (float)Math.Ceiling(pmax.Y * 60) / 60;
			}


			return new CoordsRectangle(pmin.X, pmax.X, pmax.Y, pmin.Y);

		}

		/// <summary>
		/// True only when the points equal the corner set of their own bounding box: every input
		/// point must be a corner and every corner must appear among the inputs. Repeats pass, so a
		/// closed ring repeating its first corner is accepted, while a ring with a midpoint on an
		/// edge fails; comparison is exact on floats.
		/// </summary>
		public static bool IsRectangle(List<PointF> plist)
		{
			List<PointF> listafinal = From(plist).ToPointList();

			foreach (var p in plist)
			{
				if (!listafinal.Contains(p))
					return false;
			}
			return listafinal.All(p => plist.Contains(p));
		}
		public static bool IsRectangle(ExPolygonF poly)
		{
			if (poly.holes != null && poly.holes.Count > 0)
				return false;
			return IsRectangle(poly.outer);
		}

		public static bool IsRectangle(List<ExPolygonF> plist)
		{
			if (plist.Count > 1)
				return false;
			if (plist[0].holes != null && plist[0].holes.Count > 0)
				return false;
			return IsRectangle(plist[0].outer);
		}

		public bool Contains(PointF p)
		{
			if (p.X < Left) return false;
			if (p.X > Right) return false;
			if (p.Y < Down) return false;
			if (p.Y > Up) return false;
			return true;
		}
		/// <summary>
		/// This is a rectangle so coulb be colinear or contained in one of its sides
		/// </summary>
		public bool ContainsOrColinear(CoordsRectangle p)
		{
			if (p.Left < Left) return false;
			if (p.Right > Right) return false;
			if (p.Down < Down) return false;
			if (p.Up > Up) return false;
			return true;
		}

		public bool StrictlyContains(CoordsRectangle p)
		{
			if (p.Left <= Left) return false;
			if (p.Right >= Right) return false;
			if (p.Down <= Down) return false;
			if (p.Up >= Up) return false;
			return true;
		}

		/// <summary>
		/// Boxes that only share an edge or a corner still count as intersecting, since only strict
		/// separation returns false; null never intersects.
		/// </summary>
		public bool IntersectsWith(CoordsRectangle otherRect)
		{
			if (otherRect == null) return false;
			if (_Left > otherRect.Right) return false;
			if (_Right < otherRect.Left) return false;
			if (_Up < otherRect.Down) return false;
			if (_Down > otherRect.Up) return false;
			return true;
		}

		/// <summary>
		/// Returns a new zone with the resulting intersection, null if theres no intersection
		/// </summary>
		public CoordsRectangle IntersectionWith(CoordsRectangle mapzone)
		{
			if (!IntersectsWith(mapzone)) return null;
			// Starts from a copy of this box and pulls each side in to the other box's side where
			// that is tighter; e.g. [0,10]x[0,10] with [5,15]x[-5,5] gives longitude 5..10,
			// latitude 0..5.
			CoordsRectangle temprect = new CoordsRectangle(Left, Right, Up, Down);

			if (Left < mapzone.Left) temprect.Left = mapzone.Left;
			if (Right > mapzone.Right) temprect.Right = mapzone.Right;
			if (Up > mapzone.Up) temprect.Up = mapzone.Up;
			if (Down < mapzone.Down) temprect.Down = mapzone.Down;
			return temprect;
		}

		public bool Contains(double lon, double lat)
		{
			if (lon < Left) return false;
			if (lon > Right) return false;
			if (lat < Down) return false;
			if (lat > Up) return false;
			return true;

		}

		/// <summary>
		/// Converts minutes to degrees first, so 30 minutes grows each side by 0.5 degrees, always
		/// followed by clamping.
		/// </summary>
		public void InflateMinutes(int minutes)
		{
			Inflate(minutes / 60f, true);
		}

		/// <summary>
		/// Moves every side outward, so width and height each grow by twice the amount; a negative
		/// value shrinks the box.
		/// </summary>
		public void Inflate(double degrees, bool applyConstraints = true)
		{
			this._Left = this._Left - degrees;
			this._Right = this._Right + degrees;
			this._Up = this._Up + degrees;
			this._Down = this._Down - degrees;
			if (applyConstraints) ApplyConstraints();
		}


		/// <summary>
		/// Corners run top-left, bottom-left, bottom-right, top-right, narrowed to float, and the
		/// first corner is not repeated at the end.
		/// </summary>
		public List<PointF> ToPointList()
		{
			List<PointF> list = new List<PointF>();

			list.Add(new PointF((float)Left, (float)Up));
			list.Add(new PointF((float)Left, (float)Down));
			list.Add(new PointF((float)Right, (float)Down));
			list.Add(new PointF((float)Right, (float)Up));

			return list;
		}

		public List<PointD> ToPointDList()
		{
			List<PointD> list = new List<PointD>();

			list.Add(new PointD(Left, Up));
			list.Add(new PointD(Left, Down));
			list.Add(new PointD(Right, Down));
			list.Add(new PointD(Right, Up));

			return list;
		}

		public ExPolygonF ToExPolygonF()
		{
			return new ExPolygonF(this.ToPointList());
		}


		public ZoneInMinuteCells ToZoneInMinuteCells()
		{
			Int16 Min_X = CoordsUtils.CoordToLinearMinute(Left, CoordType.Longitude);
			// The upper indices are taken one below the minute index of Right and Up, while the
			// lower indices are kept as returned.
			Int16 Max_X = (Int16)(CoordsUtils.CoordToLinearMinute(Right, CoordType.Longitude) - 1);//Debo restar uno
			Int16 Min_Y = CoordsUtils.CoordToLinearMinute(Down, CoordType.Latitude);
			Int16 Max_Y = (Int16)(CoordsUtils.CoordToLinearMinute(Up, CoordType.Latitude) - 1);//Debo restar uno

			// Fixing a rounding error that may appear here
			if (Min_X > Max_X) Max_X = Min_X;
			if (Min_Y > Max_Y) Max_Y = Min_Y;

			return new ZoneInMinuteCells(Min_X, Max_X, Max_Y, Min_Y);
		}
		/// <summary>
		/// Unlike the minute-cell conversion, nothing is subtracted from the upper indices; each
		/// minute index is multiplied by PixelsPerMinute, so with 4 per minute an index of 10
		/// becomes 40.
		/// </summary>
		public HPZoneInSecondCells ToHPZoneInSecondCells(int PixelsPerMinute)
		{
			int Min_X = CoordsUtils.CoordToLinearMinute(Left, CoordType.Longitude) * PixelsPerMinute;
			int Max_X = CoordsUtils.CoordToLinearMinute(Right, CoordType.Longitude) * PixelsPerMinute;
			int Min_Y = CoordsUtils.CoordToLinearMinute(Down, CoordType.Latitude) * PixelsPerMinute;
			int Max_Y = CoordsUtils.CoordToLinearMinute(Up, CoordType.Latitude) * PixelsPerMinute;

			return new HPZoneInSecondCells(Min_X, Max_X, Max_Y, Min_Y);
		}




		public override string ToString()
		{
			return "Long(" + Left + " to " + Right + ") Lat(" + Down + " to " + Up + ")";
		}

		public string ToString(bool round)
		{
			if (!round) return ToString();
			return "Long(" + System.Math.Floor(Left) + " to " + System.Math.Ceiling(Right) + ") Lat(" + Math.Floor(Down) + " to " + System.Math.Ceiling(Up) + ")";
		}
		public string ToString(int round)
		{
			return "Long(" + System.Math.Round(Left, round) + " to " + Math.Round(Right, round) + ") Lat(" + Math.Round(Down, round) + " to " + Math.Round(Up, round) + ")";
		}

		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType()) return false;
			var p = (CoordsRectangle)obj;
			return (p.Left == Left) && (p.Right == Right) && (p.Up == Up) && (p.Down == Down);
		}

		/// <summary>
		/// Equal boxes hash alike, but since sides are mutable, changing a box used as a hash set
		/// member or dictionary key leaves it under its old hash.
		/// </summary>
		public override int GetHashCode()
		{
			return Left.GetHashCode() ^ (Right.GetHashCode() * 397) ^ (Up.GetHashCode() * 31) ^ (Down.GetHashCode() * 17);
		}
	}
}
