/*
 * Builds statistical summaries of 3D raster values that keep the raw value list next to the
 * computed statistics, plus a string-keyed dictionary holding one summary per variable. The static
 * factories collect values from a Raster3D through GetAllValues, can append extra values, compute
 * the statistics with EstadisticosCalc.Estadisticos, and pass valid and null counts to the base
 * range summary.
 */
namespace ModestRLib.Contributions3D {
    using System;
    using System.Collections.Generic;
    using ModestRLib.Rasters;
    using MathUtils;
    using ModestRLib;
    using System.Linq;
    using ModestRLib.Contributions2D;

    #region Resumen estadístico con lista de valores
    public class DictStatsSummaryBy3DVar : Dictionary<string, StatsSummaryWithDataRec3D> {
        public DictStatsSummaryBy3DVar() { }

        /// <summary>
        /// Copies the key/value pairs into a new dictionary, but the summary objects themselves are
        /// shared with the source.
        /// </summary>
        public DictStatsSummaryBy3DVar(DictStatsSummaryBy3DVar v)
            : base(v) {
        }
    }
    public class StatsSummaryWithDataRec3D : TorleNo.StatsSummaryRange, IStatsSummaryWithDataRec {
        private List<double> _ListaValores;

        public StatsSummaryWithDataRec3D() { }

        public StatsSummaryWithDataRec3D(StatsSummaryRecord statsrecord, List<double> ListaValores, double numValidCells, double numNullCells)
            : base(statsrecord, numValidCells, numNullCells) {
            // Keeps the caller's list reference, so later changes to that list show up in
            // ListaValores.
            this._ListaValores = ListaValores;
        }

        public List<double> ListaValores {
            get { return this._ListaValores; }
        }
        public new double Minimo {
            get { return base.Minimo; }
        }
        public new double Maximo {
            get { return base.Maximo; }
        }
        public static StatsSummaryWithDataRec3D GetStatsSummaryWithDataRec(Raster3D varAmb) {
            int numValidCells = 0;
            int numNullCells = 0;
            List<double> ListaValores = varAmb.GetAllValues(out numValidCells, out numNullCells, true);
            return new StatsSummaryWithDataRec3D(EstadisticosCalc.Estadisticos(ListaValores), ListaValores, numValidCells, numNullCells);
        }
        public static StatsSummaryWithDataRec3D GetStatsSummaryWithDataRec(Raster3D varAmb, List<double> recordset) {
            int numValidCells = 0;
            int numNullCells = 0;
            List<double> ListaValores = varAmb.GetAllValues(out numValidCells, out numNullCells, true);
            // Appended values count as valid cells. For example, 90 valid and 10 null raster cells
            // plus 5 recorded values give 95 valid and 10 null, and the list grows by 5.
            if (recordset != null) {
                ListaValores.AddRange(recordset);
                numValidCells += recordset.Count;
            }
            return new StatsSummaryWithDataRec3D(EstadisticosCalc.Estadisticos(ListaValores), ListaValores, numValidCells, numNullCells);
        }
        public static StatsSummaryWithDataRec3D GetStatsSummaryWithDataRec(List<double> recordset) {
            // Every value is counted as valid and none as null. The recordset must not be null,
            // because its Count is read.
            return new StatsSummaryWithDataRec3D(EstadisticosCalc.Estadisticos(recordset), recordset, recordset.Count, 0);
        }
    }
    #endregion
}
