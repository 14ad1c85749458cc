/*
 * Models a global geographic grid in one-minute and one-second cells, and the data types built on
 * it. CoordsUtils turns decimal degrees into linear cell indices and back. Longitude is shifted so
 * that -180° is index 0, and latitude so that -90° is index 0. It also folds a minute cell into
 * one integer id. ZoneInMinuteCells and HPZoneInSecondCells are inclusive rectangles of those
 * indices that can grow, test containment and intersect, and the minute zone asks CoordsUtils for
 * its edges in degrees. BinaryMatrix is a bit-packed boolean grid with locked per-bit writes,
 * parallel set operations, rescaling and a PackHelper byte layout, which ZoneInMinuteCells also
 * uses for its four edges. EnvironmentVarsCheckingOptions holds validation settings with a partly
 * deep copy, and CommonMouseCursors loads tool cursors from embedded resources once, when the
 * class is first used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using ModestRLib;

namespace TorleNo
{
    /// <summary>
    /// Esta estructura identifica una zona rectangular en celdas de un minuto. Se representa con 4 int16
    /// (minuto izquierdo, derecho, superior e inferior).
    /// </summary>
    [Serializable]
    public class ZoneInMinuteCells
    {
        /// <summary>
        /// Edges are inclusive minute indices. Left..Right run along longitude, where 0 is -180°.
        /// Down..Up run along latitude, where 0 is -90°. Up is the larger latitude index, as Height
        /// and the containment tests assume.
        /// </summary>
        public short MinuteLeft;
        public short MinuteRight;
        public short MinuteUp;
        public short MinuteDown;

        /// <summary>
        /// Starts as an inverted, empty box: Left and Down at short.MaxValue, Right and Up at 0.
        /// The first SetMinMax call therefore replaces all four edges. Until then Width gives 0 -
        /// 32767 + 1 = -32766.
        /// </summary>
        public ZoneInMinuteCells()
        {
            MinuteLeft = short.MaxValue;
            MinuteRight = 0;
            MinuteUp = 0;
            MinuteDown = short.MaxValue;
        }

        /// <summary>
        /// Narrows each int to short with no range check. It also does not check that Left ≤ Right
        /// or Down ≤ Up.
        /// </summary>
        public ZoneInMinuteCells(int Left, int Right, int Up, int Down)
        {
            MinuteLeft = (short)Left;
            MinuteRight = (short)Right;
            MinuteUp = (short)Up;
            MinuteDown = (short)Down;
        }

        /// <summary>
        /// Copies the four short edges by value, so growing the copy with SetMinMax leaves the
        /// source unchanged.
        /// </summary>
        public ZoneInMinuteCells(ZoneInMinuteCells bounds)
        {
            MinuteLeft = bounds.MinuteLeft;
            MinuteRight = bounds.MinuteRight;
            MinuteUp = bounds.MinuteUp;
            MinuteDown = bounds.MinuteDown;
        }

        public short Width
        {
            get
            {
                // Inclusive count of cells: Left 100 and Right 159 give 60. The result is capped
                // at 21600, the full longitude span.
                int w = MinuteRight - MinuteLeft + 1;
                if(w > CoordsUtils.MaxLongitudeMinutes) w = CoordsUtils.MaxLongitudeMinutes;
                return (short) w;
            }
        }

        public short Height
        {
            get
            {
                // Inclusive count along latitude, capped at 10800, the full latitude span.
                int w = MinuteUp - MinuteDown + 1;
                if (w > CoordsUtils.MaxLatitudeMinutes) w = CoordsUtils.MaxLatitudeMinutes;
                return (short) w;
            }
        }


        public double CoordLeft
        {
            get
            {
                // Western edge in degrees of the leftmost cell. Minute 10860 comes out as 1.0
                // after the small-fraction rounding in LinearMinuteToCoord.
                return CoordsUtils.LinearMinuteToCoord(MinuteLeft,CoordType.Longitude,-1);
            }
        }

        public double CoordRight
        {
            get
            {
                // A cell spans from its index to the next one, so the eastern edge is MinuteRight
                // + 1. It is capped at 21600, which LinearMinuteToCoord maps to 180 after
                // rounding.
                return CoordsUtils.LinearMinuteToCoord(Math.Min(MinuteRight + 1, 360 * 60),CoordType.Longitude,-1);
            }
        }


        public double CoordUp
        {
            get
            {
                // Northern edge is the far side of the top cell, hence the + 1. It is capped at
                // 10800, which maps to 90 after rounding.
                return CoordsUtils.LinearMinuteToCoord(Math.Min(MinuteUp + 1,180 * 60),CoordType.Latitude,-1);
            }
        }

        public double CoordDown
        {
            get
            {
                // Southern edge in degrees is the near side of the bottom cell, so no + 1 is added
                // here.
                return CoordsUtils.LinearMinuteToCoord(MinuteDown,CoordType.Latitude, -1);
            }
        }

        public CoordsRectangle ToCoordsRectangle()
        {
            // Passes the edges in left, right, up, down order, the same order
            // GetWorldCoordsRectangle uses.
            CoordsRectangle ret = new CoordsRectangle(CoordLeft,CoordRight,CoordUp,CoordDown);
            return ret;
        }

        /// <summary>
        /// Grows the box to take in the given inclusive ranges and never shrinks it. On a default
        /// instance, SetMinMax(100, 159, 50, 80) gives Left 100, Right 159, Down 50 and Up 80. A
        /// later call with (90, 120, 60, 70) only moves Left to 90.
        /// </summary>
        public void SetMinMax(short minInitLong, short minEndLong, short minuteInitLat, short minuteEndLat)
        {
            if (minuteInitLat < MinuteDown)
                MinuteDown = minuteInitLat;
            if (minuteEndLat > MinuteUp)
                MinuteUp = minuteEndLat;
            if (minInitLong < MinuteLeft)
                MinuteLeft = minInitLong;
            if (minEndLong > MinuteRight)
                MinuteRight = minEndLong;
        }

        /// <summary>
        /// Union with another zone's bounds. Applied to a default instance, it yields the other
        /// zone's edges exactly.
        /// </summary>
        public void SetMinMax(ZoneInMinuteCells bounds)
        {
            if (bounds.MinuteDown < MinuteDown)
                MinuteDown = bounds.MinuteDown;
            if (bounds.MinuteUp > MinuteUp)
                MinuteUp = bounds.MinuteUp;
            if (bounds.MinuteLeft < MinuteLeft)
                MinuteLeft = bounds.MinuteLeft;
            if (bounds.MinuteRight > MinuteRight)
                MinuteRight = bounds.MinuteRight;
        }

        /// <summary>
        /// Latitude comes first, then longitude, both as minute indices. All four edges are
        /// inclusive.
        /// </summary>
        public bool ContainsPoint(short latitude,short longitude)
        {
               if (latitude < MinuteDown)
                    return false;
            else if (latitude > MinuteUp)
                    return false;
            else if (longitude < MinuteLeft)
                    return false;
            else if (longitude > MinuteRight)
                    return false;
            else
                return true;
        }

        /// <summary>
        /// True only when p lies fully inside this zone. Shared edges count as inside.
        /// </summary>
        public bool Contains(ZoneInMinuteCells p)
        {
               if (p.MinuteLeft < MinuteLeft)
                    return false;
            else if (p.MinuteDown < MinuteDown)
                    return false;
            else if (p.MinuteRight > MinuteRight)
                    return false;
            else if (p.MinuteUp > MinuteUp)
                    return false;
            else
                return true;
        }

        /// <summary>
        /// Overlap test with inclusive edges. Zones with Left..Right of 0..10 and 10..20 intersect
        /// because both cover column 10.
        /// </summary>
        public bool IntersectsWith(ZoneInMinuteCells mapzone)
        {
                if (MinuteLeft > mapzone.MinuteRight)
                    return false;
            else if (MinuteRight < mapzone.MinuteLeft)
                    return false;
            else if (MinuteUp < mapzone.MinuteDown)
                    return false;
            else if (MinuteDown > mapzone.MinuteUp)
                    return false;
            else
              return true;
        }

        /// <summary>
        /// Returns null when the zones are disjoint. Otherwise it starts from a copy of this zone
        /// and pulls each edge inward to the other zone's edge. For this = L0 R10 D0 U10 and other
        /// = L5 R20 D5 U20, the result is L5 R10 D5 U10.
        /// </summary>
        public ZoneInMinuteCells IntersectionWith(ZoneInMinuteCells mapzone)
        {
            if (!IntersectsWith(mapzone))
                return null;
            else
            {
                ZoneInMinuteCells ret = new ZoneInMinuteCells((int)MinuteLeft, (int)MinuteRight, (int)MinuteUp, (int)MinuteDown);
                if (this.MinuteLeft < mapzone.MinuteLeft)
                    ret.MinuteLeft = mapzone.MinuteLeft;
                if (this.MinuteRight > mapzone.MinuteRight)
                    ret.MinuteRight = mapzone.MinuteRight;

                if (this.MinuteUp > mapzone.MinuteUp)
                    ret.MinuteUp = mapzone.MinuteUp;
                if (this.MinuteDown < mapzone.MinuteDown)
                    ret.MinuteDown = mapzone.MinuteDown;
                return ret;
            }
        }




        /// <summary>
        /// Field-by-field value comparison. Equals and GetHashCode are not overridden, so
        /// collections still compare instances by reference.
        /// </summary>
        public bool IsEqualTo(ZoneInMinuteCells mapzone)
        {
            if (this.MinuteLeft != mapzone.MinuteLeft)
                    return false;
            else if (this.MinuteRight != mapzone.MinuteRight)
                    return false;
            else if (this.MinuteUp != mapzone.MinuteUp)
                    return false;
            else if (this.MinuteDown != mapzone.MinuteDown)
                    return false;
            else
                return true;
        }

        /// <summary>
        /// Writes four int16 values in the order Left, Right, Up, Down.
        /// ReadZoneInMinuteCellsFromPack reads them back in the same order.
        /// </summary>
        public byte[] Pack()
        {
            List<byte> aux = new List<byte>();
            PackHelper.AddInt16ToPack(aux, MinuteLeft);
            PackHelper.AddInt16ToPack(aux, MinuteRight);
            PackHelper.AddInt16ToPack(aux, MinuteUp);
            PackHelper.AddInt16ToPack(aux, MinuteDown);
            return aux.ToArray();
        }

        /// <summary>
        /// Appends the packed bytes to the end of the caller's list, so several zones or fields can
        /// share one buffer.
        /// </summary>
        public void AddZoneInMinuteCellsToPack(List<byte> listaBytes)
        {
            listaBytes.AddRange(Pack());
        }

        /// <summary>
        /// Reads four int16 values starting at index and advances index past them. The caller can
        /// then keep reading whatever follows in the same buffer.
        /// </summary>
        public static ZoneInMinuteCells ReadZoneInMinuteCellsFromPack(byte[] datos, ref int index)
        {
            ZoneInMinuteCells ret = new ZoneInMinuteCells();
            ret.MinuteLeft = PackHelper.ReadInt16(datos, ref index);
            ret.MinuteRight = PackHelper.ReadInt16(datos, ref index);
            ret.MinuteUp = PackHelper.ReadInt16(datos, ref index);
            ret.MinuteDown = PackHelper.ReadInt16(datos, ref index);
            return ret;
        }
    }


    //Esta estructura identifica un 1/3 de celda, que se usa en los mapas de la plataforma HP

    [Serializable]
    public class HPZoneInSecondCells
    {
        /// <summary>
        /// Same inclusive-edge scheme as ZoneInMinuteCells, but in second indices. Int is used
        /// because 1,296,000 seconds of longitude do not fit in a short.
        /// </summary>
        public int Left;
        public int Right;
        public int Up;
        public int Down;

        /// <summary>
        /// Inverted empty box, as in ZoneInMinuteCells, so the first SetMinMax sets every edge.
        /// </summary>
        public HPZoneInSecondCells()
        {
            Left = int.MaxValue;
            Right = 0;
            Up = 0;
            Down = int.MaxValue;
        }

        /// <summary>
        /// Stores the four values with no ordering or range check.
        /// </summary>
        public HPZoneInSecondCells(int Left, int Right, int Up, int Down)
        {
            this.Left = Left;
            this.Right = Right;
            this.Up = Up;
            this.Down = Down;
        }


        public int Width
        {
            get
            {
                // Inclusive count, capped at 1,296,000, the full longitude span in seconds.
                int w = Right - Left + 1;
                if(w > CoordsUtils.MaxLongitudeSeconds) w = CoordsUtils.MaxLongitudeSeconds;
                return w;
            }
        }

        public int Height
        {
            get
            {
                // Inclusive count, capped at 648,000, the full latitude span in seconds.
                int w = Up - Down + 1;
                if (w > CoordsUtils.MaxLatitudeSeconds) w = CoordsUtils.MaxLatitudeSeconds;
                return w;
            }
        }

        /// <summary>
        /// Grow-only update. The arguments are compared directly with the second-indexed edges, so
        /// they must use the same units.
        /// </summary>
        public void SetMinMax(int minInitLong, int minEndLong, int minuteInitLat, int minuteEndLat)
        {
            if (minuteInitLat < Down)
                Down = minuteInitLat;
            if (minuteEndLat > Up)
                Up = minuteEndLat;
            if (minInitLong < Left)
                Left = minInitLong;
            if (minEndLong > Right)
                Right = minEndLong;
        }

        /// <summary>
        /// Latitude comes first, then longitude, with inclusive bounds.
        /// </summary>
        public bool ContainsPoint(int latitude, int longitude)
        {
            if (latitude < Down)
                return false;
            else if (latitude > Up)
                return false;
            else if (longitude < Left)
                return false;
            else if (longitude > Right)
                return false;
            else
                return true;
        }


        /// <summary>
        /// Inclusive overlap test; zones that share one row or column of seconds intersect.
        /// </summary>
        public bool IntersectsWith(HPZoneInSecondCells mapzone)
        {
            if (Left > mapzone.Right)
                return false;
            else if (Right < mapzone.Left)
                return false;
            else if (Up < mapzone.Down)
                return false;
            else if (Down > mapzone.Up)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns null when disjoint. Otherwise it returns a copy of this zone clipped to the
        /// other one.
        /// </summary>
        public HPZoneInSecondCells IntersectionWith(HPZoneInSecondCells mapzone)
        {
            if (!IntersectsWith(mapzone))
                return null;
            else
            {
                HPZoneInSecondCells ret = new HPZoneInSecondCells(Left, Right, Up, Down);
                if (Left < mapzone.Left)
                    ret.Left = mapzone.Left;
                if (Right > mapzone.Right)
                    ret.Right = mapzone.Right;

                if (Up > mapzone.Up)
                    ret.Up = mapzone.Up;
                if (Down < mapzone.Down)
                    ret.Down = mapzone.Down;
                return ret;
            }
        }
    }


    /// <summary>
    /// Utilidades de conversion entre coordenadas y el grid de 21600*10800 minutos (y su equivalente en segundos).
    /// </summary>
    public class CoordsUtils
    {
         /// <summary>
        /// Devuelve el entero correspondiente a la minuta linealizada que contiene la coordenada [coord]
        /// </summary>
        /// <param name="coord">Coordenada en grados decimales SIN LINEALIZAR</param>
        /// <param name="coordtype">Longitud o latitud</param>
        public static short CoordToLinearMinute(double coord, CoordType coordtype)
        {
            short linearMinute = 0; //21600 celdas a lo largo del mundo


            if (coordtype == CoordType.Longitude)
            {
                // Shifts so that -180° becomes 0, converts to minutes and truncates: -3.5° gives
                // 176.5 × 60 = 10590. After clamping, exactly 180° gives 21600, which equals the
                // cell count rather than the last index, 21599.
                linearMinute = (short)Math.Truncate((coord + 180.0) * 60.0);
                if (linearMinute < 0)
                    linearMinute = 0;
                if (linearMinute > MaxLongitudeMinutes)
                    linearMinute = MaxLongitudeMinutes;
            }
            else
            {
                // Latitude uses the same scheme with a 90° shift and an upper clamp of 10800, so
                // -90° gives 0 and 90° gives 10800.
                linearMinute = (short)Math.Truncate((coord + 90.0) * 60.0);
                if (linearMinute < 0)
                    linearMinute = 0;
                if (linearMinute > MaxLatitudeMinutes)
                    linearMinute = MaxLatitudeMinutes;
            }

            return linearMinute;
        }


        /// <summary>
        /// Float counterpart of LinearMinuteToCoord. The top index returns exactly 180 or 90. Every
        /// other index is re-centred and divided by a value just off 60, so 10860 gives 60 /
        /// 59.99999 ≈ 1.0000002f. It has no special case for index 0 and no rounding step.
        /// </summary>
        public static float LinearMinuteToCoordF(int coord, CoordType l)
        {
            float precoord;

            if (l == CoordType.Longitude)
            {
                if (coord == 360 * 60)
                    return 180f;
                    precoord = coord - 180 * 60;
            }
            else
            {
                if (coord == 180 * 60)
                    return 90f;
                precoord = coord - 90 * 60;
            }

            if (precoord > 0)
                precoord = precoord / 59.99999f; //para que no me de 11199
            else
                precoord = precoord / 60.00001f; //para que no me de -11199

            return precoord;
        }

        /// <summary>
        /// RoundToDecimals below 0 means automatic rounding. Index 0 returns -180 or -90 directly,
        /// without the division below.
        /// </summary>
        public static double LinearMinuteToCoord(int coord, CoordType l,int RoundToDecimals=-1)
        {
            if (coord == 0)
            {
                if (l == CoordType.Longitude)
                    return -180.0;
                else
                    return -90.0;
            }
            else
            {
                double precoord;

                if (l == CoordType.Longitude)
                        precoord = coord - 180.0*60.0;
                else
                {
                        precoord = coord - 90.0*60.0;
                }

                // Both branches move the result slightly toward positive. Positive values are
                // divided by just under 60 and land a hair above the exact degree. Negative values
                // are divided by just over 60 and come out a hair smaller in magnitude.
                if (precoord > 0)
                    precoord /= 59.9999999999999; //para que no me de 11199
                else
                    precoord /= 60.0000000000001; //para que no me de -11199

                 //si el numero es tipo XXX.00000000001 o XXX.999999999999 lo redondeo a 10 decimales
                if(RoundToDecimals < 0)
                {
                   // In automatic mode, rounding to 10 decimals happens only when the fractional
                   // part of the absolute value lies strictly between 0 and 1e-11. Index 10860
                   // gives 60 / 59.9999999999999 ≈ 1.0000000000000016, whose fraction qualifies,
                   // so the result becomes 1.0.
                   double decimales = Math.Abs(precoord) - Math.Truncate(Math.Abs(precoord));
                   if(decimales > 0 && decimales < 0.00000000001)
                       RoundToDecimals = 10; //por seguridad, 10...

                }

                 // A caller-supplied value of 0 or more is used directly, and automatic mode also
                 // ends here after choosing 10.
                 if(RoundToDecimals >= 0)
                        precoord = Math.Round(precoord,RoundToDecimals);

                return precoord;
            }
        }

        /// <summary>
        /// Floors the value in seconds before shifting, so negative coordinates round toward -∞:
        /// -0.5° gives -1800. For longitude that becomes -1800 + 648000 = 646200. The result is
        /// then clamped to 0..1,296,000.
        /// </summary>
        public static int CoordToLinearSecond(double coord, CoordType coordtype)
        {
            int linearSecond = 0; //43200 HP cells a lo largo del mundo

            linearSecond = (int)Math.Floor(coord * 60 * 60); //lo llevo a segundos

            if (coordtype == CoordType.Longitude)
            {
                // MaxLatitudeSeconds is used here as the offset; its value, 648,000, equals 180°
                // in seconds.
                linearSecond = MaxLatitudeSeconds + linearSecond; //y lo muevo
                if (linearSecond < 0)
                    linearSecond = 0;
                if (linearSecond > MaxLongitudeSeconds)
                    linearSecond = MaxLongitudeSeconds;
            }
            else
            {
                // Latitude is shifted by 90° in seconds, 324,000, and clamped to 0..648,000.
                linearSecond = (90 * 60 * 60) + linearSecond; //y lo muevo
                if (linearSecond < 0)
                    linearSecond = 0;
                if (linearSecond > MaxLatitudeSeconds)
                    linearSecond = MaxLatitudeSeconds;
            }

            return linearSecond;
        }

        /// <summary>
        /// Counts of cells along each axis. Index conversions clamp to these values, so the largest
        /// index they return equals the count.
        /// </summary>
        public const int MaxLongitudeSeconds = 360 * 60 * 60; //  1.29.600
        public const int MaxLatitudeSeconds = 180 * 60 * 60; // 648.000
        public const short MaxLongitudeMinutes = 360 * 60; // 21.600
        public const short MaxLatitudeMinutes = 180 * 60; //  10.800





        /// <summary>
        /// Computes in decimal. The top index returns exactly 180 or 90. Converting a NaN or
        /// out-of-range double to decimal throws OverflowException.
        /// </summary>
        public static float LinearSecondToCoord(double coord, CoordType l)
        {
            decimal precoord;

            if (l == CoordType.Longitude)
            {
                if (coord == MaxLongitudeSeconds)
                    return 180;
                    precoord = (decimal)coord - (decimal)(180 * 60 * 60);
            }
            else
            {
                if (coord == MaxLatitudeSeconds)
                    return 90;
                precoord = (decimal)coord - (decimal)(90 * 60 * 60);
            }

            // For longitude 651600, the re-centred value is 3600, and 3600 / 3599.999 ≈ 1.00000028
            // rounds to 1.000000 at six decimals. -3600 gives -1.000000 the same way.
            precoord = Math.Round((precoord / 3599.999m),6); //para que no me de -180.000

            return (float)precoord;

        }

        /// <summary>
        /// Same re-centring as LinearSecondToCoord, but it divides by exactly 3600 and does not
        /// round before narrowing to float.
        /// </summary>
        public static float NoRoundLinearSecondToCoord(double coord, CoordType l)
        {
            decimal precoord;

            if (l == CoordType.Longitude)
            {
                if (coord == MaxLongitudeSeconds)
                    return 180;
                precoord = (decimal)coord - (decimal)(180 * 60 * 60);
            }
            else
            {
                if (coord == MaxLatitudeSeconds)
                    return 90;
                precoord = (decimal)coord - (decimal)(90 * 60 * 60);
            }

            precoord = precoord / (decimal)(1*60*60); 

            return (float)precoord;

        }



        /// <summary>
        /// Point.X holds the longitude minute and Point.Y the latitude minute, each clamped by
        /// CoordToLinearMinute.
        /// </summary>
        public static Point CoordsToLinearMinutes(double longitude, double latitude)
        {
            return new Point(CoordsUtils.CoordToLinearMinute(longitude, CoordType.Longitude),
                                CoordsUtils.CoordToLinearMinute(latitude, CoordType.Latitude));
        }

        /// <summary>
        /// Inverse of GetCellUniqueIDFromLinearMinutes, with 21600 ids per latitude row. Id
        /// 116,650,590 gives latitude 116,650,590 / 21600 = 5400 and longitude remainder 10590.
        /// </summary>
        public static Point GetCellLinearMinutesFromUniqueID(int cellId)
        {
            int linearLat = (cellId / (360 * 60));
            int linearLong = (cellId % (360 * 60));
            return new Point(linearLong, linearLat);
        }

        public static int GetCellUniqueIDFromLinearMinutes(int linearminutesLong, int linearminutesLat)
        {
            // Longitude 10590 and latitude 5400 give 10590 + 5400 × 21600 = 116,650,590. The id
            // round-trips only for longitudes 0..21599. Longitude 21600 produces the same id as
            // longitude 0 in the next latitude row.
            int idCelda = linearminutesLong + (linearminutesLat * 360 * 60);
            return idCelda;
        }

        /// <summary>
        /// Both indices pass through CoordToLinearMinute first, so out-of-range degrees are clamped
        /// before the id is formed.
        /// </summary>
        public static int GetCellUniqueIDFromCoords(double longitude, double latitude)
        {
            int linearMinutesLong = CoordsUtils.CoordToLinearMinute(longitude, CoordType.Longitude);
            int linearMinutesLat = CoordsUtils.CoordToLinearMinute(latitude, CoordType.Latitude);

            return GetCellUniqueIDFromLinearMinutes(linearMinutesLong, linearMinutesLat);
        }

        /// <summary>
        /// Adds half a turn, 10800 minutes, and wraps once: 15000 gives 4200 and 5000 gives 15800.
        /// Inputs in 0..21599 stay in that range.
        /// </summary>
        public static int GetOpositeLinearLongMinuteCoords(int longminuteI)
        {
            int ret = longminuteI + (180 * 60);
            if (ret >= (360 * 60))
                ret -= (360 * 60);
            return ret;
        }

        public CoordsUtils()
        {
        }


        /// <summary>
        /// Whole globe in degrees, in the same left, right, up, down order as
        /// ZoneInMinuteCells.ToCoordsRectangle.
        /// </summary>
        public static CoordsRectangle GetWorldCoordsRectangle()
        {
            CoordsRectangle cr = new CoordsRectangle(-180, 180, 90, -90);
            return cr;
        }
    }

    [Serializable]
    public class EnvironmentVarsCheckingOptions
    {

        /// <summary>
        /// Copies scalar settings by value. RequiredVariables, LastCleanArea and LastTemplates are
        /// copied as references, so the source and the copy share those objects. The two nested
        /// option objects are rebuilt field by field, so changing them on the copy does not affect
        /// the source. The three integer counters in SamplesValidationOptionsClass are not copied
        /// and start at 0 in the copy.
        /// </summary>
        public EnvironmentVarsCheckingOptions ShallowCopy()
        {
            EnvironmentVarsCheckingOptions ret = new EnvironmentVarsCheckingOptions();
            ret.Modified = this.Modified;
            ret.CleanDataWhenMissingValue = this.CleanDataWhenMissingValue;
            ret.CleanDataIfAllMissing = this.CleanDataIfAllMissing;
            ret.AllowedOutlierVars = this.AllowedOutlierVars;
            ret.AllowedMissingVars = this.AllowedMissingVars;
            ret.ValidationRule = this.ValidationRule;
            ret.RequiredVariables = this.RequiredVariables;
            ret.ValidationEffects = this.ValidationEffects;
            ret.LastCleanArea = this.LastCleanArea;
            ret.LastTemplates = this.LastTemplates;

            // Reads this.SamplesValidationOptions and this.AreasValidationOptions without a null
            // check, so either being null throws NullReferenceException.
            ret.SamplesValidationOptions = new SamplesValidationOptionsClass();
            ret.SamplesValidationOptions.Enabled = this.SamplesValidationOptions.Enabled;
            ret.SamplesValidationOptions.SamplesToCheck = this.SamplesValidationOptions.SamplesToCheck;
            ret.SamplesValidationOptions.PlacemarkValidatedColor = this.SamplesValidationOptions.PlacemarkValidatedColor;
            ret.SamplesValidationOptions.PlacemarkInvalidatedColor = this.SamplesValidationOptions.PlacemarkInvalidatedColor;
            ret.SamplesValidationOptions.AddPlacemarkToValidated = this.SamplesValidationOptions.AddPlacemarkToValidated;
            ret.SamplesValidationOptions.AddPlacemarkToInvalidated = this.SamplesValidationOptions.AddPlacemarkToInvalidated;
            ret.SamplesValidationOptions.DeletePreviousPlacemarks = this.SamplesValidationOptions.DeletePreviousPlacemarks;
            ret.SamplesValidationOptions.PlacemarkSize = this.SamplesValidationOptions.PlacemarkSize;

            ret.AreasValidationOptions = new AreasValidationOptionsClass();
            ret.AreasValidationOptions.Enabled = this.AreasValidationOptions.Enabled;
            ret.AreasValidationOptions.AreasToCheck = this.AreasValidationOptions.AreasToCheck;
            ret.AreasValidationOptions.AddVisualTemplate = this.AreasValidationOptions.AddVisualTemplate;
            ret.AreasValidationOptions.DeletePreviousTemplates = this.AreasValidationOptions.DeletePreviousTemplates;
            ret.AreasValidationOptions.TemplateColor = this.AreasValidationOptions.TemplateColor;
            ret.AreasValidationOptions.TemplateTransparency = this.AreasValidationOptions.TemplateTransparency;

            ret.LastTemplates = this.LastTemplates;
            ret.Modified = this.Modified;

            return ret;
        }

        [Serializable]
        public class SamplesValidationOptionsClass
        {
            public bool Enabled = false;
            public SamplesToCheckEnvironmentVars SamplesToCheck = SamplesToCheckEnvironmentVars.OnlyValid;
            public System.Drawing.Color PlacemarkValidatedColor = System.Drawing.Color.Green;
            public System.Drawing.Color PlacemarkInvalidatedColor = System.Drawing.Color.DarkRed;
            public bool AddPlacemarkToValidated = false;
            public bool AddPlacemarkToInvalidated = true;
            public bool DeletePreviousPlacemarks = true;
            public int PlacemarkSize = 100;

            /// <summary>
            /// These three integers are left at 0 by ShallowCopy rather than copied.
            /// </summary>
            public int Validas = 0;
            public int NoValidas = 0;
            public int NoEvaluables = 0;
        }

        [Serializable]
        public class AreasValidationOptionsClass
        {
            public bool Enabled = false;
            public AreasToCheckEnvironmentVars AreasToCheck = AreasToCheckEnvironmentVars.All;
            public bool AddVisualTemplate = false;
            public bool DeletePreviousTemplates = true;
            public System.Drawing.Color TemplateColor = System.Drawing.Color.Red;
            public int TemplateTransparency = 50;

            public System.Drawing.Color FillTemplateColor()
            {
                // Color.FromArgb(alpha, baseColor) keeps TemplateColor's red, green and blue and
                // replaces its alpha with the value ColorUtils derives from the
                // TemplateTransparency percentage.
                return System.Drawing.Color.FromArgb(ModestRLib.ColorUtils.ColorUtils.GetAlphaTransparencyFromPercent(TemplateTransparency), TemplateColor);
            }
        }

        /// <summary>
        /// Both nested objects are created eagerly so that ShallowCopy can read their fields
        /// straight away.
        /// </summary>
        public SamplesValidationOptionsClass SamplesValidationOptions = new SamplesValidationOptionsClass();
        public AreasValidationOptionsClass AreasValidationOptions = new AreasValidationOptionsClass();
        public int AllowedOutlierVars = 0;
        public int AllowedMissingVars = 0;
        public bool CleanDataWhenMissingValue = false;
        public bool CleanDataIfAllMissing = false;
        public string ValidationRule = null;
        /// <summary>
        /// Shared by reference with any copy made by ShallowCopy.
        /// </summary>
        public List<ModestRLib.Rasters.IRaster2D> RequiredVariables = null;
        public bool Modified = false;
        public ValidationEffectsOp ValidationEffects = ValidationEffectsOp.Simulated;
        /// <summary>
        /// Shared by reference with any copy made by ShallowCopy.
        /// </summary>
        public List<ClipperLib.ExPolygon> LastCleanArea = null;
        public VisualUserSelectionList LastTemplates = null;
    }

    public class CommonMouseCursors
    {
        /// <summary>
        /// Every cursor field starts as a system cursor, so each one holds a usable value even if
        /// loading from resources fails.
        /// </summary>
        public static System.Windows.Forms.Cursor TextToolCursor = System.Windows.Forms.Cursors.IBeam;
        public static System.Windows.Forms.Cursor AddSampleToolCursor;
        public static System.Windows.Forms.Cursor EditSampleToolCursor;
        public static System.Windows.Forms.Cursor PlacemarkToolCursor = System.Windows.Forms.Cursors.UpArrow;
        public static System.Windows.Forms.Cursor DragMapToolCursor = System.Windows.Forms.Cursors.Hand;
        public static System.Windows.Forms.Cursor ZoomToolCursor = System.Windows.Forms.Cursors.Cross;
        public static System.Windows.Forms.Cursor ShowDistanceToolCursor = System.Windows.Forms.Cursors.VSplit;
        public static System.Windows.Forms.Cursor FreeHandToolCursor = System.Windows.Forms.Cursors.Default;
        public static System.Windows.Forms.Cursor RectangleToolCursor = System.Windows.Forms.Cursors.Default;
        public static System.Windows.Forms.Cursor ArrowToolCursor = System.Windows.Forms.Cursors.SizeNESW;


        /// <summary>
        /// Static field initializers run before this body, which sets the fallbacks again and then
        /// tries to load each custom cursor in turn. The first exception ends the try block
        /// silently. Cursors loaded before it keep their custom image, and the rest keep the system
        /// fallback. Resource names are looked up in the assembly that contains this class.
        /// </summary>
        static CommonMouseCursors()
        {
            AddSampleToolCursor = System.Windows.Forms.Cursors.Default;
            EditSampleToolCursor = System.Windows.Forms.Cursors.Default;
            PlacemarkToolCursor = System.Windows.Forms.Cursors.UpArrow;
            DragMapToolCursor = System.Windows.Forms.Cursors.Hand;
            ZoomToolCursor = System.Windows.Forms.Cursors.Cross;
            ShowDistanceToolCursor = System.Windows.Forms.Cursors.VSplit;
            RectangleToolCursor = System.Windows.Forms.Cursors.Default;
            FreeHandToolCursor = System.Windows.Forms.Cursors.Default;

            try
            {
                // TextToolCursor is built with the Cursor(Stream) constructor, while the others go
                // through SystemUtils.LoadCursorFromResource.
                TextToolCursor = new System.Windows.Forms.Cursor(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.TextTool.cur"));
                AddSampleToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.addsamplecursor.cur"));
                EditSampleToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.editsamplecursor.cur"));
                PlacemarkToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.placemarkcursor3.cur"));
                DragMapToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.handcursor2.cur"));
                ZoomToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.zoomcursor.cur"));
                ShowDistanceToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.distancecursor.cur"));
                RectangleToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.rectanglecursor.cur"));
                FreeHandToolCursor = SystemUtils.LoadCursorFromResource(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ModestRLib.Resources.freehandcursor.cur"));
            }
            catch { }
        }



    }


    /// <summary>
    /// Cell (r, c) is bit r × cols + c, packed least-significant bit first into bytes. Every write
    /// locks the instance, because neighbouring cells can share a byte.
    /// </summary>
    public class BinaryMatrix   
    {
        int numFilas;
        int numCols;
        /// <summary>
        /// Cell size that Rescale compares against the new size to get its sampling ratio.
        /// </summary>
        double grados;
        /// <summary>
        /// Holds ceil(rows × cols / 8) bytes when built by the validating constructor.
        /// </summary>
        byte[] datosInternos;

        /// <summary>
        /// Defaults the cell size to 1.0 and goes through the validating constructor.
        /// </summary>
        public BinaryMatrix(int rows, int cols) : this(rows, cols, 1.0) { }

        /// <summary>
        /// Wraps the given array as is, with no copy and no length or size check. grados keeps its
        /// default of 0.0.
        /// </summary>
        public BinaryMatrix(byte[] data, int rows, int cols)
        {
            this.datosInternos = data;
            this.numFilas = rows;
            this.numCols = cols;
        }

        public static BinaryMatrix FromDataMatrix(byte[,] dataMatrix)
        {
            BinaryMatrix maskMatrix = new BinaryMatrix(dataMatrix.GetLength(0), dataMatrix.GetLength(1));
            // Rows run in parallel, and Set locks because rows can share a byte. With 5 columns,
            // row 0 is bits 0–4 and row 1 is bits 5–9, so both write into byte 0. Any nonzero
            // source byte becomes true.
            System.Threading.Tasks.Parallel.For(0, dataMatrix.GetLength(0), (row) =>
            {
                for (int j = 0; j < dataMatrix.GetLength(1); j++)
                {
                    //Set ya bloquea la matriz objetivo; la de origen es de sólo lectura.
                    if (dataMatrix[row, j] != 0)
                    {
                        maskMatrix.Set(row, j);
                    }
                }
            });

            return maskMatrix;
        }

        public static BinaryMatrix FromDataMatrix(double[,] dataMatrix, bool exportZeroToTrue)
        {
            BinaryMatrix maskMatrix = new BinaryMatrix(dataMatrix.GetLength(0), dataMatrix.GetLength(1));
            System.Threading.Tasks.Parallel.For(0, dataMatrix.GetLength(0), (row) =>
            {
                for (int j = 0; j < dataMatrix.GetLength(1); j++)
                {
                    if (!double.IsNaN(dataMatrix[row, j]))
                    {
                        // NaN always stays false. Nonzero values become true, and zero becomes
                        // true only when exportZeroToTrue is set.
                        if (dataMatrix[row, j] != 0 || (dataMatrix[row, j] == 0 & exportZeroToTrue))
                        {
                            maskMatrix.Set(row, j);
                        }
                    }
                }
            });

            return maskMatrix;
        }

        public static BinaryMatrix FromDataMatrix(double[,] dataMatrix,double threshold)
        {
            BinaryMatrix maskMatrix = new BinaryMatrix(dataMatrix.GetLength(0), dataMatrix.GetLength(1));
            System.Threading.Tasks.Parallel.For(0, dataMatrix.GetLength(0), (row) =>
            {
                for (int j = 0; j < dataMatrix.GetLength(1); j++)
                {
                    if (!double.IsNaN(dataMatrix[row, j]))
                    {
                        // Cells at or above the threshold become true; NaN stays false.
                        if (dataMatrix[row, j] >= threshold)
                        {
                            maskMatrix.Set(row, j);
                        }
                    }
                }
            });

            return maskMatrix;
        }

        public byte[,] ToByteMatrix()
        {
            byte[,] ret = new byte[this.RowCount, this.ColCount];
            // Each parallel task writes only its own row of ret, so no lock is needed. Reads of
            // this are not locked.
            System.Threading.Tasks.Parallel.For(0, this.RowCount, (row) =>
            {
                for (int col = 0; col < this.ColCount; col++)
                {
                    ret[row, col] = (byte)(this[row, col]?1:0);
                }
            });
            return ret;
        }

        public BinaryMatrix(int rows, int cols, double degrees)
        {
            if (rows <= 0 || cols <= 0)
            {
                throw new ArgumentOutOfRangeException("rows, columns can't be 0");
            }

            if (degrees <= 0.0)
            {
                throw new ArgumentOutOfRangeException("degreees can't be 0 or less");
            }

            numFilas = rows;
            numCols = cols;
            grados = degrees;
            // The product is taken in long so that large grids do not overflow int. A 3 × 5 grid
            // is 15 bits, which is one full byte plus a remainder, so 2 bytes.
            long bitCount = ((long)rows) * ((long)cols);

            long byteLength = bitCount >> 3;
            if (bitCount % 8 != 0)
            {
                byteLength++;
            }
            datosInternos = new byte[byteLength];
        }

        /// <summary>
        /// Used by UnPack and the set operations to wrap a ready-made array. It skips all
        /// validation.
        /// </summary>
        internal BinaryMatrix(byte[] data, int rows, int cols, double degrees)
        {
            datosInternos = data;
            numFilas = rows;
            numCols = cols;
            this.grados = degrees;
        }

        /// <summary>
        /// Borra todos los bits
        /// </summary>
        public void Clear()
        {
            // Zeroes every byte, including the padding bits past rows × cols, without taking the
            // lock.
            Array.Clear(datosInternos, 0, datosInternos.Length);
        }

        public int RowCount
        {
            get
            {
                return numFilas;
            }
        }

        public int ColCount
        {
            get
            {
                return numCols;
            }
        }

        public double Degrees
        {
            get
            {
                return grados;
            }
        }

        /// <summary>
        /// Cuenta cuantos bits tienen el valor true
        /// </summary>
        public int CountNumTrueValues()
        {
            int total = 0;
            // Parallel over columns. Each worker counts into its own subtotal, and the subtotals
            // are added to total under the lock. Cell reads are not locked.
            System.Threading.Tasks.Parallel.For<int>(0,this.ColCount,()=>0,(col,loop,subtotal) => 
            { 
                for(int j=0;j<this.RowCount;j++)
                    {
                        if(this[j,col]) subtotal++;
                    }
                return subtotal;
            },(subtotal) => 
            {
                lock(this)
                {
                    total += subtotal;
                }
            });

            return total;
        }


        /// <summary>
        /// A 3 × 5 grid maps (2, 4) to bit 14, which is byte 1, bit 6. An out-of-range row or
        /// column throws ArgumentOutOfRangeException before any array access.
        /// </summary>
        void CnvtCoordsToPos(int rowIndex, int columnIndex, out long bytePos, out int bitPos)
        {
            if (rowIndex < 0 || rowIndex >= numFilas)
            {
                throw new ArgumentOutOfRangeException("Out of bounds in CnvtCoordsToPos");
            }

            if (columnIndex < 0 || (columnIndex >= numCols))
            {
                throw new ArgumentOutOfRangeException("Out of bounds in CnvtCoordsToPos");
            }

            bytePos = ((long)rowIndex) * ((long)numCols) + (columnIndex);
            bitPos = (int)(bytePos % 8);
            bytePos >>= 3;
        }


        public void Reset(int rowIndex, int columnIndex)
        {
            lock(this)
            {
                long bytePos;
                int bitPos;
                CnvtCoordsToPos(rowIndex, columnIndex, out bytePos, out bitPos);
                // Read-modify-write of a byte that other cells may share, so it runs under the
                // instance lock.
                datosInternos[bytePos] &= (byte)~(1 << bitPos);
            }
        }

        public void Set(int rowIndex, int columnIndex)
        {
            lock(this)
            {
                long bytePos;
                int bitPos;
                CnvtCoordsToPos(rowIndex, columnIndex, out bytePos, out bitPos);
                // Read-modify-write of a byte that other cells may share, so it runs under the
                // instance lock.
                datosInternos[bytePos] |= (byte)(1 << bitPos);
            }
        }

        public bool this[int rowIndex, int columnIndex]
        {
            get
            {
                long bytePos;
                int bitPos;
                CnvtCoordsToPos(rowIndex, columnIndex, out bytePos, out bitPos);
                return (datosInternos[bytePos] & (1 << bitPos)) != 0;
            }
            // The getter reads without locking. The setter clears the bit and then sets it again
            // only when value is true, both under one lock.
            set
            {
                lock(this)
                {
                    long bytePos;
                    int bitPos;
                    CnvtCoordsToPos(rowIndex, columnIndex, out bytePos, out bitPos);
                    datosInternos[bytePos] &= (byte)~(1 << bitPos);
                    if (value)
                    {
                        datosInternos[bytePos] |= (byte)(1 << bitPos);
                    }
                }
            }
        }

        /// <summary>
        /// Sizes are compared by byte count only, and the result takes this matrix's rows, columns
        /// and Degrees. Holding this instance's lock keeps Set, Reset and indexer writes on this
        /// out during the OR. The other matrix is not locked.
        /// </summary>
        public BinaryMatrix DoOrWith(BinaryMatrix other)
        {
            int byteLen = datosInternos.Length;
            if (byteLen != other.datosInternos.Length)
            {
                throw new ArgumentException("bitmaps are not equal in size");
            }
            byte[] toret = new byte[byteLen];
            lock(this)
            {
                System.Threading.Tasks.Parallel.For(0, byteLen, (i) =>
                {
                    toret[i] = (byte)(datosInternos[i] | other.datosInternos[i]);
                });
            }

            BinaryMatrix ret = new BinaryMatrix(toret,RowCount, numCols,this.Degrees);
            return ret;
        }


        /// <summary>
        /// A null or empty array throws ArgumentNullException. A single input is returned as the
        /// same instance, not a copy.
        /// </summary>
        public static BinaryMatrix DoOrFor(BinaryMatrix[] bitmaps)
        {
            BinaryMatrix ret = null;
            IList<BinaryMatrix> aux = bitmaps;
            int auxLength = 0;
            if (bitmaps == null || bitmaps.Length == 0)
            {
                throw new ArgumentNullException("bitmaps");
            }
           
            auxLength = aux.Count;
            // Merges pairs in parallel while more than three matrices remain. Seven inputs become
            // four: pairs (0,1), (2,3), (4,5) and the lone 6. Four then become two. The order of
            // res varies between runs, which does not change an OR.
            while (auxLength > 3)
            {
                List<BinaryMatrix> res = new List<BinaryMatrix>();
                System.Threading.Tasks.Parallel.For(0, auxLength, (i) =>
                {
                    if (i % 2 == 0)
                    {
                        if (i + 1 < auxLength)
                        {
                            BinaryMatrix merged = aux[i].DoOrWith(aux[i + 1]);
                            lock (res)
                                res.Add(merged);
                        }
                        else
                        {
                            lock (res)
                                res.Add(aux[i]);
                        }
                    }
                });
                aux = res;
                auxLength = aux.Count;
            }
            ret = aux[0];
            // The remaining two or three matrices are ORed one after another into the first.
            for (int i = 1; i < aux.Count; i++)
            {
                ret = ret.DoOrWith(aux[i]);
            }

            return ret;
        }

        /// <summary>
        /// Same size rule, lock and result shape as DoOrWith, using AND.
        /// </summary>
        public BinaryMatrix DoAndWith(BinaryMatrix other)
        {
            int byteLen = datosInternos.Length;
            if (byteLen != other.datosInternos.Length)
            {
                throw new ArgumentException("bitmaps are not equal in size");
            }
            byte[] toret = new byte[byteLen];
            lock(this)
            {
                System.Threading.Tasks.Parallel.For(0, byteLen, (i) =>
                {
                    toret[i] = (byte)(datosInternos[i] & other.datosInternos[i]);
                });
            }
            BinaryMatrix ret = new BinaryMatrix(toret, RowCount, numCols, this.Degrees);
            return ret;
        }

        /// <summary>
        /// Flips every byte, including the padding bits past rows × cols in the last byte. The
        /// indexer and CountNumTrueValues never read those bits.
        /// </summary>
        public BinaryMatrix Inverse()
        {
            int byteLen = datosInternos.Length;
            byte[] toret = new byte[byteLen];
            lock (this)
            {
                System.Threading.Tasks.Parallel.For(0, byteLen, (i) =>
                {
                    toret[i] = (byte)~datosInternos[i];
                });
            }
            BinaryMatrix ret = new BinaryMatrix(toret, RowCount, numCols, this.Degrees);
            return ret;
        }

        /// <summary>
        /// Nearest-cell resampling by the ratio of cell sizes. Degrees 1 to 2 gives ratio 2, so 100
        /// × 50 becomes 50 × 25 and cell (3, 4) reads source (6, 8). Degrees 1 to 0.5 doubles the
        /// size, and (3, 4) reads (1, 2). If rows or columns divided by the ratio fall below 1, the
        /// constructor throws ArgumentOutOfRangeException.
        /// </summary>
        public BinaryMatrix Rescale(double newDegrees)
        {
            double ratio = newDegrees / Degrees;
            int newrows = (int)(RowCount / ratio);
            int newcols = (int)(ColCount / ratio);

            BinaryMatrix b = new BinaryMatrix(newrows, newcols, newDegrees);

            for (int i = 0; i < b.RowCount; i++)
            {
                for (int j = 0; j < b.ColCount; j++)
                {
                    // Source indices are truncated and clamped to the last row and column, so
                    // rounding never reads past the edge.
                    int randomRow = Math.Min((int)(i * ratio), RowCount - 1);
                    int randomCol = Math.Min((int)(j * ratio), ColCount - 1);
                    b[i, j] = this[randomRow, randomCol];
                }
            }
            return b;

        }

        public override string ToString()
        {
            // One line of '0' and '1' per row, so a 2 × 3 grid prints "101\n010". The last newline
            // is removed.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColCount; j++)
                {
                    sb.Append(this[i, j] ? '1' : '0');
                }
                sb.Append('\n');
            }
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Layout order is rows, columns, degrees, then the byte vector. UnPack must read in this
        /// same order.
        /// </summary>
        public List<byte> Pack()
        {
            List<byte> ret = new List<byte>();
            PackHelper.AddIntToPack(ret, numFilas);
            PackHelper.AddIntToPack(ret, numCols);
            PackHelper.AddDoubleToPack(ret, this.grados);
            PackHelper.AddByteVectorToPack(ret, this.datosInternos);

            return ret;

        }

        /// <summary>
        /// Reads from offset 0 in PackHelper order and wraps the result through the non-validating
        /// constructor.
        /// </summary>
        public static BinaryMatrix UnPack(byte[] packedData)
        {
            int index = 0;
            int rows = PackHelper.ReadInt(packedData, ref index);
            int columns = PackHelper.ReadInt(packedData, ref index);
            double grados = PackHelper.ReadDouble(packedData, ref index);
            byte[] Datos = PackHelper.ReadByteVector(packedData, ref index);
            BinaryMatrix b = new BinaryMatrix(Datos, rows, columns, grados);
            return b;
        }

        /// <summary>
        /// Returns the live array, so writes to it change this matrix directly and bypass the lock.
        /// </summary>
        public byte[] GetInternalData()
        {
            return this.datosInternos;
        }
    }
}
