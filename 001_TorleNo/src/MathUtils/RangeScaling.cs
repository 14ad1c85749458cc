/*
 * Maps values linearly from an original interval onto a target interval, returning either a double
 * or a truncated integer. Both mappings scale by GetRatio, the target width divided by the
 * original width.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;

namespace MathUtils
{
    public class RangeScaling
    {
        public RangeScaling(double minOriginalVal, double maxOriginalVal, double minTargetVal, double maxTargetVal)
        {
            this.minOriginalVal = minOriginalVal;
            this.maxOriginalVal = maxOriginalVal;
            this.minTargetVal = minTargetVal;
            this.maxTargetVal = maxTargetVal;
        }

        private double maxOriginalVal;
        private double minOriginalVal;
        private double maxTargetVal;
        private double minTargetVal;

        public double GetOriginalRange()
        {
            return this.maxOriginalVal - this.minOriginalVal;
        }

        public double GetTargetRange()
        {
            return this.maxTargetVal - this.minTargetVal;
        }
        public double GetRatio()
        {
            // Equal original bounds make the divisor 0, which gives an infinite or NaN ratio.
            return this.GetTargetRange() / this.GetOriginalRange();
        }

        /// <summary>
        /// Out-of-range input either throws or is clamped first. Example with original [0, 10] and
        /// target [0, 256]: value 5 gives 128, and value 10 gives 256, or 255 when
        /// excludeMaxTargetVal is set so the result stays below the upper target bound.
        /// </summary>
        public int GetITargetValueFor(double value, bool excludeMaxTargetVal, bool throwOnOutLimits)
        {
            if (throwOnOutLimits)
            {
                if (value > maxOriginalVal || value < minOriginalVal)
                    throw new Exception("error GetTargetValueFor out of limits");
            }
            else
            {
                value = Math.Max(value, minOriginalVal);
                value = Math.Min(value, maxOriginalVal);
            }
            var ret = ((value - minOriginalVal) * GetRatio()) + minTargetVal;
            if (excludeMaxTargetVal && ret == maxTargetVal)
            {
                ret--;
                if (ret < minTargetVal) throw new Exception("error GetTargetValueFor out of limits");
            }

            // The cast truncates toward zero, so 127.9 becomes 127.
            return (int)ret;
        }

        public double GetDTargetValueFor(double value, bool throwOnOutLimits=true)
        {
            // When the check is off, values outside the original range are extrapolated rather
            // than clamped: with the mapping above, 12 gives 307.2.
            if (throwOnOutLimits && (value > maxOriginalVal || value < minOriginalVal))
            {
                throw new Exception("error GetTargetValueFor out of limites");
            }
            var ret = ((value - minOriginalVal) * GetRatio()) + minTargetVal;
            return ret;
        }
    }
}
