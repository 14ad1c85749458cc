/*
 * Unrelated numeric helpers: exact and logarithmic binomial coefficients, the gamma function,
 * Euclidean distances for arrays and PointF, the nearest list value and a pair count. FunctGamma
 * and LnCoeficienteBinomial both rest on the private Lanczos LnGamma.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace MathUtils
{
    public static class Others
    {
        // Coeficiente binomial exacto C(n,k); 0 si k < 0 o k > n
        public static BigInteger BCoeficienteBinomial(long n, long k)
        {
            if (k < 0 || k > n) return BigInteger.Zero;
            if (k > n - k) k = n - k;
            BigInteger result = BigInteger.One;
            for (long i = 1; i <= k; i++)
            {
                // After step i the value equals C(n-k+i, i), so multiplying before dividing keeps
                // every division exact. For C(5,2): 1·4/1 = 4, then 4·5/2 = 10.
                result = result * (n - k + i) / i;
            }
            return result;
        }

        // ln C(n,k) mediante ln Gamma; -infinito si k < 0 o k > n
        public static double LnCoeficienteBinomial(long n, long k)
        {
            if (k < 0 || k > n) return double.NegativeInfinity;
            // Works in logs so that large n does not overflow a double, using C(n,k) =
            // Γ(n+1)/(Γ(k+1)·Γ(n-k+1)).
            return LnGamma(n + 1.0) - LnGamma(k + 1.0) - LnGamma(n - k + 1.0);
        }

        public static double FunctGamma(double x)
        {
            // The reflection formula Γ(x)Γ(1-x) = π/sin(πx) moves arguments below 0.5 into the
            // range where the Lanczos series is used.
            if (x < 0.5) return Math.PI / (Math.Sin(Math.PI * x) * FunctGamma(1 - x));
            return Math.Exp(LnGamma(x));
        }

        // Aproximacion de Lanczos (g = 7, 9 coeficientes)
        private static readonly double[] LanczosCoef = {
            0.99999999999980993, 676.5203681218851, -1259.1392167224028, 771.32342877765313,
            -176.61502916214059, 12.507343278686905, -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7 };

        private static double LnGamma(double x)
        {
            // Uses the absolute sine, so for negative non-integer x it gives the log of |Γ(x)|.
            if (x < 0.5) return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LnGamma(1 - x);
            x -= 1;
            double a = LanczosCoef[0];
            double t = x + 7.5;
            for (int i = 1; i < 9; i++) a += LanczosCoef[i] / (x + i);
            return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
        }

        public static double EuclideanDist(double[] a, double[] b)
        {
            double s = 0;
            for (int i = 0; i < a.Length; i++) s += (a[i] - b[i]) * (a[i] - b[i]);
            return Math.Sqrt(s);
        }

        // Elemento de la lista mas cercano a v (devuelto tal cual, se usa como clave)
        public static double GetNearestValue(List<double> list, double v)
        {
            // An empty list returns NaN, and the strict comparison below keeps the first of
            // equally close elements.
            double best = double.NaN;
            double bestDist = double.MaxValue;
            foreach (double x in list)
            {
                double d = Math.Abs(x - v);
                if (d < bestDist) { bestDist = d; best = x; }
            }
            return best;
        }

        // Numero de pares sin repeticion n·(n-1)/2
        public static long CombinacionesDeParesSinRep(int n)
        {
            // The cast to long comes before the multiplication, so n·(n-1) is not computed in int.
            // For example, n = 4 gives 6.
            return (long)n * (n - 1) / 2;
        }
    }

    public static class Euclidean
    {
        public static double EuclideanDistance(PointF a, PointF b)
        {
            // Converting to double before subtracting avoids float rounding of the differences.
            double dx = (double)a.X - b.X, dy = (double)a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
