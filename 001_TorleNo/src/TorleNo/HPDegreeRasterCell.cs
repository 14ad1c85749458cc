/*
 * Stores one 1x1 degree raster cell and answers which polygon types cover a point or a one-minute
 * square inside it. A cell is either full, meaning its whole area is one default type, or backed
 * by an HPDegreeCellSparseMatrix. That matrix holds, per type, horizontal pixel runs per row plus
 * single line pixels, and any pixel it does not claim belongs to the default type. The constructor
 * picks the most complex stored type as that default and removes it from the matrix, so point,
 * habitat-list and area queries fall back to it for unclaimed pixels. Pack and UnPack convert the
 * matrix to and from flat byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;

namespace TorleNo
{
    /// <summary>
    /// Instances come either from the public constructor, which normalizes the default type, or
    /// from UnPack, which restores packed fields as they are.
    /// </summary>
    public class HPDegreeRasterCell
    {
        public const bool CONSIDERISLANDASLAND = true;

        #region PackedDegreeCell class
        // classe che incapsula i dati del parent
        public class PackedDegreeCell
        {
            public bool Full;
            public PolygonType DefaultPolyType;
            public int CellId;
            /// <summary>
            /// Left at zero when the packed cell had no matrix.
            /// </summary>
            public int PixelsPerMinute;
            /// <summary>
            /// Per polygon type, consecutive 6-byte records of row, run start and run end, each a
            /// 16-bit value in BitConverter's native byte order.
            /// </summary>
            public Dictionary<PolygonType, byte[]> PackedPolyData;
            /// <summary>
            /// Per polygon type, consecutive 4-byte records of row and column, one per line pixel.
            /// </summary>
            public Dictionary<PolygonType, byte[]> PackedLineData;
        }
        #endregion

        bool _Full;                         // la cella è interamente piena di un tipo
        PolygonType _DefaultPolyType;
        /// <summary>
        /// Set to null for full cells, whose queries never touch it.
        /// </summary>
        HPDegreeCellSparseMatrix _SparceMatrix = null;
        int Id;

        /// <summary>
        /// Marks that the default type has been re-chosen from the matrix; UnPack sets it because
        /// packed data already carries the chosen default.
        /// </summary>
        bool AlreadyOptimized = false;

        private HPDegreeRasterCell()
        { }

        public HPDegreeRasterCell(int id, PolygonType defaultPolyType, bool isFull, HPDegreeCellSparseMatrix matrix)
        {
            Id = id;
            _Full = isFull;
            _DefaultPolyType = defaultPolyType;
            _SparceMatrix = matrix;

            // Always true, so a full RiverLakeIsland cell is stored and reported as Land.
            bool MASSIVE_FIX = true; // allora considera la terra ferma anche se isola.
            if (_Full && defaultPolyType == PolygonType.RiverLakeIsland && MASSIVE_FIX)
                _DefaultPolyType = PolygonType.Land;

            // se la matrice è piena, non ce n'è bisogno di tenerla in memoria.
            if (_Full)
                _SparceMatrix = null;
            else
            {
                // per massimizzare spazio risparmiato, ritrova il tipo di poligono di
                // default col più semplici disegni da specificare a parte
                if (!AlreadyOptimized)
                {
                    AlreadyOptimized = true;

                    // A type's complexity is twice its number of row runs plus its number of line
                    // pixels, e.g. 3 runs and 4 line pixels give 10. Because the comparison is
                    // strict and starts from 0, a tie keeps the first type seen, and if every type
                    // scores 0 the passed default stays.
                    PolygonType MostComplexType = _DefaultPolyType;
                    int maxComplexValue = 0;
                    foreach (PolygonType polyType in _SparceMatrix.InternalPolyMatrix.Keys)
                    {
                        int thisTypeComplexity =
                            _SparceMatrix.InternalPolyMatrix[polyType].Sum((KeyValuePair<short, List<CoordsRange>> op) => op.Value.Count * 2);

                        // (ci metto anche le linee, il valore è simbolico.. linee e poligoni insieme fanno complessità)
                        if (_SparceMatrix.InternalLineMatrix.ContainsKey(polyType))
                        {
                            thisTypeComplexity += _SparceMatrix.InternalLineMatrix[polyType].Sum((KeyValuePair<short, List<short>> op) => op.Value.Count);
                        }

                        if (thisTypeComplexity > maxComplexValue)
                        {                   
                            maxComplexValue = thisTypeComplexity;
                            MostComplexType = polyType;
                        }
                    }


                    // elimina dalla matrice, ormai il parent si è preso questo poligono come
                    // type di default
                    _DefaultPolyType = MostComplexType;
                    // Dropping the chosen type from both maps leaves its pixels unclaimed, and
                    // lookups resolve unclaimed pixels to _DefaultPolyType.
                    _SparceMatrix.InternalPolyMatrix.Remove(MostComplexType);
                    _SparceMatrix.InternalLineMatrix.Remove(MostComplexType);
                }


            }
        }


        public int CellID
        {
            get { return Id; }
        }
        public bool Full
        {
            get { return _Full; }
        }
        public PolygonType DefaultPolyType
        {
            get { return _DefaultPolyType; }
        }
        public HPDegreeCellSparseMatrix SparceMatrix
        {
            get { return _SparceMatrix; }
        }

        /// <summary>
        /// Default-type pixels have no matrix entries, so for the default type the point's resolved
        /// type is compared; any other type is asked of the matrix directly. Only the default
        /// branch validates that the point lies in this cell, and the matrix takes latitude before
        /// longitude.
        /// </summary>
        public bool CheckCoordsTypeIs(float lon, float lat, PolygonType polytype)
        {
            if (Full)
                return polytype == DefaultPolyType;
            else if (polytype == DefaultPolyType)
                return GetPointTypeAt(lon, lat) == polytype;
            else
                return _SparceMatrix.PointIsOccupiedF(lat, lon, polytype);
        }

        /// <summary>
        /// Throws if the coordinates belong to another cell. A point with no matrix entry is
        /// reported as the default type.
        /// </summary>
        public PolygonType GetPointTypeAt(double lon, double lat)
        {
            CheckCoords(lon, lat);

            if (Full)
            {
                return DefaultPolyType;
            }
            else
            {
                PolygonType type;
                bool found = _SparceMatrix.GetPointTypeAtCoords(lat, lon, out type);
                if (!found)
                    return _DefaultPolyType;
                else
                    return type;
            }
        }

        /// <summary>
        /// Converts linear minute coordinates to degrees, then applies the degree formula; the int
        /// result is widened to long.
        /// </summary>
        public static long GetCellIDFromMinuteCoords(int lon, int lat)
        {
            return GetCellIDFromCoords(CoordsUtils.LinearMinuteToCoord(lon, CoordType.Longitude, -1),
                CoordsUtils.LinearMinuteToCoord(lat, CoordType.Latitude, -1));
        }


        /// <summary>
        /// The id is column x = floor(lon + 180) plus row y = floor(lat + 90) times 360. E.g. lon
        /// 12.5, lat 45.3 give x = 192, y = 135, id = 192 + 135*360 = 48792. Flooring gives every
        /// point of a degree square the same id, and a longitude of -0.5 lands in column 179.
        /// </summary>
        public static int GetCellIDFromCoords(double lon, double lat)
        {
            int MAXLON = 180;
            int MAXLAT = 90;

            // (longitude tra 0 e 360), (latitude tra 0 e 180)

            int x = (int)(Math.Floor(lon + MAXLON));
            int y = (int)(Math.Floor(lat + MAXLAT));

            int ret = x + y * (2 * MAXLON);

            return ret;
        }


        /// <summary>
        /// Recomputes the id of the coordinates so point lookups reject points outside this cell.
        /// </summary>
        private void CheckCoords(double lon, double lat)
        {
            if ((HPDegreeRasterCell.GetCellIDFromCoords(lon, lat) != this.CellID))
                throw new Exception("GetPointTypeAt cellID doesn't correspond to coords");
        }

        /// <summary>
        /// Reverses the id formula into minute bounds counted from (-180,-90): id 48792 gives
        /// column 192 and row 135, so left 11520, down 8100, right 11580, up 8160. The largest
        /// column start, 359*60 = 21540, still fits in a short.
        /// </summary>
        public ZoneInMinuteCells CellBounds()
        {
            ZoneInMinuteCells z = new ZoneInMinuteCells();
            z.MinuteLeft = (short)((CellID % 360) * 60);
            z.MinuteDown = (short)((CellID / 360) * 60);
            z.MinuteRight = (short)(z.MinuteLeft + 60);
            z.MinuteUp = (short)(z.MinuteDown + 60);

            return z;
        }

        public static int GetCellIDFromCoords(PointF p)
        {
            return GetCellIDFromCoords(p.X, p.Y);
        }


        public List<PolygonType> GetHabitatsInMinuteF(float lon, float lat)
        {
            return GetHabitatsInMinuteM(CoordsUtils.CoordToLinearMinute(lon, CoordType.Longitude),
                CoordsUtils.CoordToLinearMinute(lat, CoordType.Latitude));
        }

        /// <summary>
        /// A full cell yields only its default type. Otherwise the matrix, given latitude first,
        /// lists the stored types in that minute square, and when its out flag is set the default
        /// type is appended too.
        /// </summary>
        public List<PolygonType> GetHabitatsInMinuteM(int lon, int lat)
        {
            List<PolygonType> ret = new List<PolygonType>();

            if (Full)
            {
                ret.Add(DefaultPolyType);
                return ret;
            }

            bool fineSottolinea;
            ret.AddRange(this.SparceMatrix.GetHabitatTypesAtMinuteCellM(lat, lon, out fineSottolinea));

            if (fineSottolinea)
                ret.Add(DefaultPolyType);

            return ret;
        }

        /// <summary>
        /// Each type gets its pixel count times one pixel's area, which is the minute square's area
        /// at this latitude divided by PixelsPerMinute squared. E.g. with 10 pixels per minute, 25
        /// pixels of a type give it 25/100 of the square. Pixels not assigned to any stored type
        /// are credited to the default type.
        /// </summary>
        public Dictionary<PolygonType, double> GetHabitatAreasAtMinuteCellM(int Longitude, int Latitude)
        {
            Dictionary<PolygonType, double> ret = new Dictionary<PolygonType,double>();

            // in quantigli kilometri quadrati misura un minute quadrato a questa latitudine.
            double MinuteSquaredAreaSq = Utils.LongLat.CalculateAreaOfMinuteSquare(
                CoordsUtils.LinearMinuteToCoord(Latitude, CoordType.Latitude, -1));

            if (Full)
            {
                ret.Add(DefaultPolyType, MinuteSquaredAreaSq);
                return ret;
            }
            
            int defaultPixels = 0;
            Dictionary<PolygonType, int> zonePixelsRet = 
                this.SparceMatrix.GetHabitatPixelsAtMinuteCellM(Latitude, Longitude, out defaultPixels);


            // oki, aggiustiamo quanto dice la percentuale di defalut ora.
            if (defaultPixels > 0)
                zonePixelsRet.Add(_DefaultPolyType, defaultPixels);

            // ora convertiamo pixel in kilometri quadri.
            foreach (PolygonType key in zonePixelsRet.Keys)
            {
                ret.Add(key, zonePixelsRet[key] *
                    (MinuteSquaredAreaSq / (this.SparceMatrix.PixelsPerMinute * this.SparceMatrix.PixelsPerMinute)));
            }

            return ret;
        }

        public Dictionary<PolygonType, double> GetHabitatAreasAtMinuteCellF(double Longitude, double Latitude)
        {
            return GetHabitatAreasAtMinuteCellM(CoordsUtils.CoordToLinearMinute(Longitude, CoordType.Longitude),
                CoordsUtils.CoordToLinearMinute(Latitude, CoordType.Latitude));
        }

        #region Code to read / Write in modestHPCell.Formato...
        /// <summary>
        /// Id, Full and the default type are always copied; a cell without a matrix returns at
        /// once, with PixelsPerMinute 0 and both byte maps null.
        /// </summary>
        public PackedDegreeCell Pack()
        {
            //// trasforma il parent object in un oggetto gestibile
            PackedDegreeCell data = new PackedDegreeCell();

            //// copia i dati inessenziali
            data.CellId = this.Id;
            data.Full = _Full;
            data.DefaultPolyType = _DefaultPolyType;

            //  se è un parent che non ha sparceMatrix (ERA LA VECCHIA CELLA PIENA)
            //  (BUG FIXED: 134, ma comunque è ancora possible)
            if (_SparceMatrix == null)
                return data;

            data.PixelsPerMinute = _SparceMatrix.PixelsPerMinute;


            // altrimenti copia i dati
            data.PackedPolyData = new Dictionary<PolygonType, byte[]>(); ;
            // A row with several runs repeats its row value in each record, so UnPack can regroup
            // records by row with no counts or separators.
            foreach (PolygonType polyType in _SparceMatrix.InternalPolyMatrix.Keys)
            {
                List<byte> barray = new List<byte>();

                foreach (short yRow in _SparceMatrix.InternalPolyMatrix[polyType].Keys)
                {
                    foreach (CoordsRange xRange in _SparceMatrix.InternalPolyMatrix[polyType][yRow])
                    {
                        barray.AddRange(BitConverter.GetBytes(yRow));
                        barray.AddRange(BitConverter.GetBytes(xRange.Init));
                        barray.AddRange(BitConverter.GetBytes(xRange.End));
                    }
                }

                data.PackedPolyData.Add(polyType, barray.ToArray());
            }



            // copia le liste che elencano le linee ( i tracciati )
            data.PackedLineData = new Dictionary<PolygonType, byte[]>(); ;
            // Line pixels are written as row and column pairs, again repeating the row for each
            // pixel.
            foreach (PolygonType polyType in _SparceMatrix.InternalLineMatrix.Keys)
            {
                List<byte> barray = new List<byte>();

                foreach (short yRow in _SparceMatrix.InternalLineMatrix[polyType].Keys)
                {
                    foreach (short xCoord in _SparceMatrix.InternalLineMatrix[polyType][yRow])
                    {
                        barray.AddRange(BitConverter.GetBytes(yRow));
                        barray.AddRange(BitConverter.GetBytes(xCoord));
                    }
                }

                data.PackedLineData.Add(polyType, barray.ToArray());
            }

            return data;
        }

        /// <summary>
        /// Builds the cell through the private constructor, so the stored default and Full flag are
        /// kept as packed: no island-to-land change and no new choice of default.
        /// </summary>
        public static HPDegreeRasterCell UnPack(PackedDegreeCell PackedObject)
        {
            HPDegreeRasterCell cell = new HPDegreeRasterCell();

            //// copia i dati inessenziali
            cell.AlreadyOptimized = true;
            cell.Id = PackedObject.CellId;
            cell._DefaultPolyType = PackedObject.DefaultPolyType;
            // A full cell gets no matrix, as in the public constructor.
            cell._Full = PackedObject.Full;

            // e se è full esci pure.
            if (PackedObject.Full)
                return cell;


            //ora cell._Sparcematrix è meglio che non sia vuota
            cell._SparceMatrix = new HPDegreeCellSparseMatrix(PackedObject.PixelsPerMinute);


            //// altrimenti copia i dati
            foreach (PolygonType polyType in PackedObject.PackedPolyData.Keys)
            {
                Dictionary<short, List<CoordsRange>> polyRows = new Dictionary<short, List<CoordsRange>>();

                byte[] RowsBytes = PackedObject.PackedPolyData[polyType];
                if (RowsBytes != null)
                {
                    // unpack!
                    int i = 0;
                    // Steps through 6-byte records, appending runs to their row's list in packed
                    // order; a type whose array is null gets no entry.
                    for (int a = 0; a < RowsBytes.Length; a += 2 + 2 + 2)
                    {
                        int cursor = a;
                        short yRow = BitConverter.ToInt16(RowsBytes, cursor); cursor += 2;
                        short xInit = BitConverter.ToInt16(RowsBytes, cursor); cursor += 2;
                        short xEnd = BitConverter.ToInt16(RowsBytes, cursor);

                        if (!polyRows.ContainsKey(yRow))
                            polyRows.Add(yRow, new List<CoordsRange>());

                        polyRows[yRow].Add(new CoordsRange(xInit, xEnd));

                        i++;
                    }

                    cell._SparceMatrix.InternalPolyMatrix.Add(polyType, polyRows);
                }


            }


            // copia le liste che elencano le linee ( i tracciati )
            foreach (PolygonType polyType in PackedObject.PackedLineData.Keys)
            {
                Dictionary<short, List<short>> lineRows = new Dictionary<short, List<short>>();

                // Same regrouping for 4-byte line records; a null array leaves the type out of the
                // line map.
                byte[] RowsBytes = PackedObject.PackedLineData[polyType];
                if (RowsBytes != null)
                {
                    // unpack!
                    for (int a = 0; a < RowsBytes.Length; a += 2 + 2)
                    {
                        int cursor = a;
                        short yRow = BitConverter.ToInt16(RowsBytes, cursor); cursor += 2;
                        short xCoord = BitConverter.ToInt16(RowsBytes, cursor);

                        if (!lineRows.ContainsKey(yRow))
                            lineRows.Add(yRow, new List<short>());

                        lineRows[yRow].Add(xCoord);
                    }

                    cell._SparceMatrix.InternalLineMatrix.Add(polyType, lineRows);
                }
            }

            return cell;
        }

        #endregion
    }
}
