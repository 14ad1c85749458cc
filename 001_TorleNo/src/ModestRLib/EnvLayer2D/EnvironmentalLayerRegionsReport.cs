/*
 * Gathers per-region subsets of a 2D environmental layer's vector matrix and writes them as CSV: a
 * summary with one row per region, and the raw X/Y values with each cell's geographic centre. Each
 * AddRegionDataMatrix call computes the region's statistics and cell count. When the polar grid
 * size is positive it also counts how many polar-grid cells the region occupies. The constructor
 * computes that occupancy for the whole layer, so percentages are taken against it. Files use a
 * caller-chosen delimiter and decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TorleNo;
using MathUtils;
using ModestRLib.EnvOverlapCalc;

namespace ModestRLib.EnvLayer2D
{
    /// <summary>
    /// Informe CSV de regiones de una capa ambiental 2D: por región, estadísticos de las componentes X e Y de sus vectores
    /// polares, número de celdas y de puntos no duplicados, y ocupación de la rejilla polar (cuando se da un tamaño de rejilla).
    /// </summary>
    public class EnvironmentalLayerRegionsReport
    {
        /// <summary>
        /// Statistics of the X and Y components of one set of vectors.
        /// </summary>
        public class XYstats
        {
            public StatsSummaryRecord XStats;
            public StatsSummaryRecord YStats;
        }

        /// <summary>
        /// Everything kept for one added region. Data is the caller's matrix and must have the
        /// layer's dimensions, because XYLines maps its indices through the layer's cell centres.
        /// </summary>
        private class RegionData
        {
            public string Name;
            public PointD[,] Data;
            public double NumNotDuplicated;
            public XYstats Stats;
            public int Cells;
            public int PolarCellsOccupied;
        }

        EnvironmentalPolarMatrix2D capaAmbiental;
        double layerNumNotDuplicated;
        int gridSize;
        int layerPolarCellsOccupied;
        List<RegionData> regiones = new List<RegionData>();

        public EnvironmentalLayerRegionsReport(EnvironmentalPolarMatrix2D capaAmbiental, double layerNumNotDuplicated, double gridSize)
        {
            this.capaAmbiental = capaAmbiental;
            this.layerNumNotDuplicated = layerNumNotDuplicated;
            // The grid size is truncated to an int. Zero or less disables all polar occupancy
            // counts, which then stay 0 and make their percentages NaN.
            this.gridSize = (int)gridSize;
            if (this.gridSize > 0)
                layerPolarCellsOccupied = capaAmbiental.GetPolarPresenceMatrix(capaAmbiental.GetVectorMatrix(), this.gridSize).CountNumTrueValues();
        }

        /// <summary>
        /// Añade una región: su matriz de vectores (null fuera de la región) y su número de puntos no duplicados.
        /// </summary>
        public void AddRegionDataMatrix(string region, PointD[,] data, double numNotDuplicated)
        {
            RegionData rd = new RegionData();
            rd.Name = region;
            rd.Data = data;
            rd.NumNotDuplicated = numNotDuplicated;
            rd.Stats = GetRegionStats(data, 0);
            // Only non-null vectors count; null marks cells outside the region.
            rd.Cells = data.Cast<PointD>().Count(p => p != null);
            if (gridSize > 0)
                rd.PolarCellsOccupied = capaAmbiental.GetPolarPresenceMatrix(data, gridSize).CountNumTrueValues();
            regiones.Add(rd);
        }

        /// <summary>
        /// Estadísticos de las componentes X e Y de los vectores no nulos; con numDecimales > 0 se usan sólo los puntos no
        /// duplicados tras redondear a ese número de decimales.
        /// </summary>
        public static XYstats GetRegionStats(PointD[,] region, int numDecimales)
        {
            // With numDecimales of 0 or less, every non-null point is kept, duplicates included.
            List<PointD> puntos = numDecimales > 0 ? NubePuntosOverlap.FiltrarPuntosDuplicados(region, numDecimales)
                                                   : NubePuntosOverlap.MatrixPuntosALista(region);
            XYstats result = new XYstats();
            result.XStats = EstadisticosCalc.Estadisticos(puntos.Select(p => p.x).ToList());
            result.YStats = EstadisticosCalc.Estadisticos(puntos.Select(p => p.y).ToList());
            return result;
        }

        static NumberFormatInfo Formato(string DecimalSeparator)
        {
            NumberFormatInfo nfi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            // An empty or null separator falls back to ".".
            nfi.NumberDecimalSeparator = string.IsNullOrEmpty(DecimalSeparator) ? "." : DecimalSeparator;
            nfi.NumberGroupSeparator = "";
            return nfi;
        }

        static string StatsHeader(string prefix, string sep)
        {
            // The eight statistics are in the same order StatsLine writes them, each prefixed,
            // e.g. X_N, X_Mean through X_Max.
            string[] names = { "N", "Mean", "SD", "Min", "Q1", "Median", "Q3", "Max" };
            return string.Join(sep, names.Select(n => prefix + n));
        }

        static string StatsLine(StatsSummaryRecord s, string sep, NumberFormatInfo nfi)
        {
            // A record without quartiles writes NaN for Q1, Median and Q3, so the row keeps its
            // column count.
            double[] q = s.Cuartiles ?? new double[] { double.NaN, double.NaN, double.NaN };
            double[] values = { s.NumValores, s.Media, s.DesvEst, s.Minimo, q[0], q[1], q[2], s.Maximo };
            return string.Join(sep, values.Select(v => v.ToString(nfi)));
        }

        public void SaveSummary(string file, string CSVFieldDelim, string DecimalSeparator)
        {
            NumberFormatInfo nfi = Formato(DecimalSeparator);
            string sep = CSVFieldDelim;
            List<string> lines = new List<string>();
            // The header has 8 fixed columns plus 8 X and 8 Y statistic columns, 24 in all,
            // matching each data row.
            lines.Add(string.Join(sep, new[] { "Layer", "Region", "Cells", "NotDuplicatedPoints", "NotDuplicatedPointsPercentOfLayer",
                                               "PolarGridSize", "PolarCellsOccupied", "PolarCellsOccupiedPercentOfLayer",
                                               StatsHeader("X_", sep), StatsHeader("Y_", sep) }));
            foreach (RegionData rd in regiones)
            {
                // The percentage is NaN when the layer total is zero; e.g. 250 region points of
                // 1000 in the layer give 25.
                double pctPoints = layerNumNotDuplicated > 0 ? 100.0 * rd.NumNotDuplicated / layerNumNotDuplicated : double.NaN;
                double pctCells = layerPolarCellsOccupied > 0 ? 100.0 * rd.PolarCellsOccupied / layerPolarCellsOccupied : double.NaN;
                lines.Add(string.Join(sep, new[] { capaAmbiental.Name, rd.Name, rd.Cells.ToString(), rd.NumNotDuplicated.ToString(nfi),
                                                   pctPoints.ToString(nfi), gridSize.ToString(), rd.PolarCellsOccupied.ToString(),
                                                   pctCells.ToString(nfi), StatsLine(rd.Stats.XStats, sep, nfi), StatsLine(rd.Stats.YStats, sep, nfi) }));
            }
            // UTF8Encoding(false) writes no byte-order mark.
            System.IO.File.WriteAllLines(file, lines, new UTF8Encoding(false));
        }

        IEnumerable<string> XYLines(RegionData rd, string sep, NumberFormatInfo nfi)
        {
            // Row-major walk of the region matrix. Null cells are skipped, and each kept cell is
            // placed at its geographic centre taken from the layer.
            for (int row = 0; row < rd.Data.GetLength(0); row++)
                for (int col = 0; col < rd.Data.GetLength(1); col++)
                {
                    PointD p = rd.Data[row, col];
                    if (p == null) continue;
                    PointD geo = capaAmbiental.GetCellCenter(row, col);
                    yield return string.Join(sep, new[] { rd.Name, geo.x.ToString(nfi), geo.y.ToString(nfi), p.x.ToString(nfi), p.y.ToString(nfi) });
                }
        }

        static string XYHeader(string sep)
        {
            return string.Join(sep, new[] { "Region", "Longitude", "Latitude", "X", "Y" });
        }

        public void SaveXYDataByRegion(string file, string CSVFieldDelim, string DecimalSeparator)
        {
            NumberFormatInfo nfi = Formato(DecimalSeparator);
            List<string> lines = new List<string>();
            lines.Add(XYHeader(CSVFieldDelim));
            foreach (RegionData rd in regiones) lines.AddRange(XYLines(rd, CSVFieldDelim, nfi));
            System.IO.File.WriteAllLines(file, lines, new UTF8Encoding(false));
        }

        public void SaveRegionXYData(string region, string file, string CSVFieldDelim, string DecimalSeparator)
        {
            NumberFormatInfo nfi = Formato(DecimalSeparator);
            List<string> lines = new List<string>();
            lines.Add(XYHeader(CSVFieldDelim));
            // Every region with exactly that name is written; if none matches, the file holds only
            // the header.
            foreach (RegionData rd in regiones.Where(r => r.Name == region)) lines.AddRange(XYLines(rd, CSVFieldDelim, nfi));
            System.IO.File.WriteAllLines(file, lines, new UTF8Encoding(false));
        }
    }
}
