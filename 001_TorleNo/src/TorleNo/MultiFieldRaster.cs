using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorleNo
{
    /// <summary>
    /// A grid (latitude on rows, the first row at the top) holding several named fields per cell,
    /// e.g. the results of a presence grid, shown as "name: value" under the cursor.
    /// </summary>
    public class MultiFieldRaster
    {
        private CoordsRectangle bounds;
        private double cellSizeDegrees;
        private Dictionary<string, double[,]> fields;

        public MultiFieldRaster(CoordsRectangle bounds, double cellSizeMinutes, Dictionary<string, double[,]> fields)
        {
            this.bounds = bounds;
            this.cellSizeDegrees = cellSizeMinutes / 60.0;
            this.fields = fields ?? new Dictionary<string, double[,]>();
        }

        /// <summary>
        /// "name: value" of every field at the point; null outside the grid. NaN is no data.
        /// </summary>
        public List<string> getAllFieldsAtCoordsAsStrings(double lon, double lat)
        {
            if (!bounds.Contains(lon, lat))
                return null;
            int col = (int)Math.Floor((lon - bounds.Left) / cellSizeDegrees);
            int row = (int)Math.Floor((bounds.Up - lat) / cellSizeDegrees);
            List<string> result = new List<string>();
            foreach (KeyValuePair<string, double[,]> f in fields)
            {
                double[,] m = f.Value;
                if (row < 0 || col < 0 || row >= m.GetLength(0) || col >= m.GetLength(1)) continue;
                double v = m[row, col];
                result.Add("   " + f.Key + ": " + (double.IsNaN(v) ? "" : v.ToString(CultureInfo.InvariantCulture.NumberFormat)));
            }
            return result;
        }
    }
}
