using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ModestRLib;
using ModestRLib.Geometry;
using System.Threading.Tasks;
using ClipperLib;
namespace TorleNo
{
    [Serializable]
    public class RasteredMapSparseMatrix
    {
        public const int RASTEREDMAPSPARSEMATRIXVERSION = 1;
        private ZoneInMinuteCells _MapZoneBounds;
        private Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>> InternalMatrix;
        private Dictionary<PolygonType, ZoneInMinuteCells> _PolyTypeBounds;

        private Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>>.KeyCollection.Enumerator MainDictCursor;
        private Dictionary<short, List<ICoordsRange>>.KeyCollection.Enumerator RangeDict;
        private List<ICoordsRange>.Enumerator RangeCursor;
        private ICoordsRange RangeCurrent;
        private short CurrentLatCursor, CurrentLongCursor;
        private PolygonType CurrentPolyType;

        #region Constructors
        public RasteredMapSparseMatrix()
        {
            this._MapZoneBounds = new ZoneInMinuteCells(21600, 0, 0, 10800);
            InternalMatrix = new Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>>();
            this._PolyTypeBounds = new Dictionary<PolygonType, ZoneInMinuteCells>();
        }

        #endregion /* Constructors */

        #region Methods

        public RasteredMapSparseMatrix GetMapIntersectionWith(RasteredMapSparseMatrix otherMap)
        {
            var resultMap = new RasteredMapSparseMatrix();
            if (this.InternalMatrix == null || InternalMatrix.Count == 0) return resultMap;
            if (otherMap == null || otherMap.InternalMatrix == null || otherMap.InternalMatrix.Count == 0) return resultMap;

            Parallel.ForEach(this.InternalMatrix.Keys, (poly) => {
                if (!otherMap.InternalMatrix.ContainsKey(poly)) return;
                var latranges1 = this.InternalMatrix[poly];
                var latranges2 = otherMap.InternalMatrix[poly];

                Parallel.ForEach(latranges1.Keys, (latitude) => {
                    if (!latranges2.ContainsKey(latitude)) return;
                    var rangesOfCoords1 = latranges1[latitude];
                    var rangesOfCoords2 = latranges2[latitude];
                    foreach (var range1 in rangesOfCoords1)
                    {
                        foreach (var range2 in rangesOfCoords2)
                        {
                            if (range1.IntersectWith(range2))
                            {
                                var intersection = range1.IntersectionWith(range2);
                                resultMap.AddOccupiedRangeL(latitude, intersection.Init, intersection.End, poly);
                            }
                        }
                    }
                });
            });
            return resultMap;
        }

        /// <summary>
        /// Returns the bounds of the zone rastered in the map, at the level of granularity of the raster.
        /// </summary>
        public ZoneInMinuteCells ZoneInMinuteCells
        {
            get { return _MapZoneBounds; }
        }

        /// <summary>
        /// Returns True if the map is completely empty of rasters.
        /// </summary>
        /// <returns></returns>
        public bool RasteredMapIsEmpty()
        {
            if (InternalMatrix == null || InternalMatrix.Count == 0) return true;
            if (InternalMatrix.Count(op => op.Value.Count > 0) == 0) return true;
            return false;
        }

        /// <summary>
        /// Returns it's internal storing classification by distinct polygon (a.k.a habitat) types.
        /// </summary>
        /// <returns></returns>
        public Dictionary<PolygonType, ZoneInMinuteCells> GetPolyTypeBoundsDict()
        {
            return this._PolyTypeBounds;
        }

        public ZoneInMinuteCells GetPolyTypeBounds(PolygonType poly)
        {
            if (!_PolyTypeBounds.ContainsKey(poly)) return null;
            else return _PolyTypeBounds[poly];
        }
        #endregion /* methods */

        #region Adding methods

        /// <summary>
        /// Adds a <paramref name="polytype"/> rastered range in the provided <paramref name="Latitude"/>, east-west direction from <paramref name="InitLong"/> to <paramref name="EndLong"/  >
        /// </summary>
        /// <param name="Latitude"></param>
        /// <param name="InitLong"></param>
        /// <param name="EndLong"></param>
        /// <param name="polytype"></param>
        public void AddOccupiedRangeF(float Latitude, float InitLong, float EndLong, PolygonType polytype)
        {
            this.AddOccupiedRangeL(CoordsUtils.CoordToLinearMinute(Latitude, CoordType.Latitude), CoordsUtils.CoordToLinearMinute(InitLong, CoordType.Longitude), CoordsUtils.CoordToLinearMinute(EndLong, CoordType.Longitude), polytype);
        }

        /// <summary>
        /// Adds a <paramref name="polytype"/> rastered range in the provided <paramref name="minuteLatitude"/>, 
        /// east-west direction.
        /// </summary>
        /// <param name="minuteLatitude"></param>
        /// <param name="InitLong"></param>
        /// <param name="EndLong"></param>
        /// <param name="polytype"></param>
        public void AddOccupiedRangeL(short minuteLatitude, short minInitLong, short minEndLong, PolygonType polytype)
        {
            lock (InternalMatrix)
            {
                this._MapZoneBounds.SetMinMax(minInitLong, minEndLong, minuteLatitude, minuteLatitude);

                if (!InternalMatrix.ContainsKey(polytype))
                {
                    InternalMatrix[polytype] = new Dictionary<short, List<ICoordsRange>>();
                    _PolyTypeBounds[polytype] = new ZoneInMinuteCells();
                }
                _PolyTypeBounds[polytype].SetMinMax(minInitLong, minEndLong, minuteLatitude, minuteLatitude);
                if (!this.InternalMatrix[polytype].ContainsKey(minuteLatitude))
                {
                    this.InternalMatrix[polytype][minuteLatitude] = new List<ICoordsRange>();
                }
                var newlongrange = ICoordsRangeFactory.CoordsRangeObject(minInitLong, minEndLong);
                this.InternalMatrix[polytype][minuteLatitude].Add(newlongrange);
                this.InternalMatrix[polytype][minuteLatitude] = SimplifyCoordsRangeList(this.InternalMatrix[polytype][minuteLatitude]);
            }
        }

        private List<ICoordsRange> SimplifyCoordsRangeList(List<ICoordsRange> coordsList)
        {
            if (coordsList == null || coordsList.Count < 2) return coordsList;
            List<ICoordsRange> results = new List<ICoordsRange>();
            List<ICoordsRange> orderedList = coordsList.OrderBy(c => c.Init).ToList();
            results.Add(orderedList[0]);
            for (int i = 1; i < orderedList.Count; i++)
            {
                var current = orderedList[i];
                var result = results[results.Count - 1];
                if (current.IntersectWith(result) || current.IsContiguousWith(result))
                {
                    result = CoordsRange.AddRanges(current, result);
                    results[results.Count - 1] = result;
                }
                else
                {
                    results.Add(current);
                }
            }
            return results;
        }

        public void TESTAddOccupiedRangeLSINSIMPLIFY(short minuteLatitude, short minInitLong, short minEndLong, PolygonType polytype)
        {
            lock (InternalMatrix)
            {
                this._MapZoneBounds.SetMinMax(minInitLong, minEndLong, minuteLatitude, minuteLatitude);

                if (!InternalMatrix.ContainsKey(polytype))
                {
                    InternalMatrix[polytype] = new Dictionary<short, List<ICoordsRange>>();
                    _PolyTypeBounds[polytype] = new ZoneInMinuteCells();
                }
                _PolyTypeBounds[polytype].SetMinMax(minInitLong, minEndLong, minuteLatitude, minuteLatitude);
                if (!this.InternalMatrix[polytype].ContainsKey(minuteLatitude))
                {
                    this.InternalMatrix[polytype][minuteLatitude] = new List<ICoordsRange>();
                }
                var newlongrange = ICoordsRangeFactory.CoordsRangeObject(minInitLong, minEndLong);
                this.InternalMatrix[polytype][minuteLatitude].Add(newlongrange);
            }
        }

        #endregion /* Adding methods */

        public void AddRasteredMapSparseMatrix(RasteredMapSparseMatrix map)
        {
            foreach (var poly in map.InternalMatrix.Keys)
            {
                var ranges = map.InternalMatrix[poly];
                foreach (var rangelat in ranges.Keys)
                {
                    var rangelong = ranges[rangelat];
                    foreach (var range in rangelong)
                    {
                        this.AddOccupiedRangeL(rangelat, range.Init, range.End, poly);
                    }
                }
            } 
        }

        #region Point Info methods

        /// <summary>
        /// Returns True if the given coordinates are occupied.
        /// </summary>
        /// <param name="coordLatitude">The latitude of the point (from -90.0f to 90.0f).</param>
        /// <param name="coordLongitude">The longitude of the point (from -180.0f to 180.0f).</param>
        /// <param name="polytype"></param>
        /// <returns></returns>
        public bool PointIsOccupiedF(float coordLatitude, float coordLongitude, PolygonType polytype)
        {
            short minuteLatitude;
            short minuteLongitude;
            minuteLatitude = CoordsUtils.CoordToLinearMinute(coordLatitude, CoordType.Latitude);
            minuteLongitude = CoordsUtils.CoordToLinearMinute(coordLongitude, CoordType.Longitude);
            return PointIsOccupiedL(minuteLatitude, minuteLongitude, polytype);
        }
        /// <summary>
        /// Returns True if the given coordinates are occupied.
        /// </summary>
        /// <param name="IminuteLatitude">A short representing the latitude of the target point.</param>
        /// <param name="IminuteLongitude">A short representing the longitude of the target point.</param>
        /// <param name="polytype">A PolygonType enum that represents the habitat.</param>
        /// <returns></returns>
        public bool PointIsOccupiedL(short IminuteLatitude, short IminuteLongitude, PolygonType polytype)
        {
            if (!InternalMatrix.ContainsKey(polytype))
            { return false; }
            if (!this.ZoneInMinuteCells.ContainsPoint(IminuteLatitude, IminuteLongitude)) return false;
            if (!_PolyTypeBounds[polytype].ContainsPoint(IminuteLatitude, IminuteLongitude)) return false;
            if (!InternalMatrix[polytype].ContainsKey(IminuteLatitude)) return false;
            foreach (var times in InternalMatrix[polytype][IminuteLatitude])
            {
                if (IminuteLongitude >= times.Init && IminuteLongitude <= times.End)
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns True if the given coordinates are occupied (for ANY polytype).
        /// </summary>
        /// <param name="coordLatitude">The latitude of the point (from -90.0f to 90.0f).</param>
        /// <param name="coordLongitude">The longitude of the point (from -180.0f to 180.0f).</param>
        public bool PointIsOccupiedF(float coordLatitude, float coordLongitude)
        {
            short minuteLatitude;
            short minuteLongitude;
            minuteLatitude = CoordsUtils.CoordToLinearMinute(coordLatitude, CoordType.Latitude);
            minuteLongitude = CoordsUtils.CoordToLinearMinute(coordLongitude, CoordType.Longitude);
            return PointIsOccupiedL(minuteLatitude, minuteLongitude);
        }

        /// <summary>
        /// Gets the complete inner data structure of the Rastered Map Sparse Matrix: an lookup by PolygonType that returns a Dictionary of 
        /// latitudes (ShortInt Latitude in Minutes) that returns the SortedList of the occupied horizontal ranges by this polygon type at this latitude.
        /// </summary>
        /// <returns></returns>
        public Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>> GetOcuppiedRanges()
        {
            return this.InternalMatrix;
        }

        /// <summary>
        /// Returns the list of all the horizontal occupied ranges occupied by a certain polygon type.
        /// (That is, The Ranges of Points occupied by a polygontype specified by <paramref name="polyType"/> 
        /// The lats are at minute precission.
        /// Each range is stored by the top-left coordinates of the image, going by lat. The two first shorts are x and Y.
        /// The last short is the end of the occupied range in the X axis.
        /// </summary>
        /// <param name="polyType">Polygon Type (Habitat) to fetch the ranges of coordinates from.</param>
        public Dictionary<short, List<ICoordsRange>> GetOcuppiedRanges(PolygonType polyType)
        {
            Dictionary<short, List<ICoordsRange>> resultado;
            if (!InternalMatrix.TryGetValue(polyType, out resultado)) return null;

            return resultado;
        }

        /// <summary>
        /// Returns true if this matrix is totally empty
        /// </summary>
        /// <returns></returns>
        public bool IsEmpty()
        {
            if (InternalMatrix == null) return true;
            if (InternalMatrix.Count == 0) return true;
            if (InternalMatrix.Count(op => op.Value.Count > 0) == 0) return true;
            return false;
        }

        /// <summary>
        /// Returns the totalls number of Cells that are occuppied.
        /// </summary>
        /// <returns></returns>
        public long OccupiedCellsCount()
        {
            long total = 0;
            foreach (var poly in this.InternalMatrix.Keys)
            {
                var a = this.InternalMatrix[poly].Keys;
                Func<long> temp = () => { return 0; };
                Parallel.ForEach(a, temp,
                (latitudeMin, loop, subtotal) =>
                {
                    foreach (var c in this.InternalMatrix[poly][latitudeMin])
                    {
                        subtotal += ((c.End - c.Init) + 1);
                    }
                    return subtotal;
                }
                , (finalResult) => System.Threading.Interlocked.Add(ref total, finalResult));
            }
            long subt2 = total;
            return subt2;
        }

        #endregion // Point Info methods

        #region Range info Methods


        #region RangeIsOccuppied

        /// <summary>
        /// Returns true if any point of the internal matrix is contained within the defined rectangular range.
        /// </summary>
        /// <param name="range">The defined rectangular coordinates range</param>
        public bool RangeIsOccuppied(CoordsRectangle range)
        {
            PolygonType polytype;
            return RangeIsOccuppied(range, out polytype);
        }

        /// <summary>
        /// Returns true if any point of the internal matrix is contained within the defined rectangular range.
        /// </summary>
        /// <param name="minutesRange">The rectangular range of coordinates, expressed with minutes coordinates.</param>
        public bool RangeIsOccuppied(ZoneInMinuteCells minutesRange)
        {
            PolygonType polytype;
            return RangeIsOccuppied(minutesRange, out polytype);
        }

        /// <summary>
        /// Returns true if any point of the internal matrix is contained within the defined rectangular range.
        /// </summary>
        /// <param name="range">The defined rectangular coordinates range</param>
        /// <param name="polytype">Outs the type of polygon (habitat) that occupies the range. 
        /// If more than one kind of habitat occupies the area, returns just one of any of them.</param>
        public bool RangeIsOccuppied(CoordsRectangle range, out PolygonType polytype)
        {
            ZoneInMinuteCells toMinutes = range.ToZoneInMinuteCells();
            return RangeIsOccuppied(toMinutes, out polytype);
        }

        /// <summary>
        /// Returns true if any point of the internal matrix is contained within the defined rectangular range.
        /// </summary>
        /// <param name="minutesRange">The rectangular range of coordinates, expressed with minutes coordinates.</param>
        /// <param name="polytype">Outs the type of polygon (habitat) that occupies the range. 
        /// If more than one kind of habitat occupies the area, returns just one of any of them.</param>
        public bool RangeIsOccuppied(ZoneInMinuteCells minutesRange, out PolygonType polytype)
        { return this.RangeIsOccuppiedWith(minutesRange, null, out polytype); }


        /// <summary>
        /// Returns true if any point of the internal matrix is contained within the defined rectangular range.
        /// If a collection of <paramref name="polygonstypes"/> is provided, only occuppied rasters from those types are considered
        /// </summary>
        /// <param name="range">The defined rectangular coordinates range</param>
        /// <param name="polygonstypes">a lookup of the <paramref name="PolygonType"/>s to limit the range query.</param>
        public bool RangeIsOccuppiedWith(CoordsRectangle range, HashSet<PolygonType> polygonstypes)
        {
            PolygonType polytype;
            return this.RangeIsOccuppiedWith(range.ToZoneInMinuteCells(), polygonstypes, out polytype);
        }

        /// <summary>
        /// Returns true if any point of the internal matrix is contained within the defined rectangular range and is of the matching PolygonType.
        /// If a collection of <paramref name="polygonstypes"/> is provided, only occuppied rasters from those types are considered
        /// </summary>
        /// <param name="minutesRange">The rectangular range of coordinates, expressed with minutes coordinates.</param>
        /// <param name="polygonstypes">a lookup of the <paramref name="PolygonType"/>s to limit the range query.</param>
        /// <param name="polytype">Outs the type of polygon (habitat) that occupies the range. 
        /// If more than one kind of habitat occupies the area, returns just one of any of them.</param>
        public bool RangeIsOccuppiedWith(ZoneInMinuteCells minutesRange, HashSet<PolygonType> polygonstypes, out PolygonType polytype)
        {
            polytype = PolygonType.Point;
            if (!minutesRange.IntersectsWith(this._MapZoneBounds)) return false;
            foreach (var poly in this.InternalMatrix.Keys)
            {
                if (polygonstypes != null &&  !polygonstypes.Contains(poly)) continue;
                if (!_PolyTypeBounds[poly].IntersectsWith(minutesRange)) continue;
                for (int down = minutesRange.MinuteDown; down <= minutesRange.MinuteUp; down++)
                {
                    var latidud = this.InternalMatrix[poly];
                    if (!latidud.ContainsKey((short)down)) continue;
                    for (int cur = minutesRange.MinuteLeft; cur <= minutesRange.MinuteRight; cur++)
                    {
                        foreach (var rangelong in latidud[(short)down])
                        {
                            if (cur >= rangelong.Init && cur <= rangelong.End)
                            {
                                polytype = poly;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        #endregion //RangeIsOccuppied

        #region AreaIsOccuppied

        /// <summary>
        /// Returns True if there is at least one pixel within the given set of points.
        /// </summary>
        /// <param name="selection">The polygon of points (usually between 4 and 8 linked vertices) whose the area must be checked the occupation.</param>
        /// <param name="selectedHabitats">An optional list of habitats (polygon types) to limit the check to a certain set of habitats only.</param>
        /// <returns></returns>
        public bool AreaIsOccupied(List<PointF> selection, HashSet<PolygonType> selectedHabitats = null)
        {
            var EpSelected = new ExPolygonF(selection);
            var selectionAsEPList = new List<ExPolygonF>();
            selectionAsEPList.Add(EpSelected);
            return AreaIsOccupied(selectionAsEPList, selectedHabitats);
        }

        /// <summary>
        /// Returns True if there is at least one pixel within the given set of points.
        /// </summary>
        /// <param name="selection">The polygon of points (usually between 4 and 8 linked vertices) whose the area must be checked the occupation.</param>
        /// <param name="selectedHabitats">An optional list of habitats (polygon types) to limit the check to a certain set of habitats only.</param>
        /// <returns></returns>
        public bool AreaIsOccupied(List<ExPolygonF> selection, HashSet<PolygonType> selectedHabitats = null)
        {
            var SelectedHabitats = new List<Dictionary<short, List<ICoordsRange>>>();
            foreach (var poly in this.InternalMatrix.Keys)
            {
                if (selectedHabitats == null || selectedHabitats.Contains(poly))
                    SelectedHabitats.Add(this.InternalMatrix[poly]);
            }
            CoordsRectangle SelectedArea = CoordsRectangle.From(selection);
            foreach (var habitat in SelectedHabitats)
            {
                short minlat = (short)(CoordsUtils.CoordToLinearMinute(SelectedArea.Down, CoordType.Latitude) - 1);
                short maxlat = (short)(CoordsUtils.CoordToLinearMinute(SelectedArea.Up, CoordType.Latitude) + 1);
                var longslice = habitat.Keys.Where(lat => lat >= minlat && lat <= maxlat);

                foreach (var latitude in longslice)
                {
                    var rangeoflong = habitat[latitude];
                    foreach (var longranges in rangeoflong)
                    {
                        var points = new List<PointF>();
                        float px1 = CoordsUtils.LinearMinuteToCoordF(longranges.Init, CoordType.Longitude);
                        float px2 = CoordsUtils.LinearMinuteToCoordF((longranges.End + 1), CoordType.Longitude);
                        float py1 = CoordsUtils.LinearMinuteToCoordF(latitude, CoordType.Latitude);
                        float py2 = CoordsUtils.LinearMinuteToCoordF(latitude + 1, CoordType.Latitude);
                        points.Add(new PointF(px1, py1));
                        points.Add(new PointF(px2, py1));
                        points.Add(new PointF(px2, py2));
                        points.Add(new PointF(px1, py2));
                        points.Add(new PointF(px1, py1));
                        if (GeometryUtils.HasIntersections(points, selection))
                        { return true; }
                    }
                }
            }
            return false;
        }

        #endregion // AreaIsOccuppied

        #endregion // Range info Methods

        #region /* Protected methods */

        /// <summary>
        /// Returns True if the point at the given <paramref name="IminuteLatitude"/> and <paramref name="IminuteLongitude"/> coordinates,
        /// expressed in minute precission, is occupied by any polygon type.
        /// </summary>
        /// <param name="IminuteLatitude">The latitude in LINEAL minutes. From -90 to 90 degrees</param>
        /// <param name="IminuteLongitude">Longitude in LINEAL minutes.... from -180 to 180 degrees  </param>
        /// <returns></returns>
        public bool PointIsOccupiedL(short IminuteLatitude, short IminuteLongitude)
        {
            if (!this.ZoneInMinuteCells.ContainsPoint(IminuteLatitude, IminuteLongitude)) return false;
            foreach (var poly in this.InternalMatrix.Keys)
            {
                if (!_PolyTypeBounds[poly].ContainsPoint(IminuteLatitude, IminuteLongitude))
                { continue; }
                var xxx = InternalMatrix[poly];
                if (!xxx.ContainsKey(IminuteLatitude))
                {continue;}
                foreach (var longranges in xxx[IminuteLatitude])
                {
                    if (IminuteLongitude >= longranges.Init && IminuteLongitude <= longranges.End)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion /* Protected methods */

        #region /* Cursor Movement methods */

        public bool GotoFirst()
        {
            this.MainDictCursor = this.InternalMatrix.Keys.GetEnumerator();
            if (MainDictCursor.MoveNext())
            {
                this.CurrentPolyType = this.MainDictCursor.Current;
                this.RangeDict = this.InternalMatrix[this.MainDictCursor.Current].Keys.GetEnumerator();
                if (RangeDict.MoveNext())
                {
                    this.CurrentLatCursor = this.RangeDict.Current;
                    this.RangeCursor = this.InternalMatrix[this.MainDictCursor.Current][this.RangeDict.Current].GetEnumerator();

                    if (RangeCursor.MoveNext())
                    {
                        this.RangeCurrent = this.RangeCursor.Current;
                        this.CurrentLongCursor = this.RangeCurrent.Init;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the current indexes of the cursor inside the rasteredmap. This indexes are not precission coordinates
        /// but the internal minute precission indexes used by the matrix.
        /// NOTE: Care to convert values obtained from this method as precission coords because this is NOT precission coords but minute based index.
        /// </summary>
        /// <returns></returns>
        public Point CurrentMinute()
        {
            return new Point(this.CurrentLongCursor, this.CurrentLatCursor);
        }

        /// <summary>
        /// Returns the current coord (longitude,latitude) of the cursor inside the rasteredmap.
        /// </summary>
        /// <returns></returns>
        public PointF CurrentCoord()
        {
            return new PointF(CoordsUtils.LinearMinuteToCoordF(this.CurrentLongCursor, CoordType.Longitude),
                CoordsUtils.LinearMinuteToCoordF(this.CurrentLatCursor, CoordType.Latitude));
        }

        /// <summary>
        /// Returns the current Type of polygon (Habitat) where the current cursor is.
        /// </summary>
        /// <returns></returns>
        public PolygonType CurrentPolygonType()
        {
            return CurrentPolyType;
        }

        public bool MoveNext()
        {
            this.CurrentLongCursor++;
            if (this.CurrentLongCursor <= this.RangeCurrent.End)
            { return true; }
            else
            {
                while (this.RangeCursor.MoveNext())
                {
                    this.RangeCurrent = this.RangeCursor.Current;
                    this.CurrentLongCursor = this.RangeCurrent.Init;
                    return true;
                }
                while (this.RangeDict.MoveNext())
                {
                    this.CurrentLatCursor = this.RangeDict.Current;
                    this.RangeCursor = this.InternalMatrix[this.MainDictCursor.Current][this.RangeDict.Current].GetEnumerator();

                    while (RangeCursor.MoveNext())
                    {
                        this.RangeCurrent = this.RangeCursor.Current;
                        this.CurrentLongCursor = this.RangeCurrent.Init;
                        return true;
                    }
                }
                while (this.MainDictCursor.MoveNext())
                {
                    this.CurrentPolyType = this.MainDictCursor.Current;
                    this.RangeDict = this.InternalMatrix[this.MainDictCursor.Current].Keys.GetEnumerator();
                    while (RangeDict.MoveNext())
                    {
                        this.CurrentLatCursor = this.RangeDict.Current;
                        this.RangeCursor = this.InternalMatrix[this.MainDictCursor.Current][this.RangeDict.Current].GetEnumerator();

                        while (RangeCursor.MoveNext())
                        {
                            this.RangeCurrent = this.RangeCursor.Current;
                            this.CurrentLongCursor = this.RangeCurrent.Init;
                            return true;
                        }
                    }
                }
                return false;
            }
        }


        #endregion /* Cursor Movement methods */

        #region /* Clip methods */

        /// <summary>
        /// Returns a new RasteredMapSparseMatrix, where the map areas are clipped to the given polygon. This operation is very cost.
        /// </summary>
        /// <param name="SelectedArea">The Polygon defining the selected area.</param>
        /// <param name="mapProperties"></param>
        /// <returns></returns>
        public RasteredMapSparseMatrix ClipToArea(List<PointF> SelectedArea,
            MapProperties mapProperties)
        {
            if (CoordsRectangle.IsRectangle(SelectedArea))
            {
                return this.ClipToRectArea(CoordsRectangle.From(SelectedArea), mapProperties);
            }
            else
            {
                ExPolygonF EpSelected = new ExPolygonF(SelectedArea);
                var selectionAsEPList = new List<ExPolygonF>();
                selectionAsEPList.Add(EpSelected);
                return this.ClipToNoRectArea(selectionAsEPList, mapProperties);
            }
        }

        /// <summary>
        /// Returns a new RasteredMapSparseMatrix, where the map areas are clipped to the given polygon. This operation is very cost.
        /// </summary>
        /// <param name="SelectedArea">The Polygon defining the selected area.</param>
        /// <param name="mapProperties"></param>
        /// <returns></returns>
        public RasteredMapSparseMatrix ClipToArea(List<ExPolygonF> SelectedArea,
            MapProperties mapProperties)
        {
            if (SelectedArea.Count == 1 && CoordsRectangle.IsRectangle(SelectedArea[0]))
            {
                return this.ClipToRectArea(CoordsRectangle.From(SelectedArea), mapProperties);
            }
            else
            {
                return this.ClipToNoRectArea(SelectedArea, mapProperties);
            }
        }

        /// <summary>
        /// Returns a new RasteredMapSparseMatrix, where the map areas are clipped to the given rectangle. This operation is cost.
        /// Just rectangles intersections are calculated, but not polygons.
        /// </summary>
        /// <param name="SelectedArea"></param>
        /// <returns></returns>
        public RasteredMapSparseMatrix ClipToRectArea(CoordsRectangle SelectedArea,
            MapProperties mapProperties)
        {
            var newmatrix = new RasteredMapSparseMatrix();
            var minuteBounds = SelectedArea.ToZoneInMinuteCells();
            if (!minuteBounds.IntersectsWith(this.ZoneInMinuteCells))
                { return newmatrix; }
            minuteBounds = minuteBounds.IntersectionWith(this.ZoneInMinuteCells);

            foreach (var poly in this.InternalMatrix.Keys)
            {
                var rangeType = this.InternalMatrix[poly];
                var latituderanges = rangeType.Keys.Where(Latitude => Latitude >= minuteBounds.MinuteDown && Latitude <= minuteBounds.MinuteUp);
                foreach (short latitude in latituderanges)
                {
                    var rangeoflong = rangeType[latitude];
                    foreach (var longranges in rangeoflong)
                    {
                        if (longranges.Init <= minuteBounds.MinuteRight && longranges.End >= minuteBounds.MinuteLeft)
                        {
                            var target = longranges.IntersectionWith(new CoordsRange(minuteBounds.MinuteLeft, minuteBounds.MinuteRight));
                            newmatrix.AddOccupiedRangeL(latitude, target.Init, target.End, poly);
                        }
                    }
                }
            }
            return newmatrix;
        }

        /// <summary>
        /// Returns a new RasteredMapSparseMatrix, where the map areas are clipped to the given polygon.
        /// </summary>
        /// <param name="SelectedArea"></param>
        /// <returns></returns>
        public RasteredMapSparseMatrix ClipToNoRectArea(List<ExPolygonF> SelectedArea,
            MapProperties mapProperties)
        {
            ClipperLib.IntPoint Min, Max;
            RasteredMapSparseMatrix result = new RasteredMapSparseMatrix();
            List<ExPolygon> pgSelection = ExPolygonF.ExPolygonFListToExpolygonList(SelectedArea, mapProperties.IFactorGradesToInt);
            CoordsRectangle SelectedRect = CoordsRectangle.From(SelectedArea);
            var minuteBounds = SelectedRect.ToZoneInMinuteCells();
            if (!minuteBounds.IntersectsWith(this.ZoneInMinuteCells))
            { return result; }
            minuteBounds = minuteBounds.IntersectionWith(this.ZoneInMinuteCells);
            minuteBounds.MinuteDown--;
            minuteBounds.MinuteUp++;

            foreach(var polytype in InternalMatrix.Keys) 
            {
                var rangeType = this.InternalMatrix[polytype];
                var latitudeRanges = rangeType.Keys.Where(Latitude => Latitude >= minuteBounds.MinuteDown && Latitude <= minuteBounds.MinuteUp);
                Parallel.ForEach(latitudeRanges,
                    () => new Dictionary<short, List<ICoordsRange>>(), // This local range dictionary will be filled by any loop iteration acting locally
                    (Latitude, loop, subtotal) => 
                {
                    var rangeoflong = rangeType[Latitude];
                    CoordsRectangle range = new CoordsRectangle(0, 0, 0, 0);
                    range.Down = CoordsUtils.LinearMinuteToCoord(Latitude, CoordType.Latitude);
                    range.Up = CoordsUtils.LinearMinuteToCoord(Latitude + 1, CoordType.Latitude);

                    foreach (var longranges in rangeoflong){
                        if (longranges.Init <= minuteBounds.MinuteRight && longranges.End >= minuteBounds.MinuteLeft)
                        {
                            range.Left = CoordsUtils.LinearMinuteToCoord(longranges.Init, CoordType.Longitude);
                            range.Right = CoordsUtils.LinearMinuteToCoord(longranges.End+1, CoordType.Longitude);
                            List<IntPoint> target = GeoGUIHelper.PointFArrayToI64Pg(range.ToPointList(), out Min, out Max,
                                mapProperties.IFactorGradesToInt);
                            List<ExPolygon> poliResult = Clipping.GetIntersection(target, pgSelection);
                            if (poliResult != null && poliResult.Count > 0)
                            {
                                foreach (var poli in poliResult)
                                {
                                    var points = ExPolygonUtils.ExpolygonToPointF(poli, mapProperties.IFactorGradesToInt);
                                    var partediRect = CoordsRectangle.From(points);
                                    if (partediRect.Height < (1d / MINLATITUDEHEIGHTMINUTESTOCOUNTAREA))
                                    {
                                        continue;
                                    }
                                    ZoneInMinuteCells polyrange = CoordsRectangle.From(points).ToZoneInMinuteCells();
                                    if(!subtotal.ContainsKey(Latitude))
                                        subtotal.Add(Latitude, new List<ICoordsRange>());
                                    subtotal[Latitude].Add(
                                        ICoordsRangeFactory.CoordsRangeObject(polyrange.MinuteLeft, 
                                                                              polyrange.MinuteRight));
                                }
                            }
                        }
                    }
                    return subtotal; 
                }
                , (x) => {
                    lock (result)
                    {
                        foreach (var lat in x.Keys)
                        {
                            foreach (var LL in x[lat])
                            {
                                result.AddOccupiedRangeL(lat, LL.Init, LL.End, polytype);
                            }
                        }
                    }
                });
            }
            return result;
        }

        #endregion /* Clip methods */

        #region /* Geometry methods */

        /// <summary>
        /// Returns various ExPolygons, wich are an approximation based on convex hull for the smallest figure that contains all occupied minutes of the matrix.
        /// </summary>
        /// <returns></returns>
        public List<ExPolygonF> GetContainingConvexHull()
        {
            var points = new List<PointF>();
            if (this.InternalMatrix == null || this.InternalMatrix.Keys.Count == 0)
                return null;
            int latmin = this.InternalMatrix.Values.SelectMany(op => op.Keys).Min();
            int latmax = this.InternalMatrix.Values.SelectMany(op => op.Keys).Max();
            for (int y = latmin; y <= latmax; y++)
            {
                foreach (var poly in this.InternalMatrix.Keys)
                {
                    if (this.InternalMatrix[poly].ContainsKey((short)y))
                    {
                        foreach (var r in this.InternalMatrix[poly][(short)y])
                        {

                            PointF p = new PointF(CoordsUtils.LinearMinuteToCoordF(r.Init, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y, CoordType.Latitude));
                            points.Add(p);
                            PointF p2 = new PointF(CoordsUtils.LinearMinuteToCoordF(r.End + 1, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y, CoordType.Latitude));
                            points.Add(p2);
                            p = new PointF(CoordsUtils.LinearMinuteToCoordF(r.Init, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y + 1, CoordType.Latitude));
                            points.Add(p);
                            p2 = new PointF(CoordsUtils.LinearMinuteToCoordF(r.End + 1, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y + 1, CoordType.Latitude));
                            points.Add(p2);
                        }
                    }
                }
            }

            var egg = new ConvexConcaveHull();
            return egg.CilindricConvexHull(points, true);
        }

        /// <summary>
        /// Returns a list of ExPolygons containing the boundaries of the rastered area.
        /// </summary>
        /// <param name="AlphaRadius"></param>
        /// <param name="DistanceStyle"></param>
        /// <param name="orphanPoints"></param>
        /// <param name="ExternCancelProcess"></param>
        /// <returns></returns>
        public List<ExPolygonF> GetAlphaShapeHull(double AlphaRadius,
            ConvexConcaveHull.DistanceStyle DistanceStyle, out List<PointF> orphanPoints, ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            var points = new List<PointF>();
            orphanPoints = null;
            if (this.InternalMatrix == null || this.InternalMatrix.Keys.Count == 0)
                return null;
            int latmin = this.InternalMatrix.Values.SelectMany(op => op.Keys).Min();
            int latmax = this.InternalMatrix.Values.SelectMany(op => op.Keys).Max();
            for (int y = latmin; y <= latmax; y++)
            {
                foreach (var poly in this.InternalMatrix.Keys)
                {
                    if (this.InternalMatrix[poly].ContainsKey((short)y))
                    {
                        foreach (var r in this.InternalMatrix[poly][(short)y])
                        {
                            PointF p = new PointF(CoordsUtils.LinearMinuteToCoordF(r.Init, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y, CoordType.Latitude));
                            points.Add(p);
                            PointF p2 = new PointF(CoordsUtils.LinearMinuteToCoordF(r.End + 1, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y, CoordType.Latitude));
                            points.Add(p2);
                            p = new PointF(CoordsUtils.LinearMinuteToCoordF(r.Init, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y + 1, CoordType.Latitude));
                            points.Add(p);
                            p2 = new PointF(CoordsUtils.LinearMinuteToCoordF(r.End + 1, CoordType.Longitude),
                                CoordsUtils.LinearMinuteToCoordF(y + 1, CoordType.Latitude));
                            points.Add(p2);
                        }
                    }
                }
            }
            var HullCalculator = new ConvexConcaveHull();
            return HullCalculator.AlphaShapeHull(points, AlphaRadius, DistanceStyle, out orphanPoints, ref ExternCancelProcess);
        }
        #endregion /* Geometry methods */

        #region /* Convert Methods */
        public World1x1MinBitMatrix GetWorldBitMatrix()
        {
            World1x1MinBitMatrix result = new World1x1MinBitMatrix();
            foreach (var poly in this.InternalMatrix.Keys)
            {
                Parallel.ForEach(this.InternalMatrix[poly].Keys, (latitudeMin) =>
                {
                    foreach (var c in this.InternalMatrix[poly][latitudeMin])
                    {
                        for (int i = c.Init; i <= c.End; i++)
                        {
                            result.SetValueAtMinutes(i, latitudeMin, true);
                        }
                    }
                });
            }
            return result;
        }
        #endregion // Convert Methods
        #region Packing-Unpacking

        /// <summary>
        /// Packs the RasteredSparseMatrix into a byte array. That array can later be re-obtained rather quickly by
        /// means of the static RasteredMapSparseMatrix.UnPack method.
        /// </summary>
        /// <returns></returns>
        public byte[] Pack()
        {
            List<byte> hostThis = new List<byte>();
            PackHelper.AddIntToPack(hostThis, RASTEREDMAPSPARSEMATRIXVERSION);
            this._MapZoneBounds.AddZoneInMinuteCellsToPack(hostThis);

            #region Pack _PolyTypeBounds
            if (_PolyTypeBounds != null)
            {
                PackHelper.AddIntToPack(hostThis, this._PolyTypeBounds.Count);
                foreach (PolygonType polType in this._PolyTypeBounds.Keys)
                {
                    PackHelper.AddByteToPack(hostThis, (byte)PolygonTypeUtils.PolygonTypeToByte(polType));
                    this._PolyTypeBounds[polType].AddZoneInMinuteCellsToPack(hostThis);
                }
            }
            else{ PackHelper.AddIntToPack(hostThis, -1);}
            #endregion // Pack _PolyTypeBounds
            #region Pack InternalMatrix
            if (this.InternalMatrix != null)
            {
                PackHelper.AddIntToPack(hostThis, this.InternalMatrix.Count);
                foreach (PolygonType polType in InternalMatrix.Keys)
                {
                    PackHelper.AddByteToPack(hostThis, (byte)PolygonTypeUtils.PolygonTypeToByte(polType));
                    PackHelper.AddIntToPack(hostThis, this.InternalMatrix[polType].Count);
                    foreach (short start in this.InternalMatrix[polType].Keys)
                    {
                        PackHelper.AddInt16ToPack(hostThis, start);
                        var savelist = this.InternalMatrix[polType][start];
                        if (savelist == null || savelist.Count == 0) { PackHelper.AddIntToPack(hostThis, 0); continue; }
                        PackHelper.AddIntToPack(hostThis, savelist.Count);
                        foreach (var range in savelist)
                        {
                            PackHelper.AddInt16ToPack(hostThis, range.Init);
                            PackHelper.AddInt16ToPack(hostThis, range.End);
                        }
                    }
                }
            }
            else{ PackHelper.AddIntToPack(hostThis, -1);}
            #endregion // Pack InternalMatrix
            return hostThis.ToArray();
        }
        /// <summary>
        /// Unpacks a previously packed RasteredMapSparseMatrix. Use in conjunction with pack.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static RasteredMapSparseMatrix UnPack(byte[] data)
        {
            #region /* Deserialize Block */
            RasteredMapSparseMatrix restored = new RasteredMapSparseMatrix();
            int offset = 0;
            int version = PackHelper.ReadInt(data, ref offset);
            restored._MapZoneBounds = ZoneInMinuteCells.ReadZoneInMinuteCellsFromPack(data, ref offset);
            #region read _PolyTypeBounds
            int _polytypenum = PackHelper.ReadInt(data, ref offset);
            if (_polytypenum >= 0)
            {
                restored._PolyTypeBounds = new Dictionary<PolygonType, ZoneInMinuteCells>();
                for (int i = 0; i < _polytypenum; i++)
                {
                    PolygonType polykey = PolygonTypeUtils.ByteToPolygonType(PackHelper.ReadByte(data, ref offset));
                    ZoneInMinuteCells polyvalue = ZoneInMinuteCells.ReadZoneInMinuteCellsFromPack(data, ref offset);
                    restored._PolyTypeBounds.Add(polykey, polyvalue);
                }
            }
            #endregion
            #region read interalMatrix
            int matrixsize = PackHelper.ReadInt(data, ref offset);
            if (matrixsize >= 0)
            { 
                restored.InternalMatrix = new Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>>();
                for (int i = 0; i < matrixsize; i++)
                {
                    PolygonType polytype = PolygonTypeUtils.ByteToPolygonType(PackHelper.ReadByte(data, ref offset));
                    int dictsize = PackHelper.ReadInt(data, ref offset);
                    Dictionary<short, List<ICoordsRange>> innerdictionary = new Dictionary<short, List<ICoordsRange>>();
                    restored.InternalMatrix.Add(polytype, innerdictionary);
                    for (int j = 0; j < dictsize; j++)
                    {
                        short innerdictkey = PackHelper.ReadInt16(data, ref offset);
                        int listsize = PackHelper.ReadInt(data, ref offset);
                        List<ICoordsRange> innerlist = new List<ICoordsRange>();
                        innerdictionary.Add(innerdictkey, innerlist);
                        for (int k = 0; k < listsize; k++)
                        {
                            short init = PackHelper.ReadInt16(data, ref offset);
                            short end = PackHelper.ReadInt16(data, ref offset);
                            innerlist.Add(ICoordsRangeFactory.CoordsRangeObject(init, end));
                        }
                    }
                }
            }
            #endregion // read interalMatrix
            #endregion /* Deserialize Block */
            return restored;
        }
        #endregion //Packing-Unpacking

        #region Comparissson Methods

        public bool IsEqualTo(RasteredMapSparseMatrix other)
        {
            if (!_MapZoneBounds.IsEqualTo(other._MapZoneBounds)) { return false; }
            #region comparission of _PolyTypeBounds
            if (_PolyTypeBounds == null || _PolyTypeBounds.Count == 0)
            {
                if (other._PolyTypeBounds != null && other._PolyTypeBounds.Count > 0)
                { return false; }
            }
            if (_PolyTypeBounds != null)
            {
                if (_PolyTypeBounds.Count != other._PolyTypeBounds.Count) { return false; }
                foreach (var polytype in _PolyTypeBounds.Keys)
                {
                    if (!other._PolyTypeBounds.ContainsKey(polytype))
                    { return false; }
                    if (!_PolyTypeBounds[polytype].IsEqualTo(other._PolyTypeBounds[polytype]))
                    { return false; }
                }
            }
            #endregion
            #region comparission of InternalMatrix
            if (InternalMatrix == null || InternalMatrix.Count == 0)
            {
                if (other.InternalMatrix != null && other.InternalMatrix.Count > 0)
                { return false; }
            }
            if (InternalMatrix != null)
            {
                if (InternalMatrix.Count != other.InternalMatrix.Count) { return false; }
                foreach (var polytype in InternalMatrix.Keys)
                {
                    if (!other.InternalMatrix.ContainsKey(polytype))
                    { return false; }
                    if (InternalMatrix[polytype].Count != other.InternalMatrix[polytype].Count)
                    { return false; }
                    foreach (var latkey in InternalMatrix[polytype].Keys)
                    {
                        if (!other.InternalMatrix[polytype].ContainsKey(latkey))
                        { return false; }
                        if (InternalMatrix[polytype][latkey].Count != other.InternalMatrix[polytype][latkey].Count)
                        { return false; }
                        var InnerRangeCollection = InternalMatrix[polytype][latkey];
                        var InnerRangeCollectionOther = other.InternalMatrix[polytype][latkey];
                        if (InnerRangeCollection.Count != InnerRangeCollectionOther.Count)
                        { return false; }
                        foreach (var coordsrange in InnerRangeCollection)
                        {
                            if (!InnerRangeCollectionOther.Exists((cc) => cc.Init == coordsrange.Init && cc.End == coordsrange.End))
                            { return false; }
                        }
                    }
                }
            }
            #endregion
            return true;
        }
        #endregion //Comparissson Methods

        #region /* Static Raster Visual templates */

        /// <summary>
        /// Converts an entire <see cref="SAEG.World.VisualUserSelectionList"/> - an array of polygons each one labeled with
        /// a <see cref="SAEG.World.PolygonType"/> - into a rastered version of that array. The results are stored in the two
        /// OUT parameters. Ass. <paramref name="RasteredMatrix"/> Will hold the rastered visual templates. <paramref name="OccupiedAreas"/>
        /// will hold the resulting area measures   of all the added rasters for every polygonType.
        /// </summary>
        /// <param name="ListaSeleccionesConClave">A list of polygon points, which are the template selected visually by the user representing different habitats using <see cref="SAEG.World.PolygonType"/> to label each one of their kind.</param>
        /// <param name="mapProperties"></param>
        /// <param name="RasteredMatrix">CAREFULL: On exit holds the rastered visual templates inside <see cref="SAEG.World.RasteredMapSparseMatrix"/>.</param>
        /// <param name="OccupiedAreas">CAREFULL: Will hold the resulting area measures of all the added rasters for every polygonType.</param>
        public static void RasterVisualTemplates(VisualUserSelectionList ListaSeleccionesConClave,
            MapProperties mapProperties, ModestRLib.Rasters.RasterClipExportingStatus exportingStatus,
            out RasteredMapSparseMatrix RasteredMatrix, out Dictionary<PolygonType, Double> OccupiedAreas)
        {
            RasteredMatrix = null;
            OccupiedAreas = null;
            if (ListaSeleccionesConClave == null || ListaSeleccionesConClave.TotalVertices == 0) return;
            if (exportingStatus == null) exportingStatus = new ModestRLib.Rasters.RasterClipExportingStatus();
            RasterPolygons(ListaSeleccionesConClave.PolygonList.ToList(), mapProperties,
                exportingStatus, out RasteredMatrix, out OccupiedAreas);
        }

        /// <summary>
        /// Converts an entire <see cref="SAEG.World.VisualUserSelectionList"/> -an array of polygons each one labeled with
        /// a <see cref="SAEG.World.PolygonType"/>- into a rastered version of that array.
        /// </summary>
        /// <param name="ListaSeleccionesConClave">A list of polygon points, which are the template selected visually by the user representing different habitats using <see cref="SAEG.World.PolygonType"/> to label each one of their kind.</param>
        /// <param name="mapProperties"></param>
        public static RasteredMapSparseMatrix RasterVisualTemplates(VisualUserSelectionList ListaSeleccionesConClave,
            MapProperties mapProperties, ModestRLib.Rasters.RasterClipExportingStatus exportingStatus = null)
        {
            if (ListaSeleccionesConClave == null || ListaSeleccionesConClave.TotalVertices == 0)
                return null;
            return RasterPolygons(ListaSeleccionesConClave.PolygonList.ToList(), mapProperties,
                exportingStatus);
        }


        /// <summary>
        /// Converts an entire <see cref="List<ExPolygonF>"/>of vertices on a list of ExPolygons of that vertices coordinates.
        /// </summary>
        /// <param name="PolygonList">A list of polygon points of points to be rasterized.</param>
        /// <param name="mapProperties"></param>
        public static RasteredMapSparseMatrix RasterPolygons(List<ExPolygonF> PolygonList,
            MapProperties mapProperties, ModestRLib.Rasters.RasterClipExportingStatus exportingStatus = null)
        {
            RasteredMapSparseMatrix RasteredMatrix;
            Dictionary<PolygonType, Double> OccupiedAreas;
            RasterPolygons(PolygonList, mapProperties, exportingStatus, out RasteredMatrix, out OccupiedAreas);
            return RasteredMatrix;
        }

        /// <summary>
        /// Converts an entire <see cref="List<ExPolygonF>"/>of vertices on a list of ExPolygons of that vertices coordinates.
        /// The results are stored in the two OUT parameters. Ass. <paramref name="RasteredMatrix"/> Will hold the rastered visual templates. <paramref name="OccupiedAreas"/>
        /// will hold the resulting area measures   of all the added rasters for every polygonType.
        /// </summary>
        /// <param name="PolygonList">A list of polygon points of points to be rasterized.</param>
        /// <param name="mapProperties"></param>
        public static void RasterPolygons(List<ExPolygonF> PolygonList,
            MapProperties mapProperties, ModestRLib.Rasters.RasterClipExportingStatus exportingStatus,
            out RasteredMapSparseMatrix RasteredMatrix, out Dictionary<PolygonType, Double> OccupiedAreas)
        {
            if (exportingStatus == null) exportingStatus = new ModestRLib.Rasters.RasterClipExportingStatus();
            GDIRasterizer rasterizer = new GDIRasterizer(mapProperties, ref exportingStatus.Cancelraster);
            OccupiedAreas = new Dictionary<PolygonType, double>();
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            RasteredMatrix = null;
            if (GeometryUtils.TotalVertices(PolygonList) > 1e+6d)
            {
                rasterizer.FASTRasterizePolygons(null, PolygonList, ref RasteredMatrix, ref OccupiedAreas);
            }
            else
            {
                try
                {
                    rasterizer.RasterizePolygons(null, PolygonList, ref RasteredMatrix, ref OccupiedAreas);
                }
                catch
                {
                    rasterizer.FASTRasterizePolygons(null, PolygonList, ref RasteredMatrix, ref OccupiedAreas);
                }
            }
        }

        #endregion // Static Raster Visual templates

        private static Double MINLATITUDEHEIGHTMINUTESTOCOUNTAREA = 600d;


    }
}
