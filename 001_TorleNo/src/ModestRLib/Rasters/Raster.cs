/*
 * Keeps a geographic grid of doubles in memory, indexed by row from the southern edge and by
 * column from the western edge, and builds its queries, statistics and new grids from that matrix.
 * Most public members first call EnsureLoaded, which lets a subclass fill the matrix lazily
 * through LoadVariable and records the load time. Coordinate lookups turn a longitude or latitude
 * into a cell index by dividing its offset from the south-west corner by the cell size in degrees.
 * Cell means, rescaling, masking, clipping and rule evaluation copy or resample the matrix and
 * wrap the result in an InMemoryRaster that inherits the source metadata. The grid can also be
 * packed to bytes and read back in the same field order, written to and read from ESRI ASCII
 * grids, read from CSV, and painted into an ARGB bitmap through a colour scale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MathUtils;
using MatrixUtils;
using ModestRLib.ColorUtils;
using TorleNo;

namespace ModestRLib.Rasters
{
    /// <summary>
    /// Base de los raster 2D. Los datos estan en internalDataMatrix[fila, columna]: la fila 0 es el borde sur (BottomCornerLat),
    /// la columna 0 el borde oeste (LeftCornerLong); cada celda mide CellSizeMinutes minutos de arco; NaN = sin dato.
    /// </summary>
    public abstract class Raster : IRaster2D
    {
        /// <summary>
        /// A null matrix means no data is loaded yet: IsLoaded then returns false and EnsureLoaded
        /// calls LoadVariable.
        /// </summary>
        protected double[,] internalDataMatrix;
        /// <summary>
        /// These flags are exposed read-only through the properties below and are set only from
        /// subclasses; AddToPack does not write them.
        /// </summary>
        protected bool _CalculatedFromMap;
        protected bool _AppliableOnAreas;
        protected bool _AppliableOnSamples;
        protected bool _ForceMinAcceptanceRangeToZero;

        /// <summary>
        /// Zero means no load has been stamped yet. LoadVariable stamps it, and EnsureLoaded stamps
        /// it when the matrix was present without a LoadVariable call.
        /// </summary>
        private long _LoadTimeTicks = 0;
        /// <summary>
        /// TopCornerLong and LeftCornerLong share this field, so setting either one moves the same
        /// western edge.
        /// </summary>
        private double _LeftCornerLong;

        protected Raster()
        {
            // New rasters default to ZValueType Other and the ESRI default no-data value until a
            // subclass or caller changes them.
            ZValueType = RasterZValueMeaning.Other;
            NoDataValue = ESRIASCMatrix.DEFAULT_NODATA_VALUE;
        }

        #region IBasicRaster
        public bool CalculatedFromMap { get { return _CalculatedFromMap; } }
        public bool AppliableOnAreas { get { return _AppliableOnAreas; } }
        public bool AppliableOnSamples { get { return _AppliableOnSamples; } }
        public bool ForceMinAcceptanceRangeToZero { get { return _ForceMinAcceptanceRangeToZero; } }

        public double CellSizeMinutes { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Type { get; set; }
        public int TypeID { get; set; }
        public string Units { get; set; }
        public double NoDataValue { get; set; }
        public RasterZValueMeaning ZValueType { get; set; }
        public double ZValue { get; set; }
        public object Tag { get; set; }

        public double TopCornerLat { get; set; }
        public double BottomCornerLat { get; set; }
        // TopCornerLong y LeftCornerLong son el mismo borde oeste
        public double TopCornerLong { get { return _LeftCornerLong; } set { _LeftCornerLong = value; } }
        public double LeftCornerLong { get { return _LeftCornerLong; } set { _LeftCornerLong = value; } }
        public double RightCornerLong { get; set; }

        public CoordsRectangle getBounds()
        {
            // The arguments go in the order left, right, up, down, the same order setBounds reads
            // back through Left, Right, Up and Down.
            return new CoordsRectangle(LeftCornerLong, RightCornerLong, TopCornerLat, BottomCornerLat);
        }

        public void setBounds(CoordsRectangle bounds)
        {
            LeftCornerLong = bounds.Left;
            RightCornerLong = bounds.Right;
            TopCornerLat = bounds.Up;
            BottomCornerLat = bounds.Down;
        }

        public virtual bool IsLoaded()
        {
            // The base test only checks whether the matrix exists.
            return internalDataMatrix != null;
        }

        public virtual void LoadVariable()
        {
            // The base version loads nothing. It only records the current time in ticks, which
            // GetLoadTimeTicks returns.
            _LoadTimeTicks = DateTime.Now.Ticks;
        }

        public virtual void LoadVariable(MapMacroOperationList operationList)
        {
            // The base class ignores the macro operation list and falls back to the parameterless
            // overload.
            LoadVariable();
        }

        public virtual void FreeMem()
        {
        }

        public long GetLoadTimeTicks()
        {
            return _LoadTimeTicks;
        }

        protected void EnsureLoaded()
        {
            // Loading happens only while the matrix is null, so repeated calls cost little once
            // the data is present.
            if (!IsLoaded()) LoadVariable();
            // Covers a matrix that was set without calling LoadVariable, so GetLoadTimeTicks still
            // reports a non-zero time after the first use.
            if (_LoadTimeTicks == 0) _LoadTimeTicks = DateTime.Now.Ticks;
        }

        public double MaxValue
        {
            get
            {
                // Starting at NaN makes the first valid value win without a comparison. A raster
                // with no valid cells yields NaN. Each read rescans the whole matrix.
                double max = double.NaN;
                foreach (double v in EnumValidValues())
                    if (double.IsNaN(max) || v > max) max = v;
                return max;
            }
        }

        public double MinValue
        {
            get
            {
                // Works like MaxValue: it returns NaN when there are no valid cells and scans the
                // full matrix on each read.
                double min = double.NaN;
                foreach (double v in EnumValidValues())
                    if (double.IsNaN(min) || v < min) min = v;
                return min;
            }
        }

        private IEnumerable<double> EnumValidValues()
        {
            // This is a lazy iterator, so loading happens on the first MoveNext rather than when
            // the method is called.
            EnsureLoaded();
            if (internalDataMatrix == null) yield break;
            // A foreach over a 2D array walks row by row, from south to north, and from west to
            // east within each row.
            foreach (double v in internalDataMatrix)
                if (!double.IsNaN(v)) yield return v;
        }

        public override string ToString()
        {
            return Name;
        }

        public virtual long CountNonNullValues()
        {
            // Only NaN counts as null here; a cell that equals NoDataValue but is not NaN is
            // counted as valid.
            return EnumValidValues().LongCount();
        }

        public void AddToPack(List<byte> listaBytes)
        {
            // Fields are written in a fixed order that ReadFromPack reads back one by one, so any
            // field added, removed or reordered here needs the same change there. Null strings are
            // written as empty strings and come back as "" rather than null.
            EnsureLoaded();
            PackHelper.AddStringToPack(listaBytes, Name ?? "");
            PackHelper.AddStringToPack(listaBytes, Description ?? "");
            PackHelper.AddStringToPack(listaBytes, Type ?? "");
            PackHelper.AddIntToPack(listaBytes, TypeID);
            PackHelper.AddStringToPack(listaBytes, ShortName ?? "");
            PackHelper.AddStringToPack(listaBytes, Units ?? "");
            PackHelper.AddDoubleToPack(listaBytes, LeftCornerLong);
            PackHelper.AddDoubleToPack(listaBytes, RightCornerLong);
            PackHelper.AddDoubleToPack(listaBytes, TopCornerLat);
            PackHelper.AddDoubleToPack(listaBytes, BottomCornerLat);
            PackHelper.AddDoubleToPack(listaBytes, CellSizeMinutes);
            PackHelper.AddDoubleToPack(listaBytes, NoDataValue);
            PackHelper.AddDoubleToPack(listaBytes, ZValue);
            PackHelper.AddIntToPack(listaBytes, ZValueMeaningToInt(ZValueType));
            // Tag and the four flag fields are not written, so a pack and read cycle does not keep
            // them.
            PackHelper.AddDoubleArrayToPack(listaBytes, internalDataMatrix);
        }

        public byte[] Pack()
        {
            List<byte> listaBytes = new List<byte>();
            AddToPack(listaBytes);
            return listaBytes.ToArray();
        }

        // Lee lo escrito por AddToPack
        internal static IRaster2D ReadFromPack(byte[] data, ref int index)
        {
            // Each read moves index past its field, so this sequence must mirror AddToPack
            // exactly. Afterwards index sits just past the matrix, and the caller can go on
            // reading whatever follows in the buffer.
            string name = PackHelper.ReadString(data, ref index);
            string description = PackHelper.ReadString(data, ref index);
            string type = PackHelper.ReadString(data, ref index);
            int typeID = PackHelper.ReadInt(data, ref index);
            string shortName = PackHelper.ReadString(data, ref index);
            string units = PackHelper.ReadString(data, ref index);
            double left = PackHelper.ReadDouble(data, ref index);
            double right = PackHelper.ReadDouble(data, ref index);
            double up = PackHelper.ReadDouble(data, ref index);
            double down = PackHelper.ReadDouble(data, ref index);
            double cell = PackHelper.ReadDouble(data, ref index);
            double nodata = PackHelper.ReadDouble(data, ref index);
            double z = PackHelper.ReadDouble(data, ref index);
            // Unknown integers fall back to Other through IntToZValueMeaning.
            RasterZValueMeaning zType = IntToZValueMeaning(PackHelper.ReadInt(data, ref index));
            double[,] matrix = PackHelper.ReadDoubleArray(data, ref index);
            // The result is always an InMemoryRaster, whatever subclass was packed. Description,
            // TypeID, ShortName and Units are not constructor arguments, so they are set
            // afterwards.
            InMemoryRaster r = new InMemoryRaster(name, type, matrix, new CoordsRectangle(left, right, up, down), cell, nodata, true, zType, z);
            r.Description = description;
            r.TypeID = typeID;
            r.ShortName = shortName;
            r.Units = units;
            return r;
        }

        public bool IsRaster2D()
        {
            return true;
        }

        public bool IsRaster3D()
        {
            return false;
        }
        #endregion

        #region valores
        private int RowCount
        {
            get
            {
                // With a matrix the count is exact; without one it is derived from the bounds.
                if (internalDataMatrix != null) return internalDataMatrix.GetLength(0);
                // Rounding to six decimals before taking the ceiling stops floating-point noise
                // from adding a row. For example, 10 degrees at 5-minute cells gives 600/5 = 120,
                // and a computed 120.0000001 still becomes 120, while 120.4 becomes 121.
                return (int)Math.Ceiling(Math.Round((TopCornerLat - BottomCornerLat) * 60.0 / CellSizeMinutes, 6));
            }
        }

        private int ColCount
        {
            get
            {
                if (internalDataMatrix != null) return internalDataMatrix.GetLength(1);
                // Same derivation as RowCount, applied to the longitude span.
                return (int)Math.Ceiling(Math.Round((RightCornerLong - LeftCornerLong) * 60.0 / CellSizeMinutes, 6));
            }
        }

        /// <summary>
        /// Posicion (X = fila, Y = columna) de la celda que contiene el punto; (-1,-1) fuera del raster.
        /// </summary>
        public virtual Point getInternalPosAtCoords(double longitude, double latitude)
        {
            // X holds the row and Y the column, the reverse of the usual convention where x is
            // longitude.
            Point notfound = new Point(-1, -1);
            if (double.IsNaN(longitude) || double.IsNaN(latitude)) return notfound;
            // Both edges are inclusive, so points on the east or north border are accepted and
            // adjusted below.
            if (longitude < LeftCornerLong || longitude > RightCornerLong) return notfound;
            if (latitude < BottomCornerLat || latitude > TopCornerLat) return notfound;
            // Example: with LeftCornerLong 0 and 30-minute cells, longitude 1.2 gives 1.2*60/30 =
            // 2.4, which floors to 2. Rounding to nine decimals first keeps a value like
            // 2.9999999999 from falling one cell short at an exact boundary.
            int col = (int)Math.Floor(Math.Round((longitude - LeftCornerLong) * 60.0 / CellSizeMinutes, 9));
            int row = (int)Math.Floor(Math.Round((latitude - BottomCornerLat) * 60.0 / CellSizeMinutes, 9));
            int rows = RowCount, cols = ColCount;
            // A point exactly on the north or east edge produces an index one past the last cell,
            // so it is moved into the last row or column.
            if (row == rows) row--;
            if (col == cols) col--;
            if (row < 0 || col < 0 || row >= rows || col >= cols) return notfound;
            return new Point(row, col);
        }

        public virtual double getValueAtCoords(double longitude, double latitude)
        {
            // The result is NaN both outside the bounds and on cells without data, so callers
            // cannot tell the two cases apart.
            EnsureLoaded();
            if (internalDataMatrix == null) return double.NaN;
            Point p = getInternalPosAtCoords(longitude, latitude);
            if (p.X < 0 || p.Y < 0) return double.NaN;
            return internalDataMatrix[p.X, p.Y];
        }

        /// <summary>
        /// Media de los valores no nulos de las celdas del raster cuyo centro cae en la celda pedida
        /// (o el valor en el centro de la celda pedida si es menor que las del raster).
        /// </summary>
        public virtual double getMeanValueForCell(double longitudeLeft, double latitudeTop, double cellsizeMinutes)
        {
            // The requested cell spans size degrees east from longitudeLeft and size degrees south
            // from latitudeTop.
            if (internalDataMatrix == null) return double.NaN;
            double size = cellsizeMinutes / 60.0;
            double cs = CellSizeMinutes / 60.0;
            // c0 is the first column whose centre, Left + (c + 0.5)·cs, lies at or east of
            // longitudeLeft; c1 is the last column whose centre lies west of the requested east
            // edge. Example: with 5-minute cells and a 15-minute request at LeftCornerLong, c0 =
            // ceil(-0.5) = 0 and c1 = ceil(2.5) - 1 = 2, so three columns are averaged.
            int c0 = (int)Math.Ceiling(Math.Round((longitudeLeft - LeftCornerLong) / cs - 0.5, 9));
            int c1 = (int)Math.Ceiling(Math.Round((longitudeLeft + size - LeftCornerLong) / cs - 0.5, 9)) - 1;
            // Rows use the same centre test: r0 comes from the requested south edge, latitudeTop -
            // size, and r1 from latitudeTop.
            int r0 = (int)Math.Ceiling(Math.Round((latitudeTop - size - BottomCornerLat) / cs - 0.5, 9));
            int r1 = (int)Math.Ceiling(Math.Round((latitudeTop - BottomCornerLat) / cs - 0.5, 9)) - 1;
            // Clamping keeps the window inside the grid when a request overhangs the raster.
            c0 = Math.Max(c0, 0); r0 = Math.Max(r0, 0);
            c1 = Math.Min(c1, ColCount - 1); r1 = Math.Min(r1, RowCount - 1);
            // No centre falls inside when the request is smaller than the raster cells or lies
            // outside the grid. For example, 1-degree cells and a 15-minute request at the west
            // edge give c0 = 0 and c1 = ceil(-0.25) - 1 = -1, so the value at the requested cell's
            // centre is used instead.
            if (c1 < c0 || r1 < r0)
                return getValueAtCoords(longitudeLeft + size / 2, latitudeTop - size / 2);
            double sum = 0;
            int n = 0;
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    double v = internalDataMatrix[r, c];
                    if (double.IsNaN(v)) continue;
                    sum += v;
                    n++;
                }
            // NaN cells are left out of both the sum and the count, and a window holding only NaN
            // returns NaN.
            return n == 0 ? double.NaN : sum / n;
        }

        public virtual double getMeanValueForCellMinutes(int longitudeMinutesLeft, int latitudeMinutesTop, double cellsizeMinutes)
        {
            // CoordsUtils converts the integer minute positions to degrees before the mean is
            // taken.
            return getMeanValueForCell(CoordsUtils.LinearMinuteToCoord(longitudeMinutesLeft, CoordType.Longitude),
                CoordsUtils.LinearMinuteToCoord(latitudeMinutesTop, CoordType.Latitude), cellsizeMinutes);
        }

        public StatsSummaryRecord getStats()
        {
            // The cell counts are required by the GetAllValues signature but are discarded;
            // statistics are computed on the valid values only.
            int numValid, numNull;
            return EstadisticosCalc.Estadisticos(GetAllValues(out numValid, out numNull, true));
        }

        public List<double> GetAllValues(out int numValidcells, out int numNullCells, bool excludeNAN = true)
        {
            EnsureLoaded();
            List<double> result = new List<double>();
            numValidcells = 0;
            numNullCells = 0;
            if (internalDataMatrix == null) return result;
            // Each NaN increments numNullCells. When excludeNAN is false it is also added to the
            // list, so the list length then equals the total cell count.
            foreach (double v in internalDataMatrix)
            {
                if (double.IsNaN(v))
                {
                    numNullCells++;
                    if (excludeNAN) continue;
                }
                else numValidcells++;
                result.Add(v);
            }
            return result;
        }

        public double[,] GetDataMatrixCopy()
        {
            EnsureLoaded();
            // Clone returns an independent array of doubles, so callers can change it without
            // affecting this raster. The result is null when no data could be loaded.
            return internalDataMatrix == null ? null : (double[,])internalDataMatrix.Clone();
        }

        public ModifiableRaster GetModifiableVariableAmbiental()
        {
            return new ModifiableRaster(this);
        }

        public byte[,] GetByteMaskFromRaster(bool exportZeroToOne)
        {
            EnsureLoaded();
            // A cell gets 1 when it is not NaN and is either non-zero or exportZeroToOne is set.
            // NaN cells stay 0, and so do zeros by default.
            int rows = internalDataMatrix.GetLength(0), cols = internalDataMatrix.GetLength(1);
            byte[,] mask = new byte[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    double v = internalDataMatrix[r, c];
                    if (!double.IsNaN(v) && (v != 0 || exportZeroToOne)) mask[r, c] = 1;
                }
            return mask;
        }

        public BinaryMatrix GetBitMaskFromRaster(bool exportZeroToOne)
        {
            EnsureLoaded();
            // BinaryMatrix.FromDataMatrix performs the conversion, including how zeros are
            // treated.
            return BinaryMatrix.FromDataMatrix(internalDataMatrix, exportZeroToOne);
        }
        #endregion

        #region nuevos raster
        // Raster en memoria con los mismos metadatos y otra matriz (filas = latitud)
        private InMemoryRaster NewFromMatrix(string newName, double[,] data, CoordsRectangle bounds, double cellMinutes)
        {
            // Type, TypeID, ShortName, Units, NoDataValue and the Z settings are copied.
            // Description is not carried over, and the name is the one passed in.
            InMemoryRaster r = new InMemoryRaster(newName, Type, data, bounds, cellMinutes, NoDataValue, true, ZValueType, ZValue);
            r.TypeID = TypeID;
            r.ShortName = ShortName;
            r.Units = Units;
            return r;
        }

        /// <summary>
        /// These return cell centres in degrees; for example, column 0 of a 30-minute raster with
        /// LeftCornerLong 0 is centred at 0.25.
        /// </summary>
        private double CellCenterLong(int col) { return LeftCornerLong + (col + 0.5) * CellSizeMinutes / 60.0; }
        private double CellCenterLat(int row) { return BottomCornerLat + (row + 0.5) * CellSizeMinutes / 60.0; }

        public IRaster2D Rescale(double cellsizeMinutes, string newName, MatrixRescale.MatrixRescaleMode rescaleMode)
        {
            // Target dimensions use the same six-decimal rounding as RowCount and ColCount, so the
            // new grid can reach past the source's north and east edges. A 10-degree span at
            // 7-minute cells gives ceil(85.71) = 86 columns and a new east edge at 10.0333.
            EnsureLoaded();
            int rows = (int)Math.Ceiling(Math.Round((TopCornerLat - BottomCornerLat) * 60.0 / cellsizeMinutes, 6));
            int cols = (int)Math.Ceiling(Math.Round((RightCornerLong - LeftCornerLong) * 60.0 / cellsizeMinutes, 6));
            double size = cellsizeMinutes / 60.0;
            double[,] data = new double[rows, cols];
            // Rows are computed in parallel, and each iteration writes only its own row of data.
            Parallel.For(0, rows, r =>
            {
                // This is the top edge of target row r, since row 0 is the southern row.
                double latTop = BottomCornerLat + (r + 1) * size;
                for (int c = 0; c < cols; c++)
                {
                    double lonLeft = LeftCornerLong + c * size;
                    // Nearest takes the source value at the target cell's centre. Every other mode
                    // averages the source cells whose centres fall inside the target cell.
                    if (rescaleMode == MatrixRescale.MatrixRescaleMode.Nearest)
                        data[r, c] = getValueAtCoords(lonLeft + size / 2, latTop - size / 2);
                    else
                        data[r, c] = getMeanValueForCell(lonLeft, latTop, cellsizeMinutes);
                }
            });
            // The east and north edges come from the new cell counts, not from the source bounds.
            CoordsRectangle bounds = new CoordsRectangle(LeftCornerLong, LeftCornerLong + cols * size, BottomCornerLat + rows * size, BottomCornerLat);
            return NewFromMatrix(newName, data, bounds, cellsizeMinutes);
        }

        private IRaster2D Masked(World1x1MinBitMatrix MatrixMask, bool maskValueToReplace, double replaceValue, string newName)
        {
            // The copy leaves this raster unchanged, and GetDataMatrixCopy also makes sure the
            // data is loaded.
            double[,] data = GetDataMatrixCopy();
            int rows = data.GetLength(0), cols = data.GetLength(1);
            // Half a cell in degrees, computed as minutes / 60 / 2.
            double half = CellSizeMinutes / 120.0;
            Parallel.For(0, rows, r =>
            {
                double lat = CellCenterLat(r);
                for (int c = 0; c < cols; c++)
                {
                    // Each cell's footprint is tested with HasOneIn, and the cell is overwritten
                    // when the result equals maskValueToReplace.
                    if (MatrixMask.HasOneIn(new CoordsRectangle(CellCenterLong(c) - half, CellCenterLong(c) + half, lat + half, lat - half)) == maskValueToReplace)
                        data[r, c] = replaceValue;
                }
            });
            return NewFromMatrix(newName, data, getBounds(), CellSizeMinutes);
        }

        public IRaster2D GetMaskedVariable(World1x1MinBitMatrix MatrixMask, string newName)
        {
            // Cells whose footprint gives false from HasOneIn become NaN.
            return Masked(MatrixMask, false, double.NaN, newName);
        }

        public IRaster2D GetMaskedVariable(World1x1MinBitMatrix MatrixMask, double maskFalseValue, string newName)
        {
            // Same as above, but cells whose footprint gives false receive maskFalseValue instead
            // of NaN.
            return Masked(MatrixMask, false, maskFalseValue, newName);
        }

        public IRaster2D GetNMaskedVariable(World1x1MinBitMatrix MatrixMask, string newName)
        {
            // Cells whose footprint gives true from HasOneIn become NaN.
            return Masked(MatrixMask, true, double.NaN, newName);
        }

        public IRaster2D GetNMaskedVariable(World1x1MinBitMatrix MatrixMask, double maskTrueValue, string newName)
        {
            // Same as above, but cells whose footprint gives true receive maskTrueValue instead of
            // NaN.
            return Masked(MatrixMask, true, maskTrueValue, newName);
        }

        public bool CheckCanBeMergedWith(IRaster2D otherRaster, out string errMsg)
        {
            // Only the cell sizes and the north-west corners are passed to CheckCanBeMerged; the
            // extents are not.
            return RasterUtils.CheckCanBeMerged(CellSizeMinutes, LeftCornerLong, TopCornerLat,
                otherRaster.CellSizeMinutes, otherRaster.LeftCornerLong, otherRaster.TopCornerLat, out errMsg);
        }

        public IRaster2D MergedWith(IRaster2D otherRaster, string newName, MatrixListMerge.MatrixMergeMode mergeMode, MatrixListMerge.NaNPresentAction NaNAction)
        {
            return RasterUtils.MergeRasters(new List<IRaster2D> { this, otherRaster }, newName, mergeMode, NaNAction);
        }

        public IRaster2D ClipToRect(CoordsRectangle newBounds, string newName, bool checkExactClip = false)
        {
            EnsureLoaded();
            double cs = CellSizeMinutes / 60.0;
            // Lower edges use floor and upper edges use ceiling, so the clip widens to whole cells
            // that cover newBounds. Example: with 30-minute cells and LeftCornerLong 0, newBounds
            // from 1.2 to 2.1 gives columns 2 up to 5 (exclusive) and new edges at 1.0 and 2.5.
            int c0 = Math.Max(0, (int)Math.Floor(Math.Round((newBounds.Left - LeftCornerLong) / cs, 9)));
            int c1 = Math.Min(ColCount, (int)Math.Ceiling(Math.Round((newBounds.Right - LeftCornerLong) / cs, 9)));
            int r0 = Math.Max(0, (int)Math.Floor(Math.Round((newBounds.Down - BottomCornerLat) / cs, 9)));
            int r1 = Math.Min(RowCount, (int)Math.Ceiling(Math.Round((newBounds.Up - BottomCornerLat) / cs, 9)));
            // An area that does not overlap the raster yields null rather than an empty raster.
            if (c1 <= c0 || r1 <= r0) return null;
            // If the clip covers the whole grid and checkExactClip is set, this same instance is
            // returned rather than a copy.
            if (checkExactClip && c0 == 0 && r0 == 0 && c1 == ColCount && r1 == RowCount)
                return this;
            double[,] data = new double[r1 - r0, c1 - c0];
            for (int r = r0; r < r1; r++)
                for (int c = c0; c < c1; c++)
                    data[r - r0, c - c0] = internalDataMatrix[r, c];
            // The bounds are rebuilt from the cell indices so they line up exactly with the copied
            // cells.
            CoordsRectangle bounds = new CoordsRectangle(LeftCornerLong + c0 * cs, LeftCornerLong + c1 * cs,
                BottomCornerLat + r1 * cs, BottomCornerLat + r0 * cs);
            return NewFromMatrix(newName, data, bounds, CellSizeMinutes);
        }

        // Evalua una expresion (sintaxis de DataColumn.Expression, p.ej. "v > 3" o "IIF(v > 3, 1, 0)") en cada celda no nula
        private double[,] EvaluateRule(string rule, string varNameInRule, bool asFilter, ref TaskUtils.ExternCancelation externalCancel)
        {
            EnsureLoaded();
            double[,] data = GetDataMatrixCopy();
            int rows = data.GetLength(0), cols = data.GetLength(1);
            // A DataTable does the evaluation: it has one value column named after the rule
            // variable, plus a computed column whose Expression is the rule.
            DataTable table = new DataTable();
            table.Locale = CultureInfo.InvariantCulture;
            table.Columns.Add(varNameInRule, typeof(double));
            table.Columns.Add("__result", typeof(object), rule);
            // The table is refilled for each raster row, with one DataRow per column. Cancellation
            // is checked once per raster row, and a cancel returns null and discards the partial
            // result.
            for (int r = 0; r < rows; r++)
            {
                if (externalCancel != null && externalCancel.Cancel) return null;
                table.Rows.Clear();
                for (int c = 0; c < cols; c++)
                    table.Rows.Add(double.IsNaN(data[r, c]) ? (object)DBNull.Value : data[r, c]);
                for (int c = 0; c < cols; c++)
                {
                    // Cells without data are skipped and stay NaN, whatever the rule yields for
                    // null.
                    if (double.IsNaN(data[r, c])) continue;
                    object res = table.Rows[c]["__result"];
                    if (asFilter)
                    {
                        // As a filter, a cell keeps its original value only when the rule gives
                        // boolean true. False, null or any non-boolean result sets it to NaN.
                        if (!(res is bool) || !(bool)res) data[r, c] = double.NaN;
                    }
                    else
                    {
                        data[r, c] = (res == null || res is DBNull) ? double.NaN : Convert.ToDouble(res, CultureInfo.InvariantCulture);
                    }
                }
            }
            return data;
        }

        public IRaster2D Filter(string rule, string varNameInRule, ref TaskUtils.ExternCancelation externalCancel)
        {
            // A null from EvaluateRule means the operation was cancelled, and it is passed on as
            // null.
            double[,] data = EvaluateRule(rule, varNameInRule, true, ref externalCancel);
            if (data == null) return null;
            return NewFromMatrix(Name + " filtered", data, getBounds(), CellSizeMinutes);
        }

        public IRaster2D TransformValues(string IIFrule, string varNameInRule, ref TaskUtils.ExternCancelation externalCancel)
        {
            // For example, the rule "IIF(v > 3, 1, 0)" with varNameInRule "v" turns 5 into 1 and 2
            // into 0, while NaN cells stay NaN.
            double[,] data = EvaluateRule(IIFrule, varNameInRule, false, ref externalCancel);
            if (data == null) return null;
            return NewFromMatrix(Name + " transformed", data, getBounds(), CellSizeMinutes);
        }

        // Solo para variables logicas (valor distinto de 0 = verdadero)
        public IRaster2D TransformValues(MatrixTransformValue.MatrixTransformValueOp operation, double value)
        {
            double[,] data = GetDataMatrixCopy();
            // The operand becomes a boolean the same way the cells do: any non-zero value counts
            // as true.
            bool b = value != 0;
            for (int r = 0; r < data.GetLength(0); r++)
                for (int c = 0; c < data.GetLength(1); c++)
                {
                    double v = data[r, c];
                    if (double.IsNaN(v)) continue;
                    bool a = v != 0;
                    // Not ignores value. Any operation other than And, Or and Not leaves the truth
                    // value as it is, but the cell is still normalised to 1 or 0.
                    switch (operation)
                    {
                        case MatrixTransformValue.MatrixTransformValueOp.And: a = a && b; break;
                        case MatrixTransformValue.MatrixTransformValueOp.Or: a = a || b; break;
                        case MatrixTransformValue.MatrixTransformValueOp.Not: a = !a; break;
                    }
                    // Non-NaN cells end up as exactly 1 or 0; for example, And with value 0 turns
                    // every valid cell into 0.
                    data[r, c] = a ? 1 : 0;
                }
            return NewFromMatrix(Name + " " + operation.ToString(), data, getBounds(), CellSizeMinutes);
        }
        #endregion

        #region ficheros
        public void SaveTo(string filename)
        {
            // A fresh status is used here, with no link to any outside cancellation.
            RasterClipExportingStatus status = new RasterClipExportingStatus();
            // Zeros are kept as values, and this raster's NoDataValue marks empty cells.
            SaveTo(filename, false, NoDataValue, ref status);
        }

        public void SaveTo(string filename, bool exportZeroasNoData, double NODATAValue, ref TaskUtils.ExternCancelation externCancel)
        {
            RasterClipExportingStatus status = new RasterClipExportingStatus();
            // A missing cancel object is replaced by a local one that nothing else can set.
            TaskUtils.ExternCancelation cancel = externCancel ?? new TaskUtils.ExternCancelation();
            status.Cancelraster = cancel;
            // The write runs on a separate task while this thread polls every 200 ms. A cancel
            // request is forwarded to the status through CancelTask once.
            Task save = Task.Factory.StartNew(() => SaveTo(filename, exportZeroasNoData, NODATAValue, ref status));
            while (!save.Wait(200))
            {
                if (cancel.Cancel && !status.Canceled) status.CancelTask();
            }
            if (save.Exception != null) throw save.Exception.InnerException;
        }

        // ESRI ASCII grid; NaN (y 0 si exportZeroasNoData) se escriben como NODATAValue
        public void SaveTo(string filename, bool exportZeroasNoData, double NODATAValue, ref RasterClipExportingStatus exportStatus)
        {
            EnsureLoaded();
            // A NaN marker is replaced by the ESRI default no-data value.
            if (double.IsNaN(NODATAValue)) NODATAValue = ESRIASCMatrix.DEFAULT_NODATA_VALUE;
            // The matrix is passed transposed, so it is indexed [column, row] instead of [row,
            // column].
            ESRIASCMatrix.SaveESRIRasterDataMatrix(MatrixCalculus.MatrixTranspose(internalDataMatrix), getBounds(), CellSizeMinutes,
                filename, ref exportStatus, exportZeroasNoData, NODATAValue);
        }

        public static IRaster2D LoadFromESRIASC(string file)
        {
            ESRIASCMatrix m = ESRIASCMatrix.ReadFromFile(file, false, false);
            // The file name without its extension becomes the raster name, and Type is left empty.
            string name = Path.GetFileNameWithoutExtension(file);
            return new InMemoryRaster(name, "", m.getMatrix(true), m.getBounds(), m.CellSizeMinutes, m.NODATA_value, true, RasterZValueMeaning.Other);
        }

        /// <summary>
        /// CSV con una fila por latitud (de norte a sur) y una columna por longitud (de oeste a este), como lo escribe
        /// ESRIASCMatrix.SaveESRIRasterAsCSV; la esquina superior izquierda y el tamaño de celda vienen en data,
        /// los bordes este y sur salen del tamaño de celda y del número de filas y columnas.
        /// </summary>
        public static IRaster2D LoadFromCSV(string file, EnvVarDataDBRecordData data, char decimalSep, char fieldDelim, bool firstRowHeaders, bool firstColumnHeaders)
        {
            NumberFormatInfo formato = new NumberFormatInfo();
            formato.NumberDecimalSeparator = decimalSep.ToString();
            // Blank lines are dropped before the header row is removed, so the first non-blank
            // line is the one treated as the header.
            List<string> lines = File.ReadAllLines(file).Where(l => l.Trim() != "").ToList();
            if (firstRowHeaders && lines.Count > 0) lines.RemoveAt(0);
            int rows = lines.Count;
            if (rows == 0) throw new Exception("Error: the CSV file has no data");
            List<double[]> values = new List<double[]>();
            foreach (string line in lines)
            {
                // Fields are split on the delimiter alone, and surrounding quotes are trimmed from
                // each field afterwards.
                IEnumerable<string> fields = line.Split(fieldDelim);
                if (firstColumnHeaders) fields = fields.Skip(1);
                values.Add(fields.Select(f =>
                {
                    string t = f.Trim().Trim('"');
                    double v;
                    // Empty or unparseable fields become NaN instead of failing the load.
                    // NumberStyles.Float accepts a sign, an exponent and the given decimal
                    // separator, but not thousands separators.
                    if (t == "" || !double.TryParse(t, NumberStyles.Float, formato, out v)) return double.NaN;
                    return v;
                }).ToArray());
            }
            // Shorter lines are padded with NaN up to the field count of the longest line.
            int cols = values.Max(v => v.Length);
            double[,] matrix = new double[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int c = 0; c < cols; c++)
                    matrix[rows - 1 - i, c] = c < values[i].Length ? values[i][c] : double.NaN;

            double cellMinutes = data.CellsizeMinutes;
            // A non-positive cell size is derived from the latitude span. For example, MaxLat 10,
            // MinLat 0 and 20 rows give 600/20 = 30 minutes.
            if (cellMinutes <= 0) cellMinutes = (data.MaxLat - data.MinLat) * 60.0 / rows;
            // Only MinLong and MaxLat anchor the grid, and the east and south edges are recomputed
            // from the counts. With 20 rows of 30 minutes and MaxLat 10, the south edge is 10 - 10
            // = 0.
            InMemoryRaster r = new InMemoryRaster(data.Name, data.Type, matrix,
                new CoordsRectangle(data.MinLong, data.MinLong + cols * cellMinutes / 60.0, data.MaxLat, data.MaxLat - rows * cellMinutes / 60.0), cellMinutes, data.NODataValue, true, data.ZValueType, data.ZValue);
            r.Description = data.Description;
            r.ShortName = data.ShortName;
            r.Units = data.Units;
            r.TypeID = data.TypeID;
            return r;
        }

        public static int ZValueMeaningToInt(RasterZValueMeaning meaning)
        {
            // AddToPack writes this plain enum integer.
            return (int)meaning;
        }

        public static RasterZValueMeaning IntToZValueMeaning(int value)
        {
            // Undefined integers map to Other instead of producing an out-of-range enum value.
            if (!Enum.IsDefined(typeof(RasterZValueMeaning), value)) return RasterZValueMeaning.Other;
            return (RasterZValueMeaning)value;
        }
        #endregion

        #region plantilla de imagen
        public RasterVariableTemplate GetRasterTemplate(int colorTransparency, CoordsRectangle mapArea,
            Size imageSize, ColorScale.Style colorScaleStyle, bool useLogScale)
        {
            // Passing float.MaxValue and float.MinValue as limits means the clamping below bounds
            // the shown range only by the raster's own minimum and maximum.
            return GetRasterTemplate(colorTransparency, mapArea, imageSize, colorScaleStyle, useLogScale, float.MaxValue, float.MinValue);
        }

        /// <summary>
        /// Imagen de la parte del raster dentro de mapArea (con la escala de color del estilo dado), con alfa colorTransparency;
        /// los valores fuera de [MinShowValue, MaxShowValue] quedan transparentes. RasterImage es null si no hay nada que pintar.
        /// </summary>
        public RasterVariableTemplate GetRasterTemplate(int colorTransparency, CoordsRectangle mapArea,
            Size imageSize, ColorScale.Style colorScaleStyle, bool useLogScale, float MaxShowValue,
            float MinShowValue)
        {
            EnsureLoaded();
            // With a log scale, non-positive extremes become 0; values from -5 to 100 give a scale
            // from 0 to 2.
            double min = MinValue, max = MaxValue;
            if (useLogScale)
            {
                min = min > 0 ? Math.Log10(min) : 0;
                max = max > 0 ? Math.Log10(max) : 0;
            }
            // An all-NaN raster falls back to the range [0, 1]. A constant raster, say 5
            // everywhere, gets [5, 6] so the scale has non-zero width.
            if (double.IsNaN(min)) { min = 0; max = 1; }
            if (max <= min) max = min + 1;
            ColorScale scale = new ColorScale((float)min, (float)max, colorScaleStyle);
            // The display limits are clamped to lie inside the scale's range.
            scale.MaxLimitToShow = Math.Min(MaxShowValue, (float)max);
            scale.MinLimitToShow = Math.Max(MinShowValue, (float)min);

            CoordsRectangle inter = null;
            // The image covers only the intersection of mapArea with the raster bounds. Degenerate
            // sizes or no overlap produce a template with a null image that still carries the
            // colour scale.
            if (mapArea != null && imageSize.Width > 0 && imageSize.Height > 0 && mapArea.Width > 0 && mapArea.Height > 0)
            {
                double left = Math.Max(mapArea.Left, LeftCornerLong), right = Math.Min(mapArea.Right, RightCornerLong);
                double up = Math.Min(mapArea.Up, TopCornerLat), down = Math.Max(mapArea.Down, BottomCornerLat);
                if (right > left && up > down) inter = new CoordsRectangle(left, right, up, down);
            }
            if (inter == null || internalDataMatrix == null)
            {
                RasterVariableTemplate empty = new RasterVariableTemplate(this, null, useLogScale, colorTransparency);
                empty.RasterColorScale = scale;
                return empty;
            }

            // Image size is proportional to the part of the map that is covered: 800 pixels across
            // a 20-degree map with a 5-degree intersection gives 200 pixels. Each side is at least
            // one pixel.
            int width = Math.Max(1, (int)Math.Round(imageSize.Width * inter.Width / mapArea.Width));
            int height = Math.Max(1, (int)Math.Round(imageSize.Height * inter.Height / mapArea.Height));
            // Alpha is clamped to the 0-255 range that Color.FromArgb accepts.
            int alpha = Math.Max(0, Math.Min(255, colorTransparency));
            // Pixels left at 0 are fully transparent. This is the result for NaN cells,
            // non-positive values under a log scale, and empty colours from the scale.
            int[] pixels = new int[width * height];
            Parallel.For(0, height, y =>
            {
                // Rows are sampled at pixel centres from the north downward, because bitmap row 0
                // is the top row.
                double lat = inter.Up - (y + 0.5) * inter.Height / height;
                for (int x = 0; x < width; x++)
                {
                    double lon = inter.Left + (x + 0.5) * inter.Width / width;
                    double v = getValueAtCoords(lon, lat);
                    if (double.IsNaN(v)) continue;
                    if (useLogScale)
                    {
                        if (v <= 0) continue;
                        v = Math.Log10(v);
                    }
                    Color col = scale.GetColorScale((float)v);
                    // An empty colour from the scale leaves the pixel transparent.
                    if (col.IsEmpty) continue;
                    pixels[y * width + x] = Color.FromArgb(alpha, col).ToArgb();
                }
            });
            Bitmap image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bd = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Rows are copied one at a time because the bitmap stride may be larger than width * 4
            // bytes.
            for (int y = 0; y < height; y++)
                Marshal.Copy(pixels, y * width, bd.Scan0 + y * bd.Stride, width);
            image.UnlockBits(bd);

            RasterVariableTemplate result = new RasterVariableTemplate(this, image, useLogScale, colorTransparency);
            // MapBounds is set to the intersection rather than mapArea, so the image belongs over
            // that rectangle.
            result.MapBounds = inter;
            result.RasterColorScale = scale;
            return result;
        }
        #endregion
    }
}
