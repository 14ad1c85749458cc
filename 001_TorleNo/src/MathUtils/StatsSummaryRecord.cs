using System.Linq;

namespace MathUtils
{
    /// <summary>
    /// Resumen estadistico descriptivo de una lista de valores (ver EstadisticosCalc.Estadisticos).
    /// </summary>
    public class StatsSummaryRecord
    {
        public double NumValores;
        public double SumaValores;
        public double SumaCuadrados;
        public double Media;
        // desviacion estandar muestral (n-1)
        public double DesvEst;
        public double Minimo;
        public double Maximo;
        public double Rango;
        // [0] = Q1, [1] = Q2 (mediana), [2] = Q3
        public double[] Cuartiles;
        // percentiles 0, 1, ..., 100
        public double[] Percentiles;

        public StatsSummaryRecord()
        {
        }

        public StatsSummaryRecord Copy()
        {
            StatsSummaryRecord copy = (StatsSummaryRecord)this.MemberwiseClone();
            copy.Cuartiles = Cuartiles == null ? null : Cuartiles.ToArray();
            copy.Percentiles = Percentiles == null ? null : Percentiles.ToArray();
            return copy;
        }
    }
}
