using System;
using System.Collections.Generic;
using System.Linq;

namespace MathUtils
{
    /// <summary>
    /// Deteccion de valores atipicos por el metodo "jackknife" de Chapman, en sus dos variantes:
    /// ordenados los valores, cada uno recibe y_i = sqrt((x_i - x_{i-1})(media - x_{i-1})) / desv si x_i &lt; media, o
    /// sqrt((x_{i+1} - x_i)(x_{i+1} - media)) / desv si x_i &gt;= media, y es atipico si y_i supera el umbral t:
    /// DIVA: t = (0.95·sqrt(n) + 0.2)·(rango/50); CRIA: t = 0.95·sqrt(n) + 0.2.
    /// Solo se descartan valores de las colas (desde los extremos hacia dentro).
    /// </summary>
    public static class JackKnife_Outliers
    {
        public enum OutliersJKMode
        {
            CRIA,
            DIVA
        }

        private const int MINVALUES = 5;

        public static bool DetectOutliers(List<double> values, OutliersJKMode mode, out double min, out double max)
        {
            min = double.NaN;
            max = double.NaN;
            if (values == null) return false;
            List<double> x = values.Where(v => !double.IsNaN(v)).ToList();
            x.Sort();
            int n = x.Count;
            if (n < MINVALUES) return false;

            double media = x.Average();
            double desv = Math.Sqrt(x.Sum(v => (v - media) * (v - media)) / (n - 1));
            double rango = x[n - 1] - x[0];
            if (desv == 0 || rango == 0) return false;

            double t = 0.95 * Math.Sqrt(n) + 0.2;
            if (mode == OutliersJKMode.DIVA) t = t * (rango / 50.0);

            bool[] outlier = new bool[n];
            for (int i = 0; i < n; i++)
            {
                double y;
                if (x[i] < media)
                    y = i == 0 ? 0 : (x[i] - x[i - 1]) * (media - x[i - 1]);
                else
                    y = i == n - 1 ? 0 : (x[i + 1] - x[i]) * (x[i + 1] - media);
                y = Math.Sqrt(Math.Max(0, y)) / desv;
                outlier[i] = y > t;
            }

            // Un valor atipico en la cola inferior deja fuera todos los anteriores; en la superior, todos los siguientes
            int first = 0, last = n - 1;
            for (int i = 0; i < n && x[i] < media; i++)
                if (outlier[i]) first = i;
            for (int i = n - 1; i >= 0 && x[i] >= media; i--)
                if (outlier[i]) last = i;
            bool found = first > 0 || last < n - 1;
            if (!found) return false;

            min = x[first];
            max = x[last];
            return true;
        }
    }
}
