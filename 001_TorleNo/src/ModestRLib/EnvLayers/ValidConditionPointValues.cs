using TorleNo;
using System;
using System.Drawing;
using ModestRLib.EnvLayers;

namespace ModestRLib.EnvLayers
{
    // class to aggregate values assigned to points with valid conditions (at least one env layer in an area)
    public class ValidConditionPointValues
    {
        /// <summary>
        /// These are geographical coordinates of this <c>Env Object</c>'s Point
        /// </summary>
        public System.Drawing.PointF CoordsGeo;
        /// <summary>
        /// These are polar coordinates of this <c>Env Object</c>'s Point in a centered cartesian axis
        /// </summary>
        public PointD CoordsPolares = null;
        public double Densidad = double.NaN;
        public ValidConditionPointValues(TorleNo.PointD p, PointF c)
        {
            this.CoordsPolares = p;
            this.CoordsGeo = c;
        }
    }

}
