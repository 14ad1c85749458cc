/*
 * Records, for each polygon type, which pixels of a one-degree cell are occupied, where each side
 * of the cell has 60 × PixelsPerMinute pixels. Single pixels go into a line matrix and merged
 * longitude spans go into a polygon matrix, both keyed by latitude pixel row. Callers fill the
 * matrices through the two AddOccupiedRangeL overloads using pixel indices. Queries take degree
 * coordinates (F methods, converted by CoordToRelativeCoord) or minute indices (M methods, scaled
 * to pixels), then hand off to private pixel-level L methods. Point lookups check the line matrix
 * before the polygon matrix, so a pixel stored in both reports its line type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleNo
{
    /// <summary>
    /// Represents a matrix with hydrographics objects at each cell
    /// </summary>
    [Serializable]
    public class HPDegreeCellSparseMatrix
    {

        /// <summary>
        /// Polygon type → latitude pixel row → longitude ranges in that row. The four-argument
        /// AddOccupiedRangeL folds each new range into any stored range it intersects or is
        /// contiguous with, so ranges added that way do not overlap within a row.
        /// </summary>
        public Dictionary<PolygonType, Dictionary<short,List<CoordsRange>>> InternalPolyMatrix;
        /// <summary>
        /// Polygon type → latitude pixel row → distinct longitude pixels. Keys and values are
        /// stored as short, so pixel indices must fit in a short.
        /// </summary>
        public Dictionary<PolygonType, Dictionary<short, List<short>>> InternalLineMatrix;
        
        /// <summary>
        /// Sets the grid resolution. Width, Height and every minute-to-pixel conversion read this
        /// value, but changing it through the setter does not rescale keys already stored.
        /// </summary>
        private int pixelsPerMinute;

        public HPDegreeCellSparseMatrix(int PrecisionPixelsPerMinute)
        {
            InternalPolyMatrix = new Dictionary<PolygonType, Dictionary<short, List<CoordsRange>>>();
            InternalLineMatrix = new Dictionary<PolygonType, Dictionary<short, List<short>>>();
            pixelsPerMinute = PrecisionPixelsPerMinute;
        }

        public int PixelsPerMinute
        {
            get { return pixelsPerMinute; }
            set { pixelsPerMinute = value; }
        }

        /// <summary>
        /// The number of pixels across one degree. For example, 10 pixels per minute gives 600.
        /// Height uses the same formula, so the grid is square.
        /// </summary>
        public int Width
        {
            get
            {
                return pixelsPerMinute * 60;
            }
        }

        public int Height
        {
            get
            {
                return pixelsPerMinute * 60;
            }
        }

        /// <summary>
        /// Returns the pixel offset of a degree coordinate from the lower edge of its one-degree
        /// cell. For a negative coordinate the complement of the fraction is used, which equals
        /// coord minus Math.Floor(coord). With 10 pixels per minute, 3.25 gives 0.25 × 600 = 150,
        /// and -3.25 gives 0.75 × 600 = 450. The result is clamped to 0 through 60 ×
        /// PixelsPerMinute − 1, so rounding near a whole degree stays inside the grid.
        /// </summary>
        public static int CoordToRelativeCoord(double coord, CoordType coordType, int PixelsPerMinute)
        {
            double UnityMinutesPart = Math.Abs(coord - Math.Truncate(coord));
            if (coord < 0 && UnityMinutesPart > 0)
            {
                UnityMinutesPart = 1.0d - UnityMinutesPart;
            }
            int RetInt = (int) Math.Floor(UnityMinutesPart * 60 * PixelsPerMinute);
            if (RetInt < 0) RetInt = 0;
            if (RetInt >= 60 * PixelsPerMinute) RetInt = 60 * PixelsPerMinute - 1;
            return RetInt;
        }

        /// <summary>
        /// Converts using this instance's current PixelsPerMinute.
        /// </summary>
        private int CoordToRelativeCoord(double coord, CoordType coordType)
        {
            return CoordToRelativeCoord(coord, coordType, PixelsPerMinute);
        }

        /// <summary>
        /// Marks one pixel of a line feature. It throws if an index is negative or larger than
        /// Height or Width, and it creates the per-type and per-row containers on first use.
        /// </summary>
        public void AddOccupiedRangeL(int mLatitude, int InitLong, PolygonType polytype)
        {
            if (mLatitude < 0 || mLatitude > Height) throw new Exception("Error AddOccupiedRangeL: latitud fuera de limite");
            if (InitLong < 0 || InitLong > Width) throw new Exception("Error AddOccupiedRangeL: Longitud fuera de limite");

            if(!InternalLineMatrix.ContainsKey(polytype))
            {
                InternalLineMatrix[polytype] = new Dictionary<short, List<short>>();
            }

            if (!InternalLineMatrix[polytype].ContainsKey((short)mLatitude))
            {
                InternalLineMatrix[polytype][(short)mLatitude] = new List<short>();
            }

            // Skips duplicates so that GetHabitatPixelsAtMinuteCellL, which counts list entries,
            // counts each line pixel only once.
            if (!InternalLineMatrix[polytype][(short)mLatitude].Contains((short)InitLong)) InternalLineMatrix[polytype][(short)mLatitude].Add((short)InitLong);
        }

        /// <summary>
        /// Adds a longitude span to a row of the polygon matrix, merging it with stored spans so
        /// they stay disjoint. All three indices are bounds-checked as in the single-pixel
        /// overload.
        /// </summary>
        public void AddOccupiedRangeL(int mLatitude, int InitLong, int EndLong, PolygonType polytype)
        {
            if (mLatitude < 0 || mLatitude > Height) throw new Exception("Error AddOccupiedRangeL: latitud fuera de limite");
            if (InitLong < 0 || InitLong > Width) throw new Exception("Error AddOccupiedRangeL: Longitud fuera de limite");
            if (EndLong < 0 || EndLong > Width) throw new Exception("Error AddOccupiedRangeL: Longitud fuera de limite");

            if (!InternalPolyMatrix.ContainsKey(polytype))
            {
                InternalPolyMatrix[polytype] = new Dictionary<short, List<CoordsRange>>();
            }

            if (!InternalPolyMatrix[polytype].ContainsKey((short)mLatitude))
            {
                InternalPolyMatrix[polytype][(short)mLatitude] = new List<CoordsRange>();
            }

            CoordsRange NewRange = new CoordsRange((short)InitLong, (short)EndLong);
            bool Agregado = false;
            // Each stored range that intersects or touches the new one is combined into NewRange
            // and removed. j is decremented so the element that shifts into slot j is still
            // examined. If AddRanges yields the span of both inputs, adding [15,35] to a row
            // holding [10,20] and [30,40] leaves only [10,40].
            for(int j = 0; j < InternalPolyMatrix[polytype][(short)mLatitude].Count; j++)
            {
                CoordsRange CurrRange = InternalPolyMatrix[polytype][(short)mLatitude][j];
                if(CurrRange.IntersectWith(NewRange) || CurrRange.IsContiguousWith(NewRange))
                {
                    NewRange = (CoordsRange)CoordsRange.AddRanges(NewRange, CurrRange);
                    InternalPolyMatrix[polytype][(short)mLatitude].RemoveAt(j);
                    j--;
                    Agregado = true;
                }
            }
            // The result is appended at the end, so the ranges in a row are not kept sorted.
            InternalPolyMatrix[polytype][(short)mLatitude].Add(NewRange);
        }

        /// <summary>
        /// Converts both degree coordinates to pixels and checks occupancy for the given type only.
        /// </summary>
        public bool PointIsOccupiedF(double coordLatitude, double coordLongitude, PolygonType polytype)
        {
            int ILatitude = CoordToRelativeCoord(coordLatitude, CoordType.Latitude);
            int ILongitude = CoordToRelativeCoord(coordLongitude, CoordType.Longitude);
            return PointIsOccupiedL(ILatitude, ILongitude, polytype);
        }

        private bool PointIsOccupiedL(int ILatitude, int ILongitude, PolygonType polytype)
        {
            return InternalPointIsOccupiedL(ILatitude, ILongitude, polytype);
        }

        

        /// <summary>
        /// Checks the line pixels for this type first and returns true on a match. Otherwise it
        /// scans the row's ranges in parallel, treating both Init and End as inside the range.
        /// </summary>
        private bool InternalPointIsOccupiedL(int ILatitude, int ILongitude, PolygonType polytype)
        {
            if (!InternalPolyMatrix.ContainsKey(polytype) && !InternalLineMatrix.ContainsKey(polytype))
            {
                return false;
            }

            if (InternalLineMatrix.ContainsKey(polytype) && InternalLineMatrix[polytype].ContainsKey((short)ILatitude)
                && InternalLineMatrix[polytype][(short)ILatitude].Contains((short)ILongitude)) return true;

            if (!InternalPolyMatrix.ContainsKey(polytype) || !InternalPolyMatrix[polytype].ContainsKey((short)ILatitude)) return false;

            bool encontrado = false;
            System.Threading.Tasks.Parallel.ForEach(InternalPolyMatrix[polytype][(short)ILatitude], rango =>
            {
                if (ILongitude >= rango.Init && ILongitude <= rango.End)
                {
                    encontrado = true;
                }
            });
            return encontrado;
        }

        /// <summary>
        /// Converts degree coordinates to a pixel and reports which type occupies it. It returns
        /// false, with the type set to Point, when the pixel is free.
        /// </summary>
        public bool GetPointTypeAtCoords(double Latitude, double Longitude, out PolygonType polytype)
        {
            int ILatitude = CoordToRelativeCoord(Latitude, CoordType.Latitude);
            int ILongitude = CoordToRelativeCoord(Longitude, CoordType.Longitude);
            return GetPointType(ILatitude, ILongitude, out polytype);
        }

        /// <summary>
        /// The PixelsPerMinute-square block scanned begins at the pixel containing the coordinate,
        /// not at the start of the minute that contains it.
        /// </summary>
        public HashSet<PolygonType> GetHabitatTypesAtMinuteCellF(double Latitude, double Longitude, out bool HasEmptyCells)
        {
            HasEmptyCells = false;
            int ILatitude = CoordToRelativeCoord(Latitude, CoordType.Latitude);
            int ILongitude = CoordToRelativeCoord(Longitude, CoordType.Longitude);
            return GetHabitatTypesAtMinuteCellL(ILatitude, ILongitude, out HasEmptyCells);
        }

        /// <summary>
        /// Maps minute indices to the first pixel of that minute within the degree. The expression
        /// parses as (index % 60) × PixelsPerMinute, so minute 75 at 10 pixels per minute starts at
        /// pixel 150.
        /// </summary>
        public HashSet<PolygonType> GetHabitatTypesAtMinuteCellM(int ILatitude, int ILongitude, out bool HasEmptyCells)
        {
            HasEmptyCells = false;
            ILatitude = ILatitude % 60 * PixelsPerMinute;
            ILongitude = ILongitude % 60 * PixelsPerMinute;
            return GetHabitatTypesAtMinuteCellL(ILatitude, ILongitude, out HasEmptyCells);
        }

        /// <summary>
        /// Looks up the type of every pixel in a PixelsPerMinute-square block using GetPointType,
        /// which costs PixelsPerMinute² lookups. HasEmptyCells becomes true if any pixel has no
        /// type.
        /// </summary>
        private HashSet<PolygonType> GetHabitatTypesAtMinuteCellL(int ILatitude, int ILongitude, out bool HasEmptyCells)
        {
            HasEmptyCells = false;
            HashSet<PolygonType> RetHabitatTypes = new HashSet<PolygonType>();
            for (int j = ILongitude; j < ILongitude + PixelsPerMinute; j++)
            {
                for (int i = ILatitude; i < ILatitude + PixelsPerMinute; i++)
                {
                    PolygonType polytype;
                    if (GetPointType(i, j, out polytype))
                    {
                        RetHabitatTypes.Add(polytype);
                    }
                    else
                    {
                        HasEmptyCells = true;
                    }
                }
            }
            return RetHabitatTypes;
        }

        /// <summary>
        /// Like GetHabitatTypesAtMinuteCellF, but returns per-type pixel counts and the number of
        /// free pixels.
        /// </summary>
        public Dictionary<PolygonType, int> GetHabitatPixelsAtMinuteCellF(double Latitude, double Longitude, out int EmptyCellsArea)
        {
            EmptyCellsArea = 0;
            int ILatitude = CoordToRelativeCoord(Latitude, CoordType.Latitude);
            int ILongitude = CoordToRelativeCoord(Longitude, CoordType.Longitude);
            return GetHabitatPixelsAtMinuteCellL(ILatitude, ILongitude, out EmptyCellsArea);
        }

        /// <summary>
        /// Uses the same minute-to-pixel scaling as GetHabitatTypesAtMinuteCellM.
        /// </summary>
        public Dictionary<PolygonType, int> GetHabitatPixelsAtMinuteCellM(int ILatitude, int ILongitude, out int EmptyCellsArea)
        {
            EmptyCellsArea = 0;
            ILatitude = ILatitude % 60 * PixelsPerMinute;
            ILongitude = ILongitude % 60 * PixelsPerMinute;
            return GetHabitatPixelsAtMinuteCellL(ILatitude, ILongitude, out EmptyCellsArea);
        }

        /// <summary>
        /// Counts types pixel by pixel through GetPointType, then recomputes the counts with
        /// GetHabitatPixelsAtMinuteCellL. It throws if the empty count, the number of types or any
        /// per-type count differs, and returns the pixel-by-pixel result.
        /// </summary>
        private Dictionary<PolygonType, int> OLDGetHabitatPixelsAtMinuteCellL(int ILatitude, int ILongitude, out int EmptyCellsArea)
        {
            EmptyCellsArea = 0;
            Dictionary<PolygonType, int> RetValue = new Dictionary<PolygonType, int>();
            for (int j = ILongitude; j < ILongitude + PixelsPerMinute; j++)
            {
                for (int i = ILatitude; i < ILatitude + PixelsPerMinute; i++)
                {
                    PolygonType polytype;
                    if (GetPointType(i, j, out polytype))
                    {
                        if (!RetValue.ContainsKey(polytype))
                        {
                            RetValue.Add(polytype, 0);
                        }
                        RetValue[polytype] = RetValue[polytype] + 1;
                    }
                    else
                    {
                        EmptyCellsArea = EmptyCellsArea + 1;
                    }
                }
            }
            int New_EmptyCellsArea;
            Dictionary<PolygonType, int> NewRetValue = GetHabitatPixelsAtMinuteCellL(ILatitude, ILongitude, out New_EmptyCellsArea);
            if (EmptyCellsArea != New_EmptyCellsArea) throw new Exception("NEWGetHabitatPixelsAtMinuteCellL!");
            if (NewRetValue.Count != RetValue.Count) throw new Exception("NEWGetHabitatPixelsAtMinuteCellL!");
            foreach (PolygonType type in NewRetValue.Keys)
            {
                if (NewRetValue[type] != RetValue[type]) throw new Exception("NEWGetHabitatPixelsAtMinuteCellL!");
            }
            return RetValue;
        }

        /// <summary>
        /// Counts by rows and ranges instead of visiting each pixel. Line pixels are counted per
        /// type, and each polygon range adds the length of its overlap with the block's longitude
        /// span. A pixel stored under several types, or in both matrices, adds to each of those
        /// counts.
        /// </summary>
        private Dictionary<PolygonType, int> GetHabitatPixelsAtMinuteCellL(int ILatitude, int ILongitude, out int EmptyCellsArea)
        {
            EmptyCellsArea = 0;
            Dictionary<PolygonType, int> RetValue = new Dictionary<PolygonType, int>();
            int MaxLat = ILatitude + PixelsPerMinute - 1;
            int MaxLong = ILongitude + PixelsPerMinute - 1;
            // The block's inclusive longitude span, which is intersected with every stored range
            // in the selected rows.
            ICoordsRange CurrCoords = new CoordsRange((short)ILongitude, (short)MaxLong);
            int ProcessedCells = 0;
            
            foreach(PolygonType polytype in InternalLineMatrix.Keys)
            {
                Dictionary<short, List<short>> currMatrix = InternalLineMatrix[polytype];
                // Only rows whose latitude pixel falls inside the block are visited.
                foreach(short k in InternalLineMatrix[polytype].Keys.Where(op => op >= ILatitude && op <= MaxLat))
                {
                    int LineCells = InternalLineMatrix[polytype][k].Count(op => op >= ILongitude && op <= MaxLong);
                    if(LineCells > 0)
                    {
                        if (!RetValue.ContainsKey(polytype))
                        {
                            RetValue.Add(polytype, 0);
                        }
                        ProcessedCells += LineCells;
                        RetValue[polytype] = RetValue[polytype] + LineCells;
                    }
                    
                }
            }

            foreach (PolygonType polytype in InternalPolyMatrix.Keys)
            {
                Dictionary<short, List<CoordsRange>> currMatrix = InternalPolyMatrix[polytype];
                foreach (short k in InternalPolyMatrix[polytype].Keys.Where(op => op >= ILatitude && op <= MaxLat))
                {
                    foreach(CoordsRange item in InternalPolyMatrix[polytype][k])
                    {
                        ICoordsRange IntersCoords = item.IntersectionWith(CurrCoords);
                        if (IntersCoords != null)
                        {
                            // Init and End are inclusive, so an overlap of [12,15] counts as 4
                            // pixels.
                            int CellArea = IntersCoords.End - IntersCoords.Init + 1;
                            if (CellArea > 0)
                            {
                                if (!RetValue.ContainsKey(polytype))
                                {
                                    RetValue.Add(polytype, 0);
                                }
                                ProcessedCells += CellArea;
                                RetValue[polytype] = RetValue[polytype] + CellArea;
                            }
                        }
                    }
                }
            }


            // Free area is the block size minus everything counted. At 10 pixels per minute the
            // block holds 100 pixels, so 63 counted pixels leave 37 free.
            EmptyCellsArea = PixelsPerMinute * PixelsPerMinute - ProcessedCells;
            return RetValue;
        }


        /// <summary>
        /// Reports the type at one pixel. Line types are tried first, in dictionary enumeration
        /// order, and the first match wins. Polygon types are tried only if no line matches. If
        /// nothing is found it returns false and leaves the type as Point.
        /// </summary>
        private bool GetPointType(int ILatitude, int ILongitude, out PolygonType polytype)
        {
            polytype = PolygonType.Point;
            PolygonType RetValue = PolygonType.Point;
            bool encontrado = false;

            foreach(PolygonType typeL in InternalLineMatrix.Keys)
            {
                Dictionary<short, List<short>> matrixL = InternalLineMatrix[typeL];
                if(!matrixL.ContainsKey((short)ILatitude)) continue;
                else
                {
                    if(matrixL[(short)ILatitude].Contains((short)ILongitude))
                    {
                        RetValue = typeL;
                        encontrado = true;
                        break;
                    }   
                }
            }

            if(!encontrado)
            {
                foreach (PolygonType typeC in InternalPolyMatrix.Keys)
                {
                    Dictionary<short, List<CoordsRange>> matrixPol = InternalPolyMatrix[typeC];
                    if (!matrixPol.ContainsKey((short)ILatitude)) continue;
                    // Scans the row's ranges in parallel and records the current type on a hit.
                    // Once the flag is set, later iterations return early, and the outer loop
                    // stops at the first type with a hit.
                    System.Threading.Tasks.Parallel.ForEach(matrixPol[(short)ILatitude], rango =>
                    {
                        if (encontrado) return;
                        if (ILongitude >= rango.Init && ILongitude <= rango.End)
                        {
                            RetValue = typeC;
                            encontrado = true;
                        }
                    });
                    if (encontrado)
                    {
                        break;
                    }
                }
            }


            polytype = RetValue;
            return encontrado;
        }


    }
}
