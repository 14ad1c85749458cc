/*
 * Mutable three-coordinate point with value equality on exact X, Y and Z; it also implements
 * IEqualityComparer, so an instance can serve as the comparer for collections of points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TorleNo
{
	[Serializable]
	public class Point3D: IEquatable<Point3D>, IEqualityComparer<Point3D>
	{
		public double X;
		public double Y;
		public double Z;

		public Point3D(double X, double Y, double Z)
		{
			this.X = X;
			this.Y = Y;
			this.Z = Z;
		}

		public override bool Equals(object obj)
		{
			//Check for null and compare run-time types.
			if (!(obj is Point3D)) return false;
			var p = obj as Point3D;
			return Equals(p);
		}

		public bool Equals(Point3D other)
		{
			if (this.X == other.X && this.Y == other.Y && this.Z == other.Z)
				return true;
			return false;
		}
		public bool Equals(Point3D a, Point3D b)
		{
			if ((a.X == b.X) && (a.Y == b.Y) && (a.Z == b.Z))
				return true;
			return false;
		}

		public void RoundTo(int decimals)
		{
			this.X = Math.Round(this.X, decimals);
			this.Y = Math.Round(this.Y, decimals);
			this.Z = Math.Round(this.Z, decimals);
		}


		/// <summary>
		/// Drops Z and narrows X and Y to float.
		/// </summary>
		public PointF ToPointF()
		{
			return new PointF((float)this.X, (float)this.Y);
		}

		public int GetHashCode(Point3D obj)
		{
			return obj.GetHashCode();
		}

		public override int GetHashCode()
		{
			// Hashes the coordinate sum, so (1,2,3) and (3,2,1) collide, but equal points always
			// hash alike; RoundTo changes the hash.
			return (X + Y + Z).GetHashCode();
		}
	}
}
