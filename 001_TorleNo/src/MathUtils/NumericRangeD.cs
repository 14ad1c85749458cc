/*
 * Serializable double range that adds a midpoint, a width and exact comparison to the base MinMax
 * type. A static helper moves each bound outward to the nearest listed value at or beyond it.
 */
using System;
using System.Collections.Generic;

namespace MathUtils
{
    [Serializable]
    public class NumericRangeD : TorleNo.Utils.MinMax<double>
    {
        public NumericRangeD(double Minimo, double Maximo) : base(Minimo, Maximo)
        { }

        public double Mean
        {
            get { return (Max + Min) / 2; }
        }
        public double Size
        {
            // Abs keeps the width positive even when Max is below Min.
            get { return Math.Abs(Max - Min); }
        }

        public static bool RangeEqual(NumericRangeD ra, NumericRangeD rb)
        {
            // Uses exact floating-point comparison, so bounds that differ only by rounding count
            // as unequal.
            return ra.Min == rb.Min && ra.Max == rb.Max;
        }
        public static NumericRangeD getInclusiveAdjustedRange(NumericRangeD initRange, List<double> valuesList)
        {
            // Each bound moves to the closest value at or beyond it, and a bound with no such
            // value stays put. Example: range [2, 5] with values {1, 1.5, 3, 6, 8} gives [1.5, 6].
            // An empty list returns the same bounds. The strict < keeps the first of two equally
            // close values.
            double minDif = Double.MaxValue;
            double maxDif = Double.MaxValue;
            double newMax = initRange.Max;
            double newMin = initRange.Min;
            foreach (double T in valuesList)
            {
                if (initRange.Min >= T)
                {
                    if (Math.Abs(initRange.Min - T) < minDif)
                    {
                        minDif = Math.Abs(initRange.Min - T);
                        newMin = T;
                    }
                }
                if (initRange.Max <= T)
                {
                    if (Math.Abs(initRange.Max - T) < maxDif)
                    {
                        maxDif = Math.Abs(initRange.Max - T);
                        newMax = T;
                    }
                }

            }
            return new NumericRangeD(newMin, newMax);
        }
    }
}
