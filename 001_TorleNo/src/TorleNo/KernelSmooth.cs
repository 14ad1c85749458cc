/*
 * Estimates density on a grid and cuts it into polygons in two calls that must run in order.
 * KernelSmoothing fills the result and the grid origin fields. SelectedZoneHull then reads them to
 * build rectangles from the cells at or above the threshold and unions them.
 * CalculateDensityWithProgress runs both steps, optionally as a task with progress refresh, and
 * turns any exception into a message instead of throwing. The two static helpers hand hull testing
 * and the building of map operations to HullingTransform.
 */
using ModestRLib.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TorleNo
{
    /// <summary>
    /// Kernel density hull of a set of sample points (degrees). A Gaussian kernel density is
    /// estimated on a grid of CellSizeMinutes cells; the bandwidth is the manual one or, by default,
    /// Silverman's rule for two dimensions (sigma * n^(-1/6), sigma the mean of the standard
    /// deviations of longitude and latitude), times SmoothCorrectionFactor. The hull is made of the
    /// cells whose density reaches the lowest density found at a sample (CutOnMinimalPresence) or,
    /// otherwise, the cells holding 95% of the density.
    /// </summary>
    public class KernelSmooth
    {
        /// <summary>
        /// Fraction of the total grid density kept when the cut is not made at the sample minimum.
        /// </summary>
        private const double VolumeWhenNotCutOnPresence = 0.95;

        private List<PointF> points;
        private KernelSmoothingResult result;
        /// <summary>
        /// Lower-left corner of the grid in degrees. KernelSmoothing sets it and SelectedZoneHull
        /// needs it to place the cells.
        /// </summary>
        private double left, down;

        public KernelSmooth(List<PointF> points)
        {
            this.points = points == null ? new List<PointF>() : points;
        }

        /// <summary>
        /// The density hull needs at least three valid samples (not repeated when avoidDuplicated).
        /// </summary>
        public static bool TestHullAppliableToMap(MapMacroOperationList operationList, bool avoidDuplicated)
        {
            if (operationList == null || !operationList.ContainsSamples(true))
                return false;
            // Distinct drops repeated points before counting, so five samples at only two distinct
            // locations fail the test.
            return HullingTransform.GetKernelHullPointsFromMap(operationList, avoidDuplicated).Distinct().Count() >= 3;
        }

        /// <summary>
        /// Fills of the density hull for every valid habitat of the map
        /// </summary>
        public static MapMacroOperationList CreateHullMapOps(MapMacroOperationList operationList, List<ExPolygonF> hull)
        {
            return HullingTransform.CreateHullMapOperations(operationList, hull);
        }

        public static KernelSmooth CalculateDensityWithProgress(List<PointF> points, KernelSmoothOptions options, bool showProgress, string speciesName,
            out List<ExPolygonF> hull, out string message, out bool canceled)
        {
            hull = null;
            message = "";
            canceled = false;
            KernelSmooth kernel = new KernelSmooth(points);
            // The hull goes through a local because a lambda cannot assign out parameters.
            List<ExPolygonF> lhull = null;
            try
            {
                TaskUtils.ExternCancelation cancel = new TaskUtils.ExternCancelation();
                Action work = () =>
                {
                    kernel.KernelSmoothing(options, false);
                    lhull = kernel.SelectedZoneHull();
                };
                if (showProgress)
                    TaskUtils.RunTaskWithRefresh(null, work, ref cancel);
                else
                    work();
                // canceled and hull are set only when no exception was thrown. On an error hull
                // stays null and message holds the text.
                canceled = cancel.Cancel;
                hull = lhull;
            }
            catch (Exception e)
            {
                message = "Error calculating the density of " + speciesName + ": " + e.Message;
            }
            return kernel;
        }

        public void KernelSmoothing(KernelSmoothOptions options, bool showProgress)
        {
            // With AvoidDuplicatedSamples, identical points count once, both in the bandwidth and
            // in the density sum.
            List<PointF> pts = options.AvoidDuplicatedSamples ? points.Distinct().ToList() : points;
            result = new KernelSmoothingResult();
            result.AnchoCeldaMinutos = Math.Max(1, options.CellSizeMinutes);
            result.SmoothCorrectionFactor = options.SmoothCorrectionFactor;
            int n = pts.Count;
            // With no points the result has no DensityMatrix, so SelectedZoneHull returns null.
            if (n == 0)
                return;

            double h;
            if (options.ForceManualBandwith && options.ManualBandWith > 0)
                h = options.ManualBandWith;
            else
            {
                double sx = StdDev(pts.Select(p => (double)p.X));
                double sy = StdDev(pts.Select(p => (double)p.Y));
                // For example, sx = 2, sy = 1 and n = 64 give 1.5 * 64^(-1/6) = 1.5 * 0.5 = 0.75
                // degrees before the correction factor.
                h = (sx + sy) / 2 * Math.Pow(n, -1.0 / 6.0);
            }
            h *= options.SmoothCorrectionFactor;
            double cell = result.AnchoCeldaMinutos / 60.0;
            // A bandwidth of zero or less would divide by zero below, so it falls back to one cell
            // width. This happens with a single point, identical points, or a zero or negative
            // factor.
            if (h <= 0) h = cell;
            result.Bandwidth = h;

            // The grid reaches three bandwidths beyond the samples, clipped to -180..180 and
            // -90..90, and left and down snap down to whole cells. For example, 5-minute cells
            // (0.0833°), min X -3.3 and h 0.1 give floor(-3.6 / 0.0833) = -44 cells, so left is
            // about -3.667.
            left = Math.Max(-180, Math.Floor((pts.Min(p => p.X) - 3 * h) / cell) * cell);
            down = Math.Max(-90, Math.Floor((pts.Min(p => p.Y) - 3 * h) / cell) * cell);
            double right = Math.Min(180, pts.Max(p => p.X) + 3 * h);
            double up = Math.Min(90, pts.Max(p => p.Y) + 3 * h);
            // Cell counts round up so the far edge is covered, and each is at least 1.
            int cols = Math.Max(1, (int)Math.Ceiling((right - left) / cell));
            int rows = Math.Max(1, (int)Math.Ceiling((up - down) / cell));

            double[,] density = new double[rows, cols];
            // Normalising constant of a two-dimensional Gaussian with the same bandwidth on both
            // axes, averaged over n points.
            double norm = 1.0 / (2 * Math.PI * h * h * n);
            // Rows run in parallel, and each iteration writes only its own row r of the matrix.
            System.Threading.Tasks.Parallel.For(0, rows, r =>
            {
                // Density is evaluated at cell centres, hence the 0.5 offset.
                double y = down + (r + 0.5) * cell;
                for (int c = 0; c < cols; c++)
                {
                    double x = left + (c + 0.5) * cell;
                    double s = 0;
                    foreach (PointF p in pts)
                    {
                        double dx = (x - p.X) / h, dy = (y - p.Y) / h;
                        s += Math.Exp(-0.5 * (dx * dx + dy * dy));
                    }
                    density[r, c] = s * norm;
                }
            });
            result.DensityMatrix = density;

            if (options.CutOnMinimalPresence)
            {
                double min = double.MaxValue;
                foreach (PointF p in pts)
                {
                    // Each sample's cell comes from truncating its offset from the origin, clamped
                    // into the grid. Taking the smallest density among those cells keeps every
                    // sample's cell in the hull.
                    int r = Math.Min(rows - 1, Math.Max(0, (int)((p.Y - down) / cell)));
                    int c = Math.Min(cols - 1, Math.Max(0, (int)((p.X - left) / cell)));
                    min = Math.Min(min, density[r, c]);
                }
                result.MinimalDensityAtPresenceThreshold = min;
            }
            else
            {
                // Cells are added from the densest down until their sum reaches 95% of the total,
                // and the last one added sets the threshold. For example, values 7, 2, 0.6 and 0.4
                // (total 10) reach 9.6 at the third cell, so the threshold is 0.6.
                List<double> values = density.Cast<double>().OrderByDescending(v => v).ToList();
                double total = values.Sum(), acc = 0, threshold = 0;
                foreach (double v in values)
                {
                    acc += v;
                    threshold = v;
                    if (acc >= VolumeWhenNotCutOnPresence * total) break;
                }
                result.MinimalDensityAtPresenceThreshold = threshold;
            }
        }

        /// <summary>
        /// Polygons of the cells whose density reaches the threshold (row runs joined).
        /// </summary>
        public List<ExPolygonF> SelectedZoneHull()
        {
            // Null means KernelSmoothing has not run or had no points.
            if (result == null || result.DensityMatrix == null)
                return null;
            double[,] d = result.DensityMatrix;
            double cell = result.AnchoCeldaMinutos / 60.0;
            double th = result.MinimalDensityAtPresenceThreshold;
            List<ExPolygonF> cells = new List<ExPolygonF>();
            for (int r = 0; r < d.GetLength(0); r++)
            {
                int c = 0;
                while (c < d.GetLength(1))
                {
                    // Cells below the threshold are skipped. Each run of neighbouring kept cells
                    // in a row becomes one rectangle, from the run's left edge to the right edge
                    // of its last cell.
                    if (d[r, c] < th) { c++; continue; }
                    int c0 = c;
                    while (c < d.GetLength(1) && d[r, c] >= th) c++;
                    float x0 = (float)(left + c0 * cell), x1 = (float)(left + c * cell);
                    float y0 = (float)(down + r * cell), y1 = (float)(down + (r + 1) * cell);
                    cells.Add(new ExPolygonF(new List<PointF>() { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) }));
                }
            }
            // Zero or one rectangle needs no union.
            if (cells.Count <= 1)
                return cells;
            return Clipping.GetUnion(cells);
        }

        private static double StdDev(IEnumerable<double> values)
        {
            List<double> v = values.ToList();
            // This is the sample standard deviation with an n − 1 divisor; fewer than two values
            // give 0.
            if (v.Count < 2) return 0;
            double m = v.Average();
            return Math.Sqrt(v.Sum(x => (x - m) * (x - m)) / (v.Count - 1));
        }
    }
}
