/*
 * Holds the metadata of one environmental variable as read from the data database: descriptive
 * text, type, grid size, geographic bounds, value range and no-data marker. Bounds default to the
 * whole globe, and the value range stays NaN until it is filled in. The Z value is tied to
 * ZValueType: under DateTime it is kept as a tick count rounded to the whole second, so setting
 * ZValueType after ZValue still rounds the stored value.
 */
using System;
using ModestRLib.Rasters;

namespace TorleNo
{
    public class EnvVarDataDBRecordData
    {
        public string Name;
        public string Description;
        public string ShortName;
        public string Units;
        public int TypeID;
        public string Type;
        public double CellsizeMinutes;
        public int Rows;
        public int Columns;
        RasterZValueMeaning _ZValueType;

        public CoordsRectangle getBounds()
        {
            // Latitude is passed max before min, top edge before bottom, the same mapping
            // InDBRaster uses when it sets MaxLat as the top corner.
            CoordsRectangle bounds = new CoordsRectangle(MinLong, MaxLong, MaxLat, MinLat);
            return bounds;
        }

        public double MinLong = -180;
        public double MaxLong = 180;
        public double MinLat = -90;
        public double MaxLat = 90;

        public double MinValue = double.NaN;
        public double MaxValue = double.NaN;
        double zValue = 0;
        double _NODataValue = -9999;

        #region Propiedades

        public double NODataValue
        {
            get { return _NODataValue; }
            set 
            { 
                _NODataValue = value; 
            }
        }

        public double ZValue
        {
            get { return zValue; }
            set 
            {
                if (this.ZValueType != RasterZValueMeaning.DateTime)
                {
                    zValue = value; 
                }
                else
                {
                    if (value > 0) // Para que no lo convierta los -1
                    {
                        // The double is cast to long ticks, so any fraction is dropped before
                        // rounding; a value of zero or below leaves the old Z value in place.
                        zValue = DateTimeEx.RoundTicksToSecond((long)value);
                    }
                }
            }
        }

        public RasterZValueMeaning ZValueType
        {
            get { return _ZValueType; }
            set
            {
                _ZValueType = value;
                if (_ZValueType == RasterZValueMeaning.DateTime)
                {
                    zValue = DateTimeEx.RoundTicksToSecond((long)zValue);
                }
            }
        }

        #endregion

    }
}
