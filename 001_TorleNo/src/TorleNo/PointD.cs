/*
 * Mutable double-precision 2D point with value equality on exact X and Y. It is a class, so when
 * code mutates a PointD, as the bounding scans in CoordsRectangle do, every holder of that
 * reference sees the change.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace TorleNo
{
    /// <summary>
    /// Simple PointD structure
    /// </summary>
	[Serializable]
	public class PointD: IEquatable<PointD>, IEqualityComparer<PointD>
    {
        public double x;
        public double y;

        public PointD(double X, double Y)
        {
            this.x = X;
            this.y = Y;
        }
		public PointD(PointF p)
        {
            this.x = p.X;
            this.y = p.Y;
        }
		public PointD(PointD p)
        {
            this.x = p.X;
            this.y = p.Y;
        }

        public PointF ToPointF()
        {
            return new PointF((float)x, (float)y);
        }

        public double X
        {
            get { return x;}
            set { x=value;}
        }

        public double Y
        {
            get { return y;}
            set { y=value;}
        }

        public override string ToString()
        {
            return x.ToString() + "/" + y.ToString();
        }

		public override bool Equals(object obj)
		{
			//Check for null and compare run-time types.
			if (!(obj is PointD))
				return false;
			var p = obj as PointD;
			return Equals(p);
		}

		public bool Equals(PointD a, PointD b)
		{
			return a.Equals(b);
		}

		public bool Equals(PointD other)
		{
			if (this.X == other.X && this.Y == other.Y)
				return true;
			return false;
		}

		public override int GetHashCode()
		{
			return X.GetHashCode() ^ (Y.GetHashCode() * 397);
		}


		public double DistanceTo(PointD B)
		{
			return DistanceBetweenPoints(this, B);
		}

		public static double DistanceBetweenPoints(PointD A, PointD B)
		{
			// Planar Euclidean distance in coordinate units, e.g. (0,0) to (3,4) gives 5; no earth
			// curvature is applied.
			return Math.Sqrt(Math.Pow(A.X - B.X, 2) + Math.Pow(A.Y - B.Y, 2));
		}

		/// <summary>
		/// The comparer hash truncates X*10 + Y*100 to int, so (1.25, 0.5) gives 62. Nearby points
		/// often share a hash, which still agrees with Equals.
		/// </summary>
		public int GetHashCode(PointD p)
		{
			// NO ES PERFECTO PRO NO QUIERO QUE HAYA BUCLE
			return ((int)(p.X * 10 + p.Y * 100)).GetHashCode();
		}
	}
}
