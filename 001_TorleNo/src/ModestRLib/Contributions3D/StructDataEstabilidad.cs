/*
 * The constructor does all the work: it drops NaN values from the presence and background lists,
 * takes their joint minimum and maximum, builds the bin edges, counts each value through Bin, and
 * turns the counts into proportions. pzj, pzjDifRangoPresenciaAusencia and IndiceEstabilidadFrec
 * are only allocated here, zero-filled, and the two stability index values stay at 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Rasters;

namespace ModestRLib.Contributions3D
{
    /// <summary>
    /// Distribuciones de frecuencias de una variable en las presencias y en el fondo (extension): numRangos intervalos de igual
    /// anchura sobre el rango conjunto de ambos conjuntos de valores. DistribFrecExtentProp es null si la variable no sirve
    /// (sin valores o rango nulo).
    /// </summary>
    public class StructDataEstabilidad
    {
        public int NumRangosFrec;
        public double[] DistribFrecExtent;
        public double[] DistribFrecPresencias;
        public double[] DistribFrecExtentProp;
        public double[] DistribFrecPresenciasProp;
        // limites de los intervalos (NumRangosFrec + 1 valores)
        public double[] Intervalos;
        public double[] pzjDifRangoPresenciaAusencia;
        public double[] pzj;
        public double[] IndiceEstabilidadFrec;
        public Raster3D variableAmbiental;
        public double IndiceEstabilidadFrecVar;
        public double IndiceEstabilidadFrecVarNorm;

        public StructDataEstabilidad(int numRangos, StatsSummaryWithDataRec3D presenceStats, StatsSummaryWithDataRec3D absenceStats, Raster3D variable)
        {
            NumRangosFrec = numRangos;
            variableAmbiental = variable;
            pzjDifRangoPresenciaAusencia = new double[numRangos];
            pzj = new double[numRangos];
            IndiceEstabilidadFrec = new double[numRangos];
            DistribFrecExtent = new double[numRangos];
            DistribFrecPresencias = new double[numRangos];

            // A null stats object or a null value list counts as empty, and removing NaN keeps
            // missing cells out of Min, Max and the counts.
            List<double> presencias = presenceStats == null || presenceStats.ListaValores == null ? new List<double>() : presenceStats.ListaValores.Where(v => !double.IsNaN(v)).ToList();
            List<double> extent = absenceStats == null || absenceStats.ListaValores == null ? new List<double>() : absenceStats.ListaValores.Where(v => !double.IsNaN(v)).ToList();
            // On this early return the count arrays stay zero-filled, while Intervalos and both
            // proportion arrays stay null.
            if (numRangos <= 0 || presencias.Count == 0 || extent.Count == 0) return;

            double min = Math.Min(presencias.Min(), extent.Min());
            double max = Math.Max(presencias.Max(), extent.Max());
            // A single repeated value gives max == min, so the width would be zero and every bin
            // index undefined.
            if (!(max > min)) return;

            double ancho = (max - min) / numRangos;
            Intervalos = new double[numRangos + 1];
            for (int i = 0; i <= numRangos; i++) Intervalos[i] = min + i * ancho;
            // The last edge is set to max exactly so rounding in min + i * ancho cannot leave it
            // slightly off. Example: min 0, max 10, 4 bins gives width 2.5 and edges 0, 2.5, 5,
            // 7.5, 10.
            Intervalos[numRangos] = max;

            foreach (double v in extent) DistribFrecExtent[Bin(v, min, ancho)]++;
            foreach (double v in presencias) DistribFrecPresencias[Bin(v, min, ancho)]++;
            // Each set is divided by its own count, so both proportion arrays sum to 1 even when
            // the sets differ in size.
            DistribFrecExtentProp = DistribFrecExtent.Select(c => c / extent.Count).ToArray();
            DistribFrecPresenciasProp = DistribFrecPresencias.Select(c => c / presencias.Count).ToArray();
        }

        private int Bin(double v, double min, double ancho)
        {
            // With min 0 and width 2.5, the value 6 goes to bin 2, while the maximum 10 gives 4
            // and is clamped to the last bin, 3. The low clamp catches rounding just below min.
            int i = (int)Math.Floor((v - min) / ancho);
            if (i < 0) i = 0;
            if (i >= NumRangosFrec) i = NumRangosFrec - 1;
            return i;
        }

        /// <summary>
        /// A zero-filled array of numRangos entries.
        /// </summary>
        public static double[] GetIndiceEstabilidadFrecuenciaVacio(int numRangos)
        {
            return new double[numRangos];
        }
    }
}
