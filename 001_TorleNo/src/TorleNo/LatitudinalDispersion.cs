/*
 * Provides a raster variable whose value at any coordinate is the latitude itself. It is flagged
 * for occurrence samples only and not for areas. No data has to be loaded, so the list-based
 * LoadVariable and FreeMem do nothing and IsLoaded is always true. Parameterless loading, counting
 * and cell-mean queries throw.
 */
using System;
using System.Drawing;
using ModestRLib.Geometry;
using ModestRLib.Rasters;

namespace TorleNo
{
    public class LatitudinalDispersion : Raster, IRaster2D
    {
        public LatitudinalDispersion()
        {
            _CalculatedFromMap = true;
            _AppliableOnAreas = false;
            _AppliableOnSamples = true;
            // The minimum acceptance range is not forced to zero, unlike
            // MeanDistanceBetweenSamples, which sets this flag to true.
            _ForceMinAcceptanceRangeToZero = false;
            Name = "Latitudinal dispersion (only for occurrences)";
            Description = "Latitudinal dispersion of the occurrences";
            Type = "Dispersal capacity";
        }
        public override long CountNonNullValues()
        {
            throw new System.Exception(" CountNonNullValues not implemented in MeanDistanceBetweenSamples");
        }

        public override void LoadVariable()
        {
            throw new System.Exception("LoadVariable not suported in Dispersal capacity variable");
        }
        public override void LoadVariable(MapMacroOperationList operationList)
        {
        }

        public override bool IsLoaded()
        {
            return true;
        }

        /// <summary>
        /// The value is the input latitude unchanged. For example, a point at longitude 3.5 and
        /// latitude 40.2 yields 40.2.
        /// </summary>
        public override double getValueAtCoords(double longitude, double latitude)
        {
            return latitude;
        }

        /// <summary>
        /// The internal position is the coordinate converted to linear minutes by CoordsUtils, the
        /// same mapping used by the other dispersal variables.
        /// </summary>
        public override Point getInternalPosAtCoords(double longitude, double latitude)
        {
            return CoordsUtils.CoordsToLinearMinutes(longitude, latitude);
        }
        public override double getMeanValueForCell(double longitudeLeft, double latitudeTop, double cellsizeMinutes)
        {
            throw new System.Exception("getMeanValueForCell not suported in Dispersal capacity variable");
        }
        public override double getMeanValueForCellMinutes(int longitudeMinutesLeft, int latitudeMinutesTop, double cellsizeMinutes)
        {
            throw new System.Exception("getMeanValueForCell not suported in Dispersal capacity variable");
        }
        public override void FreeMem()
        {
        }
    }
}
