/*
 * Computes descriptive statistics and a least-squares line for plain double data. Estadisticos
 * drops NaN values and sorts a copy. It sums the values in one pass and the squared deviations
 * around the mean in a second, then fills the quartiles and the 101 percentiles of a
 * StatsSummaryRecord through Percentil, which expects its list already sorted. RegresionLineal
 * works on paired arrays with centred sums and returns its results through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MathUtils
{
    public static class EstadisticosCalc
    {
        /// <summary>
        /// Estadisticos descriptivos de la lista: numero, suma, suma de cuadrados, media, desviacion estandar (n-1),
        /// minimo, maximo, rango, cuartiles y percentiles (interpolacion lineal entre valores ordenados).
        /// </summary>
        public static StatsSummaryRecord Estadisticos(List<double> valores)
        {
            StatsSummaryRecord result = new StatsSummaryRecord();
            // Null is treated as an empty list, and filtering builds a new list, so sorting never
            // reorders the caller's list.
            List<double> ordenados = valores == null ? new List<double>() : valores.Where(v => !double.IsNaN(v)).ToList();
            ordenados.Sort();
            int n = ordenados.Count;
            result.NumValores = n;
            // With no usable values the statistics are NaN, while SumaValores and SumaCuadrados
            // keep their default 0.
            if (n == 0)
            {
                result.Media = result.DesvEst = result.Minimo = result.Maximo = result.Rango = double.NaN;
                result.Cuartiles = new double[] { double.NaN, double.NaN, double.NaN };
                result.Percentiles = Enumerable.Repeat(double.NaN, 101).ToArray();
                return result;
            }
            double suma = 0, sumaCuad = 0;
            foreach (double v in ordenados)
            {
                suma += v;
                sumaCuad += v * v;
            }
            result.SumaValores = suma;
            result.SumaCuadrados = sumaCuad;
            result.Media = suma / n;
            double desv = 0;
            foreach (double v in ordenados) desv += (v - result.Media) * (v - result.Media);
            // A single value has no spread, so 0 is returned instead of dividing by n-1 = 0.
            result.DesvEst = n > 1 ? Math.Sqrt(desv / (n - 1)) : 0;
            result.Minimo = ordenados[0];
            result.Maximo = ordenados[n - 1];
            result.Rango = result.Maximo - result.Minimo;
            result.Cuartiles = new double[] { Percentil(ordenados, 0.25), Percentil(ordenados, 0.5), Percentil(ordenados, 0.75) };
            result.Percentiles = new double[101];
            // Percentiles[p] holds percentile p, so Percentiles[50] equals Cuartiles[1].
            for (int p = 0; p <= 100; p++) result.Percentiles[p] = Percentil(ordenados, p / 100.0);
            return result;
        }

        // percentil de una lista ordenada: interpolacion lineal en la posicion (n-1)·q
        private static double Percentil(List<double> ordenados, double q)
        {
            // Example with [1,2,3,4] and q = 0.25: pos = 0.75 and i = 0, so the result is 1 +
            // 0.75·(2-1) = 1.75.
            double pos = (ordenados.Count - 1) * q;
            int i = (int)Math.Floor(pos);
            // Reached at q = 1, where i+1 would run past the end, and for a one-value list.
            if (i >= ordenados.Count - 1) return ordenados[ordenados.Count - 1];
            return ordenados[i] + (pos - i) * (ordenados[i + 1] - ordenados[i]);
        }

        /// <summary>
        /// Regresion lineal por minimos cuadrados y = a + b·x. Devuelve r², pendiente b y ordenada en el origen a.
        /// </summary>
        public static void RegresionLineal(double[] x, double[] y, out double r2, out double b, out double a)
        {
            // Extra elements of the longer array are ignored.
            int n = Math.Min(x.Length, y.Length);
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += x[i]; my += y[i]; }
            mx /= n;
            my /= n;
            double sxx = 0, syy = 0, sxy = 0;
            for (int i = 0; i < n; i++)
            {
                sxx += (x[i] - mx) * (x[i] - mx);
                syy += (y[i] - my) * (y[i] - my);
                sxy += (x[i] - mx) * (y[i] - my);
            }
            // When all x are equal there is no slope, so b and therefore a become NaN and r² is
            // reported as 0. Example x = [1,2,3], y = [2,4,6]: sxx = 2, sxy = 4, syy = 8, giving b
            // = 2, a = 0, r² = 16/16 = 1.
            b = sxx == 0 ? double.NaN : sxy / sxx;
            a = my - b * mx;
            r2 = (sxx == 0 || syy == 0) ? 0 : (sxy * sxy) / (sxx * syy);
        }
    }
}
