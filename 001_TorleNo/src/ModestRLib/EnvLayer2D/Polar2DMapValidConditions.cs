/*
 * Collects the polar coordinates that passed validity checks on a 2D polar environmental matrix,
 * each paired with the sample coordinates it came from. Callers add points one at a time through
 * AddPoint and set the tested and checked counters themselves. CoveragePercent derives its ratio
 * from those counters, and the list accessors read the same internal list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using ModestRLib;
using TorleNo;
using ModestRLib.EnvLayer2D;
using ModestRLib.EnvLayers;

namespace ModestRLib.EnvLayer2D {
    public class Polar2DMapValidConditions : IPolarMapValidConditions {

        EnvironmentalPolarMatrix2D polar2DMatrix;

        int totalTestPoints = 0, totalCheckedPoints = 0;

        protected Polar2DMapValidConditions() {
            
        }

        public Polar2DMapValidConditions(EnvironmentalPolarMatrix2D polarMatrix) {
            polar2DMatrix = polarMatrix;
        }


        public List<PointD> ValidPolarCoords        {
            get {
                return _ValidPolarCoordsMap.Select(p => p.CoordsPolares).ToList();
            }
        }

        public List<ValidConditionPointValues> ValidPoints {
            get {
                // Returns the internal list itself, so changes made through it alter this object's
                // points.
                return _ValidPolarCoordsMap;
            }
        }

        public virtual IEnvironmentalLayer EnvironmentalLayer {
            get { return polar2DMatrix; }
        }

        public bool Empty {
            get { return ValidPolarCoords.Count == 0; }
        }

        public virtual EnvironmentalPolarMatrix2D Polar2DMatrix {
            get { return polar2DMatrix; }
        }

        List<ValidConditionPointValues> _ValidPolarCoordsMap = new List<ValidConditionPointValues>();


        public void AddPoint(PointD p, PointF samplecoords) {
            // Null points are dropped without error, so the list never holds a null coordinate.
            if (p == null) return;
            _ValidPolarCoordsMap.Add(new ValidConditionPointValues(p, samplecoords));
        }
        #region IPolarMapValidConditions Members

        public int TotalCheckedPoints {
            get {
                return totalCheckedPoints;
            }
            set {
                totalCheckedPoints = value;
            }
        }

        public int TotalTestPoints {
            get {
                return totalTestPoints;
            }
            set {
                totalTestPoints = value;
            }
        }

        public double CoveragePercent {
            get {
                // For example, 30 checked out of 120 tested gives 25.0; with zero tested points
                // the double division gives infinity, or NaN when checked is also zero.
                return 100.0*totalCheckedPoints/totalTestPoints;
            }
            
        }
        #endregion
    }
}
