/*
 * Holds a geographic grid of two-dimensional vectors, one per cell. After the constructor sizes
 * the grid, a generator fills it through SetAngulos, SetXAbsoluteRange, SetYAbsoluteRange and
 * SetMatrixValue; Pack and UnPack store and restore it field by field. Vectors are binned into a
 * square grid laid over the polar plane between the absolute X/Y ranges. Those bins give presence,
 * probability and density matrices and, through a mask, lead back to geographic cells. Drawing
 * methods put points, bins and one axis per variable on a white canvas with equal X and Y scale.
 * Save2DEnvLayerReport writes the ASC rasters, CSVs and JPEGs chosen in the report options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorleNo;
using MathUtils;
using ModestRLib.ColorUtils;
using ModestRLib.EnvLayers;
using ModestRLib.EnvLayer3D;
using ModestRLib.EnvOverlapCalc;
using ModestRLib.Geometry;
using ModestRLib.Rasters;

namespace ModestRLib.EnvLayer2D
{
    /// <summary>
    /// Capa ambiental compuesta 2D (CEL): matriz geográfica (filas = latitud desde el sur, columnas = longitud desde el oeste)
    /// de vectores polares (PointD, null = sin datos) obtenidos por GeneradorCapaPolar2D a partir de las variables ambientales
    /// estandarizadas. El plano polar está acotado por los rangos absolutos X/Y; las matrices del plano polar (presencia,
    /// probabilidad, densidad) se indexan [i = celda en X, j = celda en Y].
    /// </summary>
    public class EnvironmentalPolarMatrix2D : IEnvironmentalLayer
    {
        /// <summary>
        /// Pack writes this first and UnPack rejects any other value, so a change to the packed
        /// layout needs a new number.
        /// </summary>
        private const int CLASSVERSION = 1;
        /// <summary>tamaño de la rejilla polar usada para densidades cuando el llamador no da otro</summary>
        public const int DEFAULTPOLARGRIDSIZE = 100;

        /// <summary>
        /// On first read, the Name getter replaces an empty or whitespace name with a GUID-based
        /// one.
        /// </summary>
        private string name;
        private string description;
        /// <summary>
        /// Indexed [row, col]: row counts cells north from bounds.Down and col counts cells east
        /// from bounds.Left; null marks a cell without data.
        /// </summary>
        private PointD[,] internalData;
        private CoordsRectangle bounds;
        private double cellDegrees;
        /// <summary>
        /// Axis angles in degrees, one per variable; used only to draw the axes and to pack them.
        /// </summary>
        private List<double> angulos = new List<double>();
        /// <summary>
        /// Bounds of the polar plane, from which every polar bin and drawing scale is derived. They
        /// stay at -1..1 until the generator sets them.
        /// </summary>
        private double minAbsX = -1, maxAbsX = 1, minAbsY = -1, maxAbsY = 1;
        /// <summary>
        /// Current variable names in the order the constructor received them, which is also the
        /// order of MinMaxVarsList and of the values passed to standardisation.
        /// </summary>
        private List<string> UsedVarList = new List<string>();
        /// <summary>
        /// Maps current to original variable names. setDefaultVarCurrentToOriginal builds it as
        /// identity; UnPack rebuilds it from the packed originals.
        /// </summary>
        private Dictionary<string, string> VarCurrentToOriginal;
        private List<NumericRangeD> MinMaxVarsList = new List<NumericRangeD>();
        private NumericRangeD rangoEstandarizacion = new NumericRangeD(1, 2);
        private bool _OnTheFlyCEL = false;

        /// <summary>
        /// Only UnPack uses this, and it then sets every field from the packed bytes.
        /// </summary>
        private EnvironmentalPolarMatrix2D()
        {
        }

        public EnvironmentalPolarMatrix2D(List<IRaster2D> variablesAmbientales, List<NumericRangeD> MinMaxVarsList, double degreesCellSize,
                                          CoordsRectangle VarsRange, NumericRangeD rangoEstandarizacion)
        {
            // An empty variable list or a non-positive cell size throws before any field is set.
            if (variablesAmbientales == null || variablesAmbientales.Count == 0) throw new Exception("Cannot create EnvironmentalPolarMatrix2D from a void list of variables");
            if (degreesCellSize <= 0) throw new Exception("Cannot create EnvironmentalPolarMatrix2D: invalid cell size");
            this.UsedVarList = variablesAmbientales.Select(v => v.Name).ToList();
            // The ranges are copied into new objects, so later changes by the caller do not reach
            // the layer.
            this.MinMaxVarsList = MinMaxVarsList.Select(r => new NumericRangeD(r.Min, r.Max)).ToList();
            this.rangoEstandarizacion = new NumericRangeD(rangoEstandarizacion.Min, rangoEstandarizacion.Max);
            this.cellDegrees = degreesCellSize;
            this.bounds = new CoordsRectangle(VarsRange.Left, VarsRange.Right, VarsRange.Up, VarsRange.Down);
            // same stepping as GeneradorCapaPolar2D, so that every (row, col) it writes exists
            int rows = CountSteps(bounds.Down, bounds.Up, degreesCellSize);
            int cols = CountSteps(bounds.Left, bounds.Right, degreesCellSize);
            internalData = new PointD[rows, cols];
            setDefaultVarCurrentToOriginal();
        }

        /// <summary>
        /// Counts cell centres from from + step/2 while the centre, rounded to 7 decimals, stays
        /// below to; the rounding stops a centre that drifts just under an exact edge from
        /// counting. E.g. 0 to 1 by 0.25 gives centres 0.125 to 0.875, so 4 cells; 0 to 1 by 0.4
        /// gives 0.2 and 0.6, then 1.0 is not below 1, so 2 cells that cover 0 to 0.8.
        /// </summary>
        static int CountSteps(double from, double to, double step)
        {
            int n = 0;
            for (double v = from + step / 2; Math.Round(v, 7) < to; v += step) n++;
            return n;
        }

        #region IEnvironmentalLayer

        public string Name
        {
            get
            {
                // The generated name is stored, so later reads return the same one.
                if (String.IsNullOrWhiteSpace(name))
                {
                    name = "Layer2D_" + Guid.NewGuid().ToString();
                }
                return name;
            }
            set { name = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public EnvLayerType LayerType { get { return EnvLayerType.Layer2D; } }

        public bool OnTheFlyCEL
        {
            get { return _OnTheFlyCEL; }
            set { _OnTheFlyCEL = value; }
        }

        public bool IsEqualTo(IEnvironmentalLayer otherlayer)
        {
            // Layers match by type and name only; their data are not compared.
            if (otherlayer == null) return false;
            if (otherlayer.LayerType != this.LayerType) return false;
            if (otherlayer.Name != this.Name) return false;
            return true;
        }

        public EnvironmentalPolarMatrix2D As2DLayer()
        {
            return this;
        }

        public EnvironmentalPolarMatrix3D As3DLayer()
        {
            throw new Exception("this is not an EnvironmentalPolarMatrix3D");
        }

        public int RowCount { get { return internalData.GetLength(0); } }
        public int ColCount { get { return internalData.GetLength(1); } }

        public double CellSizeMinutes { get { return cellDegrees * 60.0; } }

        public CoordsRectangle GetCoordsRectangle()
        {
            return new CoordsRectangle(bounds.Left, bounds.Right, bounds.Up, bounds.Down);
        }

        /// <summary>
        /// Posición en la matriz de la celda que contiene el punto: X = fila (latitud), Y = columna (longitud);
        /// (-1,-1) fuera de la capa. Es la posición que espera GetMatrixValue.
        /// </summary>
        public Point getMatrixPosForCoords(double longitude, double latitude)
        {
            if (double.IsNaN(longitude) || double.IsNaN(latitude)) return new Point(-1, -1);
            // Floor maps a point to the cell whose lower-left corner is at or below it. E.g. Left
            // 0, Right 1, cell 0.5 and 2 columns: longitude 0.7 gives col 1. Longitude 1.0 gives
            // 2, which moves back to 1 because it lies on the right edge; 1.2 also gives 2 but is
            // rejected.
            int col = (int)Math.Floor((longitude - bounds.Left) / cellDegrees);
            int row = (int)Math.Floor((latitude - bounds.Down) / cellDegrees);
            if (col == ColCount && longitude <= bounds.Right) col = ColCount - 1;
            if (row == RowCount && latitude <= bounds.Up) row = RowCount - 1;
            if (col < 0 || row < 0 || col >= ColCount || row >= RowCount) return new Point(-1, -1);
            // X carries the row and Y the column, the order that GetMatrixValue and
            // getValueAtCoords read.
            return new Point(row, col);
        }

        public PointD GetMatrixValue(int X, int Y)
        {
            // Out-of-range positions give null, the same as a cell without data.
            if (X < 0 || Y < 0 || X >= RowCount || Y >= ColCount) return null;
            return internalData[X, Y];
        }

        public double MinAbsoluteXValue { get { return minAbsX; } }
        public double MaxAbsoluteXValue { get { return maxAbsX; } }
        public double MinAbsoluteYValue { get { return minAbsY; } }
        public double MaxAbsoluteYValue { get { return maxAbsY; } }

        public List<string> getUsedVarList()
        {
            return this.UsedVarList;
        }

        public List<string> getOriginalVarList()
        {
            // A used name missing from the map throws from the dictionary indexer.
            if (this.VarCurrentToOriginal == null) throw new Exception("Error EnvironmentalPolarMatrix.getOriginalVarList: VarCurrentToOriginal has not been set");
            return this.UsedVarList.Select(op => VarCurrentToOriginal[op]).ToList();
        }

        public List<string> getShortOriginalVarList()
        {
            // Keeps at most the first 6 characters; shorter names stay whole.
            return getOriginalVarList().Select(op => op.Substring(0, Math.Min(6, op.Length))).ToList();
        }

        public void setDefaultVarCurrentToOriginal()
        {
            VarCurrentToOriginal = new Dictionary<string, string>();
            foreach (string v in UsedVarList)
            {
                // A duplicated current name is added once, mapped to itself.
                if (!VarCurrentToOriginal.ContainsKey(v)) VarCurrentToOriginal.Add(v, v);
            }
        }

        public bool CheckAllVarsExist(ModestREnvDataDB listaVariables, out List<string> MissingVars)
        {
            HashSet<string> names = listaVariables.getVariableNamesList();
            // A missing or empty map is rebuilt as identity first, so the originals then equal the
            // current names.
            if (VarCurrentToOriginal == null || VarCurrentToOriginal.Count == 0) setDefaultVarCurrentToOriginal();
            // Missing names keep UsedVarList order; an empty result makes the method return true.
            MissingVars = getOriginalVarList().Where(v => !names.Contains(v)).ToList();
            return MissingVars.Count == 0;
        }

        /// <summary>
        /// Exporta la capa a un fichero de base de datos de capas ambientales (se crea si no existe) con el nombre dado.
        /// </summary>
        public void ExportToFile(string filename, string layername, MapProperties mapProperties)
        {
            ModestREnvLayerDB db = new ModestREnvLayerDB(filename, true);
            string oldName = this.name;
            try
            {
                // The name field is swapped for the insert so the stored layer carries layername.
                // Finally restores the old value even when the insert throws.
                this.name = layername;
                db.InsertEnvLayer(this);
            }
            finally
            {
                this.name = oldName;
            }
        }

        public bool SaveReport(string folder, string prefix, List<string> VarLabelsForScale, EnvLayerReportOptions reportOptions,
                               ref RasterClipExportingStatus exportingStatus, out Exception err)
        {
            return Save2DEnvLayerReport(folder, prefix, VarLabelsForScale, reportOptions, null, ref exportingStatus, out err);
        }

        #endregion

        #region Construcción (GeneradorCapaPolar2D)

        public void SetAngulos(List<double> angulos)
        {
            // Stores a copy, so later changes to the caller's list do not affect the axes.
            this.angulos = angulos.ToList();
        }

        public void SetXAbsoluteRange(double min, double max)
        {
            minAbsX = min; maxAbsX = max;
        }

        public void SetYAbsoluteRange(double min, double max)
        {
            minAbsY = min; maxAbsY = max;
        }

        public void SetMatrixValue(int row, int col, PointD value)
        {
            // There is no range check beyond the array's own, so an index outside the
            // constructor's grid throws.
            internalData[row, col] = value;
        }

        #endregion

        #region Acceso a datos

        public PointD[,] GetVectorMatrix()
        {
            // Returns the layer's own array, not a copy; writing into it changes the layer.
            return internalData;
        }

        public PointD getValueAtCoords(double longitude, double latitude)
        {
            Point p = getMatrixPosForCoords(longitude, latitude);
            if (p.X < 0) return null;
            return internalData[p.X, p.Y];
        }

        /// <summary>centro geográfico (x = longitud, y = latitud) de una celda</summary>
        internal PointD GetCellCenter(int row, int col)
        {
            // E.g. Left -10, Down 30 and cell 0.5: row 2, col 3 has its centre at (-8.25, 31.25).
            return new PointD(bounds.Left + (col + 0.5) * cellDegrees, bounds.Down + (row + 0.5) * cellDegrees);
        }

        /// <summary>
        /// Estandariza y proyecta un juego de valores de las variables (clave = nombre original o actual de la variable) igual
        /// que GeneradorCapaPolar2D. Devuelve null si falta alguna variable, hay NaN o un valor está fuera del rango de la capa.
        /// </summary>
        public PointD ProjectValuesInPolarSpace(Dictionary<string, double> varValues)
        {
            if (varValues == null) return null;
            double[] valores = new double[UsedVarList.Count];
            for (int i = 0; i < UsedVarList.Count; i++)
            {
                string used = UsedVarList[i];
                // Each value is looked up by original name first, then by current name. The array
                // keeps UsedVarList order, which matches MinMaxVarsList.
                string orig = (VarCurrentToOriginal != null && VarCurrentToOriginal.ContainsKey(used)) ? VarCurrentToOriginal[used] : used;
                double v;
                if (!varValues.TryGetValue(orig, out v) && !varValues.TryGetValue(used, out v)) return null;
                if (double.IsNaN(v)) return null;
                valores[i] = v;
            }
            // Any exception from standardisation or projection gives null, the same as a missing
            // value.
            try
            {
                double[] estandar = CoordenadasPolaresAcotadas.GetValoresEstandarizados(valores, MinMaxVarsList, rangoEstandarizacion);
                if (estandar.Any(d => double.IsNaN(d))) return null;
                var calcPolar = new CoordenadasPolaresAcotadas(UsedVarList.Count, rangoEstandarizacion.Min, rangoEstandarizacion.Max);
                return calcPolar.CalcularResultanteDeValoresEstand(estandar);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Matriz de la capa limitada a las celdas ocupadas por el mapa (el resto null).</summary>
        public PointD[,] GetDataMatrixForMapRegion(RasteredMapSparseMatrix map)
        {
            PointD[,] result = new PointD[RowCount, ColCount];
            // With a null or empty map, every cell stays null at the layer's dimensions.
            if (map == null || map.IsEmpty()) return result;
            bool[,] inRegion = new bool[RowCount, ColCount];
            foreach (var poly in map.GetOcuppiedRanges())
            {
                foreach (var lat in poly.Value)
                {
                    // Map keys count arc-minutes, latitude rows from -90 and longitudes from -180,
                    // each taken at the minute's centre; e.g. key 7200 gives 30.0083 degrees.
                    double latitude = (lat.Key + 0.5) / 60.0 - 90.0;
                    int row = (int)Math.Floor((latitude - bounds.Down) / cellDegrees);
                    if (row < 0 || row >= RowCount) continue;
                    foreach (ICoordsRange range in lat.Value)
                    {
                        for (int m = range.Init; m <= range.End; m++)
                        {
                            double longitude = (m + 0.5) / 60.0 - 180.0;
                            int col = (int)Math.Floor((longitude - bounds.Left) / cellDegrees);
                            if (col < 0) continue;
                            // Minutes in a range rise eastward, so once the column passes the
                            // layer's east edge the rest of the range is skipped.
                            if (col >= ColCount) break;
                            inRegion[row, col] = true;
                        }
                    }
                }
            }
            // Each row is handled by one task, so parallel writes never touch the same element.
            // The inRegion mask is complete before this loop starts.
            Parallel.For(0, RowCount, row =>
            {
                for (int col = 0; col < ColCount; col++)
                    if (inRegion[row, col]) result[row, col] = internalData[row, col];
            });
            return result;
        }

        /// <summary>Celdas geográficas cuyo vector cae en una celda verdadera de una máscara del plano polar.</summary>
        public PointD[,] GetDataMatrixForBinaryMatrix(BinaryMatrix polarMask)
        {
            PointD[,] result = new PointD[RowCount, ColCount];
            if (polarMask == null) return result;
            // The mask's rows index polar X bins and its columns index Y bins, so its size sets
            // the grid in each direction.
            int gridX = polarMask.RowCount, gridY = polarMask.ColCount;
            Parallel.For(0, RowCount, row =>
            {
                for (int col = 0; col < ColCount; col++)
                {
                    PointD p = internalData[row, col];
                    if (p == null) continue;
                    int i = PolarIndex(p.x, minAbsX, maxAbsX, gridX);
                    int j = PolarIndex(p.y, minAbsY, maxAbsY, gridY);
                    if (polarMask[i, j]) result[row, col] = p;
                }
            });
            return result;
        }

        static int PolarIndex(double v, double min, double max, int grid)
        {
            // Bins v linearly between min and max and clamps the result to 0..grid-1, so values on
            // or beyond the bounds land in the edge bins. E.g. with -1..1 and grid 100: v 0 gives
            // 50, v 1 gives 100 clamped to 99, and v -3 gives 0. A range with max <= min puts
            // everything in bin 0.
            if (max <= min) return 0;
            int i = (int)Math.Floor((v - min) / (max - min) * grid);
            if (i < 0) i = 0;
            if (i >= grid) i = grid - 1;
            return i;
        }

        static IEnumerable<PointD> NotNull(PointD[,] data)
        {
            if (data == null) yield break;
            foreach (PointD p in data) if (p != null) yield return p;
        }

        int[,] GetPolarCounts(PointD[,] data, int grid)
        {
            // A positive grid is required; null or all-null data gives a matrix of zeros.
            if (grid <= 0) throw new Exception("Error: the polar grid size must be greater than zero");
            int[,] counts = new int[grid, grid];
            foreach (PointD p in NotNull(data))
            {
                counts[PolarIndex(p.x, minAbsX, maxAbsX, grid), PolarIndex(p.y, minAbsY, maxAbsY, grid)]++;
            }
            return counts;
        }

        public BinaryMatrix GetPolarPresenceMatrix(PointD[,] data, int grid)
        {
            BinaryMatrix result = new BinaryMatrix(grid, grid);
            // Presence is true for each bin that holds at least one vector.
            int[,] counts = GetPolarCounts(data, grid);
            for (int i = 0; i < grid; i++)
                for (int j = 0; j < grid; j++)
                    if (counts[i, j] > 0) result[i, j] = true;
            return result;
        }

        public double[,] GetPolarProbabilityMatrix(PointD[,] data, int grid, bool normalise)
        {
            int[,] counts = GetPolarCounts(data, grid);
            double total = 0;
            foreach (int c in counts) total += c;
            double[,] result = new double[grid, grid];
            for (int i = 0; i < grid; i++)
                for (int j = 0; j < grid; j++)
                    result[i, j] = (normalise && total > 0) ? counts[i, j] / total : counts[i, j];
            return result;
        }

        /// <summary>Número de vectores por celda de la rejilla polar; minValue = menor número mayor que cero (0 si no hay datos).</summary>
        public void GetPolarDensityMatrix(PointD[,] data, int grid, out int[,] counts, out int minValue)
        {
            counts = GetPolarCounts(data, grid);
            minValue = 0;
            // Keeps the smallest non-zero count; e.g. counts 0, 3, 1, 5 give 1, and all zeros keep
            // 0.
            foreach (int c in counts)
                if (c > 0 && (minValue == 0 || c < minValue)) minValue = c;
        }

        public int getNumNotDuplicatedValues(int decimals)
        {
            return NubePuntosOverlap.FiltrarPuntosDuplicados(internalData, decimals).Count;
        }

        /// <summary>
        /// Por celda geográfica, número de vectores de <paramref name="data"/> que caen en la misma celda de la rejilla polar
        /// (DEFAULTPOLARGRIDSIZE); noData donde no hay vector. Filas = latitud, como la matriz de la capa.
        /// </summary>
        public double[,] GetLayerDensityMatrix(PointD[,] data, double noData)
        {
            int grid = DEFAULTPOLARGRIDSIZE;
            int[,] counts = GetPolarCounts(data, grid);
            int rows = data.GetLength(0), cols = data.GetLength(1);
            double[,] result = new double[rows, cols];
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    PointD p = data[row, col];
                    // Each cell gets the size of its own bin over all of data, so cells with
                    // similar vectors share a value; e.g. three cells whose vectors fall in bin
                    // (50, 50) each get 3.
                    result[row, col] = p == null ? noData : counts[PolarIndex(p.x, minAbsX, maxAbsX, grid), PolarIndex(p.y, minAbsY, maxAbsY, grid)];
                }
            return result;
        }

        /// <summary>Guarda las componentes X e Y como dos rejillas ESRI ASCII (-9999 = sin datos).</summary>
        public void SaveXYAsESRIASC(PointD[,] data, string fileX, string fileY, ref RasterClipExportingStatus exportingStatus)
        {
            int rows = data.GetLength(0), cols = data.GetLength(1);
            // The output arrays are [col, row], the layout passed to ESRIASCMatrix here and for
            // the density raster in Save2DEnvLayerReport; cells without data become NaN.
            double[,] mx = new double[cols, rows];
            double[,] my = new double[cols, rows];
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    PointD p = data[row, col];
                    mx[col, row] = p == null ? double.NaN : p.x;
                    my[col, row] = p == null ? double.NaN : p.y;
                }
            ESRIASCMatrix.SaveESRIRasterDataMatrix(mx, GetCoordsRectangle(), CellSizeMinutes, fileX, ref exportingStatus, false, -9999, 10);
            ESRIASCMatrix.SaveESRIRasterDataMatrix(my, GetCoordsRectangle(), CellSizeMinutes, fileY, ref exportingStatus, false, -9999, 10);
        }

        #endregion

        #region Pack / UnPack

        public byte[] Pack()
        {
            List<byte> Data = new List<byte>();
            // The field order here is the read order in UnPack, so both must change together.
            PackHelper.AddIntToPack(Data, CLASSVERSION);
            PackHelper.AddStringToPack(Data, name ?? "");
            PackHelper.AddStringToPack(Data, description ?? "");
            PackHelper.AddDoubleToPack(Data, bounds.Left);
            PackHelper.AddDoubleToPack(Data, bounds.Right);
            PackHelper.AddDoubleToPack(Data, bounds.Up);
            PackHelper.AddDoubleToPack(Data, bounds.Down);
            PackHelper.AddDoubleToPack(Data, cellDegrees);
            PackHelper.AddDoubleToPack(Data, minAbsX);
            PackHelper.AddDoubleToPack(Data, maxAbsX);
            PackHelper.AddDoubleToPack(Data, minAbsY);
            PackHelper.AddDoubleToPack(Data, maxAbsY);
            PackHelper.AddIntToPack(Data, angulos.Count);
            foreach (double a in angulos) PackHelper.AddDoubleToPack(Data, a);
            PackHelper.AddStringListToPack(Data, UsedVarList);
            // The map is built if missing so every used name can be written. A name absent from
            // the map is packed as an empty string, which UnPack treats as missing.
            if (VarCurrentToOriginal == null) setDefaultVarCurrentToOriginal();
            PackHelper.AddStringListToPack(Data, UsedVarList.Select(v => VarCurrentToOriginal.ContainsKey(v) ? VarCurrentToOriginal[v] : "").ToList());
            PackHelper.AddIntToPack(Data, MinMaxVarsList.Count);
            foreach (NumericRangeD r in MinMaxVarsList)
            {
                PackHelper.AddDoubleToPack(Data, r.Min);
                PackHelper.AddDoubleToPack(Data, r.Max);
            }
            PackHelper.AddDoubleToPack(Data, rangoEstandarizacion.Min);
            PackHelper.AddDoubleToPack(Data, rangoEstandarizacion.Max);
            PackHelper.AddBoolToPack(Data, _OnTheFlyCEL);
            PackHelper.AddIntToPack(Data, RowCount);
            PackHelper.AddIntToPack(Data, ColCount);
            for (int row = 0; row < RowCount; row++)
                for (int col = 0; col < ColCount; col++)
                {
                    PointD p = internalData[row, col];
                    // Each cell writes a presence flag, then X and Y only when present, so an
                    // empty cell takes just the flag.
                    PackHelper.AddBoolToPack(Data, p != null);
                    if (p != null)
                    {
                        PackHelper.AddDoubleToPack(Data, p.x);
                        PackHelper.AddDoubleToPack(Data, p.y);
                    }
                }
            return Data.ToArray();
        }

        public static EnvironmentalPolarMatrix2D UnPack(byte[] packedData, bool throwOnMissingVar)
        {
            int index = 0;
            int version = PackHelper.ReadInt(packedData, ref index);
            // Only the current version is readable; any other value throws before any other field
            // is read.
            if (version != CLASSVERSION) throw new Exception("EnvironmentalPolarMatrix2D class version doesn't match. Cannot unpack");
            EnvironmentalPolarMatrix2D m = new EnvironmentalPolarMatrix2D();
            m.name = PackHelper.ReadString(packedData, ref index);
            m.description = PackHelper.ReadString(packedData, ref index);
            double left = PackHelper.ReadDouble(packedData, ref index);
            double right = PackHelper.ReadDouble(packedData, ref index);
            double up = PackHelper.ReadDouble(packedData, ref index);
            double down = PackHelper.ReadDouble(packedData, ref index);
            m.bounds = new CoordsRectangle(left, right, up, down);
            m.cellDegrees = PackHelper.ReadDouble(packedData, ref index);
            m.minAbsX = PackHelper.ReadDouble(packedData, ref index);
            m.maxAbsX = PackHelper.ReadDouble(packedData, ref index);
            m.minAbsY = PackHelper.ReadDouble(packedData, ref index);
            m.maxAbsY = PackHelper.ReadDouble(packedData, ref index);
            int n = PackHelper.ReadInt(packedData, ref index);
            for (int i = 0; i < n; i++) m.angulos.Add(PackHelper.ReadDouble(packedData, ref index));
            m.UsedVarList = PackHelper.ReadStringList(packedData, ref index);
            List<string> orig = PackHelper.ReadStringList(packedData, ref index);
            m.VarCurrentToOriginal = new Dictionary<string, string>();
            for (int i = 0; i < m.UsedVarList.Count; i++)
            {
                // A short originals list or an empty entry counts as missing. It throws when
                // throwOnMissingVar is set; otherwise the current name is used.
                string o = i < orig.Count ? orig[i] : "";
                if (string.IsNullOrEmpty(o))
                {
                    if (throwOnMissingVar) throw new Exception("Error unpacking EnvironmentalPolarMatrix2D: original variable for '" + m.UsedVarList[i] + "' is missing");
                    o = m.UsedVarList[i];
                }
                m.VarCurrentToOriginal[m.UsedVarList[i]] = o;
            }
            n = PackHelper.ReadInt(packedData, ref index);
            for (int i = 0; i < n; i++)
            {
                double mn = PackHelper.ReadDouble(packedData, ref index);
                double mx = PackHelper.ReadDouble(packedData, ref index);
                m.MinMaxVarsList.Add(new NumericRangeD(mn, mx));
            }
            double smin = PackHelper.ReadDouble(packedData, ref index);
            double smax = PackHelper.ReadDouble(packedData, ref index);
            m.rangoEstandarizacion = new NumericRangeD(smin, smax);
            m._OnTheFlyCEL = PackHelper.ReadBool(packedData, ref index);
            int rows = PackHelper.ReadInt(packedData, ref index);
            int cols = PackHelper.ReadInt(packedData, ref index);
            // Only cells flagged as present get a vector; the others stay null, as they were
            // packed.
            m.internalData = new PointD[rows, cols];
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    if (PackHelper.ReadBool(packedData, ref index))
                    {
                        double x = PackHelper.ReadDouble(packedData, ref index);
                        double y = PackHelper.ReadDouble(packedData, ref index);
                        m.internalData[row, col] = new PointD(x, y);
                    }
                }
            return m;
        }

        #endregion

        #region Dibujo del plano polar

        /// <summary>transformación plano polar -> píxeles, misma escala en X e Y, origen en el centro de la imagen</summary>
        private class PolarCanvas
        {
            /// <summary>
            /// cx and cy are the image's pixel centre, where the polar origin is drawn; scale is
            /// pixels per polar unit; margin is the space kept for labels.
            /// </summary>
            public float cx, cy, scale, margin;
            public int width, height;
        }

        private PolarCanvas GetCanvas(Size size, float fontSize)
        {
            PolarCanvas c = new PolarCanvas();
            c.width = Math.Max(size.Width, 10);
            c.height = Math.Max(size.Height, 10);
            // The margin leaves room for labels but never exceeds a quarter of the shorter side;
            // e.g. 1000 x 1000 with font 15 gives min(85, 250) = 85.
            c.margin = Math.Min(fontSize * 5 + 10, Math.Min(c.width, c.height) / 4f);
            // The radius is the larger absolute bound, so the origin stays centred even when a
            // range is not symmetric; a zero radius is replaced by 1.
            double rx = Math.Max(Math.Abs(minAbsX), Math.Abs(maxAbsX));
            double ry = Math.Max(Math.Abs(minAbsY), Math.Abs(maxAbsY));
            if (rx <= 0) rx = 1;
            if (ry <= 0) ry = 1;
            // One scale for both axes keeps the plane undistorted; e.g. 1000 pixels, margin 85 and
            // radius 1 give (1000 - 170) / 2 = 415 pixels per unit.
            c.scale = (float)Math.Min((c.width - 2 * c.margin) / (2 * rx), (c.height - 2 * c.margin) / (2 * ry));
            c.cx = c.width / 2f;
            c.cy = c.height / 2f;
            return c;
        }

        private static PointF ToPixel(PolarCanvas c, double x, double y)
        {
            // Pixel Y grows downward, so the polar Y is subtracted.
            return new PointF((float)(c.cx + x * c.scale), (float)(c.cy - y * c.scale));
        }

        private Bitmap NewCanvasImage(PolarCanvas c)
        {
            Bitmap bm = new Bitmap(c.width, c.height);
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.Clear(Color.White);
            }
            return bm;
        }

        /// <summary>ejes polares: uno por variable, a su ángulo (lado "+") y al opuesto (lado "-"), con su etiqueta</summary>
        private void DrawPolarAxes(Graphics g, PolarCanvas c, List<string> labels, float fontSize)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Axis length is half the shorter side minus the margin, e.g. 500 - 85 = 415 pixels
            // for the canvas above.
            float radius = Math.Min(c.width, c.height) / 2f - c.margin;
            using (Font font = new Font("Arial", Math.Max(fontSize, 4f)))
            using (Pen pen = new Pen(Color.Black, 1f))
            using (Pen penNeg = new Pen(Color.DarkGray, 1f))
            {
                penNeg.DashStyle = DashStyle.Dash;
                for (int i = 0; i < angulos.Count; i++)
                {
                    double a = angulos[i] * Math.PI / 180.0;
                    PointF end = new PointF((float)(c.cx + Math.Cos(a) * radius), (float)(c.cy - Math.Sin(a) * radius));
                    PointF endNeg = new PointF((float)(c.cx - Math.Cos(a) * radius), (float)(c.cy + Math.Sin(a) * radius));
                    g.DrawLine(pen, c.cx, c.cy, end.X, end.Y);
                    g.DrawLine(penNeg, c.cx, c.cy, endNeg.X, endNeg.Y);
                    // The label comes from VarLabels if present, else the variable's current name,
                    // else its 1-based position.
                    string label = (labels != null && i < labels.Count) ? labels[i] : (i < UsedVarList.Count ? UsedVarList[i] : (i + 1).ToString());
                    DrawLabel(g, font, label + "+", end, a);
                    DrawLabel(g, font, label + "-", endNeg, a + Math.PI);
                }
            }
        }

        private static void DrawLabel(Graphics g, Font font, string text, PointF at, double angle)
        {
            SizeF s = g.MeasureString(text, font);
            // Shifts the text outward along the axis. At 0 degrees it starts at the endpoint and
            // is centred vertically; at 90 degrees it is centred horizontally with its bottom on
            // the endpoint.
            float x = at.X + (float)(Math.Cos(angle) * s.Width / 2) - s.Width / 2;
            float y = at.Y - (float)(Math.Sin(angle) * s.Height / 2) - s.Height / 2;
            g.DrawString(text, font, Brushes.Black, x, y);
        }

        private static void DrawPoint(Graphics g, PolarCanvas c, PointD p, Brush b, float pointSize)
        {
            PointF px = ToPixel(c, p.x, p.y);
            g.FillRectangle(b, px.X - pointSize / 2, px.Y - pointSize / 2, pointSize, pointSize);
        }

        private static float PointSize(PolarCanvas c)
        {
            // Points are at least 2 pixels and grow with the image; e.g. 1000 pixels gives about
            // 3.3.
            return Math.Max(2f, Math.Min(c.width, c.height) / 300f);
        }

        private SquareColorScale GetSquareColorScale()
        {
            return new SquareColorScale(100, 100, minAbsX, maxAbsX, minAbsY, maxAbsY);
        }

        private void DrawDataPoints(Graphics g, PolarCanvas c, PointD[,] data, Color? fixedColor)
        {
            SquareColorScale sc = GetSquareColorScale();
            float ps = PointSize(c);
            // One brush per distinct colour is reused across points, and all are disposed in
            // finally.
            Dictionary<Color, SolidBrush> brushes = new Dictionary<Color, SolidBrush>();
            try
            {
                foreach (PointD p in NotNull(data))
                {
                    Color col = fixedColor.HasValue ? fixedColor.Value : sc.GetColorScale(p.x, p.y);
                    SolidBrush b;
                    if (!brushes.TryGetValue(col, out b)) { b = new SolidBrush(col); brushes.Add(col, b); }
                    DrawPoint(g, c, p, b, ps);
                }
            }
            finally
            {
                foreach (var b in brushes.Values) b.Dispose();
            }
        }

        /// <summary>dibuja las celdas de una matriz del plano polar (grid x grid) con el color que devuelve colorOf (Color.Empty = nada)</summary>
        private void DrawPolarGrid<T>(Graphics g, PolarCanvas c, T[,] matrix, Func<T, Color> colorOf)
        {
            int gx = matrix.GetLength(0), gy = matrix.GetLength(1);
            // Bin (i, j) spans X from min + i*dx and Y from min + j*dy. p0 uses the upper Y edge
            // because pixel Y is flipped, which makes it the top-left corner.
            double dx = (maxAbsX - minAbsX) / gx, dy = (maxAbsY - minAbsY) / gy;
            for (int i = 0; i < gx; i++)
                for (int j = 0; j < gy; j++)
                {
                    Color col = colorOf(matrix[i, j]);
                    if (col == Color.Empty) continue;
                    PointF p0 = ToPixel(c, minAbsX + i * dx, minAbsY + (j + 1) * dy);
                    PointF p1 = ToPixel(c, minAbsX + (i + 1) * dx, minAbsY + j * dy);
                    // At least 1 pixel each way, so very small bins still show.
                    using (SolidBrush b = new SolidBrush(col))
                        g.FillRectangle(b, p0.X, p0.Y, Math.Max(1f, p1.X - p0.X), Math.Max(1f, p1.Y - p0.Y));
                }
        }

        public Image PaintDataMap(Size imageSize, List<string> VarLabels, int FontSize)
        {
            PolarCanvas c = GetCanvas(imageSize, FontSize);
            Bitmap bm = NewCanvasImage(c);
            using (Graphics g = Graphics.FromImage(bm))
            {
                // Points take their colour from their position on the square colour scale; the
                // axes are drawn last so they stay on top.
                DrawDataPoints(g, c, internalData, null);
                DrawPolarAxes(g, c, VarLabels, FontSize);
            }
            return bm;
        }

        public Bitmap PaintOverlappingDataMaps(PointD[,] region1, Color colorRegion1, PointD[,] region2, Color colorRegion2,
                                               List<PointD> overlapPoints, Color colorOverlap, Size imageSize, List<string> VarLabels,
                                               Color colorOutData, float FontSize, ref TaskUtils.ExternCancelation externalCancel)
        {
            PolarCanvas c = GetCanvas(imageSize, FontSize);
            Bitmap bm = NewCanvasImage(c);
            using (Graphics g = Graphics.FromImage(bm))
            {
                // Later drawings cover earlier ones: the whole layer in colorOutData, then
                // region1, region2 and the overlap points on top.
                DrawDataPoints(g, c, internalData, colorOutData);
                // Cancellation is checked once, after the background layer, and returns the partly
                // drawn image.
                if (externalCancel != null && externalCancel.Cancel) return bm;
                DrawDataPoints(g, c, region1, colorRegion1);
                DrawDataPoints(g, c, region2, colorRegion2);
                // Overlap points are drawn in one colour, and null entries are skipped.
                if (overlapPoints != null)
                {
                    float ps = PointSize(c);
                    using (SolidBrush b = new SolidBrush(colorOverlap))
                        foreach (PointD p in overlapPoints.Where(p => p != null)) DrawPoint(g, c, p, b, ps);
                }
                DrawPolarAxes(g, c, VarLabels, FontSize);
            }
            return bm;
        }

        /// <summary>celdas de una matriz de recuentos: -1 = colorOut (hay datos de la capa pero recuento 0), >0 = escala de calor</summary>
        public Bitmap PaintDensityDataMap(int[,] counts, Size imageSize, List<string> VarLabels, Color colorOut, int FontSize)
        {
            PolarCanvas c = GetCanvas(imageSize, FontSize);
            Bitmap bm = NewCanvasImage(c);
            // The scale starts at 1 and its top is at least 1, so an all-zero matrix still builds
            // a scale.
            int max = 1;
            foreach (int v in counts) if (v > max) max = v;
            ColorScale cs = new ColorScale(1, max, ColorScale.Style.HeatScale);
            using (Graphics g = Graphics.FromImage(bm))
            {
                // A negative count is painted colorOut, 0 is left blank and positive counts use
                // the heat scale.
                DrawPolarGrid(g, c, counts, v => v < 0 ? colorOut : (v == 0 ? Color.Empty : cs.GetColorScale(v)));
                DrawPolarAxes(g, c, VarLabels, FontSize);
            }
            return bm;
        }

        public Bitmap PaintValidConditionsDensityMapInPolarSpace(Size imageSizeTotal, List<string> VarLabels, double[,] densityMatrix,
                                                                 double mindensityValue, double maxdensityValue, float FontSize = 15f)
        {
            PolarCanvas c = GetCanvas(imageSizeTotal, FontSize);
            Bitmap bm = NewCanvasImage(c);
            // An upper limit below the lower one is raised to it, so the scale is never reversed.
            ColorScale cs = new ColorScale((float)mindensityValue, (float)Math.Max(maxdensityValue, mindensityValue), ColorScale.Style.HeatScale);
            using (Graphics g = Graphics.FromImage(bm))
            {
                DrawDataPoints(g, c, internalData, Color.LightGray);
                // Bins that are NaN, not positive or below the minimum stay blank; values above
                // the maximum get the maximum colour.
                DrawPolarGrid(g, c, densityMatrix, v => (double.IsNaN(v) || v <= 0 || v < mindensityValue) ? Color.Empty : cs.GetColorScale((float)Math.Min(v, maxdensityValue)));
                DrawPolarAxes(g, c, VarLabels, FontSize);
            }
            return bm;
        }

        public DataDensityPresenceMapsResult PaintDataDensityPresenceMapRegion(MapProperties mapProperties, List<ExPolygonF> polygons, Size imageSize,
                                                List<string> VarLabels, Color colorOutDensity, Color colorOutData, Color colorOutPresence,
                                                Color colorPresence, int FontSize, out RasteredMapSparseMatrix rasteredMap,
                                                ref TaskUtils.ExternCancelation externalCancel)
        {
            // The polygons are rasterised first. On cancellation the method returns null, and
            // rasteredMap still holds the raster.
            rasteredMap = RasteredMapSparseMatrix.RasterPolygons(polygons, mapProperties);
            if (externalCancel != null && externalCancel.Cancel) return null;
            // The region matrix keeps the layer's size, with null outside the rasterised polygons.
            PointD[,] region = GetDataMatrixForMapRegion(rasteredMap);
            DataDensityPresenceMapsResult result = new DataDensityPresenceMapsResult();
            result.RasteredMap = rasteredMap;
            // The totals count non-null vectors in the whole layer and in the region.
            result.TotalCells = NotNull(internalData).Count();
            result.RegionCells = NotNull(region).Count();
            PolarCanvas c = GetCanvas(imageSize, FontSize);

            result.DataMap = NewCanvasImage(c);
            using (Graphics g = Graphics.FromImage(result.DataMap))
            {
                // All three images share one canvas, so points and bins line up. Each image draws
                // the whole layer in its out colour first.
                DrawDataPoints(g, c, internalData, colorOutData);
                DrawDataPoints(g, c, region, null);
                DrawPolarAxes(g, c, VarLabels, FontSize);
            }
            if (externalCancel != null && externalCancel.Cancel) return null;

            result.PresenceMap = NewCanvasImage(c);
            using (Graphics g = Graphics.FromImage(result.PresenceMap))
            {
                DrawDataPoints(g, c, internalData, colorOutPresence);
                DrawDataPoints(g, c, region, colorPresence);
                DrawPolarAxes(g, c, VarLabels, FontSize);
            }
            if (externalCancel != null && externalCancel.Cancel) return null;

            int[,] counts;
            int minValue;
            // Density bins count only region vectors, on a 100 x 100 grid.
            GetPolarDensityMatrix(region, DEFAULTPOLARGRIDSIZE, out counts, out minValue);
            int max = 1;
            foreach (int v in counts) if (v > max) max = v;
            ColorScale cs = new ColorScale(1, max, ColorScale.Style.HeatScale);
            result.DensityMap = NewCanvasImage(c);
            using (Graphics g = Graphics.FromImage(result.DensityMap))
            {
                DrawDataPoints(g, c, internalData, colorOutDensity);
                DrawPolarGrid(g, c, counts, v => v > 0 ? cs.GetColorScale(v) : Color.Empty);
                DrawPolarAxes(g, c, VarLabels, FontSize);
            }
            return result;
        }

        #endregion

        #region Plantillas sobre el mapa

        /// <summary>imagen geográfica (1 píxel por celda, norte arriba) sobre un rectángulo de filas y columnas de la capa</summary>
        private class EnvLayerRasterTemplate : VisualRasterTemplate
        {
            public EnvLayerRasterTemplate(Image image, CoordsRectangle mapBounds, int transparency, ColorScale colorScale)
            {
                this.RasterImage = image;
                this.MapBounds = mapBounds;
                this.Transparency = transparency;
                this.RasterColorScale = colorScale;
            }
        }

        public VisualRasterTemplate[] GetDataAndDensityRegionRasterTemplate(byte alpha, List<ExPolygonF> polygons, MapProperties mapProperties,
                                                                            out RasteredMapSparseMatrix rasteredMap, ref TaskUtils.ExternCancelation externalCancel)
        {
            // Returns null on cancellation, after rasteredMap has been assigned.
            rasteredMap = RasteredMapSparseMatrix.RasterPolygons(polygons, mapProperties);
            if (externalCancel != null && externalCancel.Cancel) return null;
            return GetDataAndDensityRegionRasterTemplate(alpha, rasteredMap);
        }

        public VisualRasterTemplate[] GetDataAndDensityRegionRasterTemplate(byte alpha, RasteredMapSparseMatrix rasteredMap)
        {
            PointD[,] region = GetDataMatrixForMapRegion(rasteredMap);
            // Finds the smallest box of rows and columns that holds every region cell, so the
            // images cover only that box.
            int minRow = int.MaxValue, maxRow = -1, minCol = int.MaxValue, maxCol = -1;
            for (int row = 0; row < RowCount; row++)
                for (int col = 0; col < ColCount; col++)
                    if (region[row, col] != null)
                    {
                        minRow = Math.Min(minRow, row); maxRow = Math.Max(maxRow, row);
                        minCol = Math.Min(minCol, col); maxCol = Math.Max(maxCol, col);
                    }
            // With no region cell there are no templates.
            if (maxRow < 0) return null;
            int w = maxCol - minCol + 1, h = maxRow - minRow + 1;
            // E.g. Left 0, Down 0, cell 0.5, columns 2 to 4 and rows 1 to 3 give left 1, right
            // 2.5, up 2 and down 0.5, for a 3 x 3 image.
            CoordsRectangle mapBounds = new CoordsRectangle(bounds.Left + minCol * cellDegrees, bounds.Left + (maxCol + 1) * cellDegrees,
                                                            bounds.Down + (maxRow + 1) * cellDegrees, bounds.Down + minRow * cellDegrees);
            // Density is counted over the region's vectors only; cells outside the region get NaN.
            double[,] density = GetLayerDensityMatrix(region, double.NaN);
            double maxDensity = 1;
            foreach (double d in density) if (!double.IsNaN(d) && d > maxDensity) maxDensity = d;
            ColorScale cs = new ColorScale(1, (float)maxDensity, ColorScale.Style.HeatScale);
            SquareColorScale sc = GetSquareColorScale();
            Bitmap dataImage = new Bitmap(w, h);
            // Both images are the box's size, one pixel per layer cell.
            Bitmap densityImage = new Bitmap(w, h);
            for (int row = minRow; row <= maxRow; row++)
                for (int col = minCol; col <= maxCol; col++)
                {
                    PointD p = region[row, col];
                    // Image row 0 is the northernmost row, so the picture is north up.
                    int px = col - minCol, py = maxRow - row;
                    if (p == null)
                    {
                        dataImage.SetPixel(px, py, Color.Transparent);
                        densityImage.SetPixel(px, py, Color.Transparent);
                        continue;
                    }
                    dataImage.SetPixel(px, py, Color.FromArgb(alpha, sc.GetColorScale(p.x, p.y)));
                    Color dc = cs.GetColorScale((float)density[row, col]);
                    // Both images use the same alpha; a density value with no scale colour becomes
                    // transparent.
                    densityImage.SetPixel(px, py, dc == Color.Empty ? Color.Transparent : Color.FromArgb(alpha, dc));
                }
            // The percent transparency derived from alpha goes to both templates. Only the density
            // template carries the heat scale, and it gets its own copy of the bounds.
            int transparency = ColorUtils.ColorUtils.GetPercentTransparencyFromAlpha(alpha);
            return new VisualRasterTemplate[] {
                new EnvLayerRasterTemplate(dataImage, mapBounds, transparency, null),
                new EnvLayerRasterTemplate(densityImage, new CoordsRectangle(mapBounds), transparency, cs) };
        }

        #endregion

        #region Informe

        private static void SaveJpeg(Image image, string file)
        {
            image.Save(file, ImageFormat.Jpeg);
        }

        /// <summary>
        /// Escribe en la carpeta los ficheros elegidos en reportOptions, con el prefijo dado: _X.ASC/_Y.ASC (XYRasters),
        /// _Summary.CSV/_XYData.CSV (XYValuesAndSummary), _DataMap.JPG (ColorMap), _Density.ASC (DensityASC), _PolarAxes.JPG,
        /// _ColorScale.JPG (DataScale o ColorScale), _DensityScale.JPG (DensityScale) y _Map.JPG (MapWithRaster: colores de
        /// los datos sobre la rejilla geográfica).
        /// </summary>
        public bool Save2DEnvLayerReport(string folder, string prefix, List<string> VarLabelsForScale, EnvLayerReportOptions reportOptions,
                                         MapScreenShoot mss, ref RasterClipExportingStatus exportingStatus, out Exception errtask)
        {
            errtask = null;
            try
            {
                // Null status and options are replaced by fresh defaults, so the rest needs no
                // null checks.
                if (exportingStatus == null) exportingStatus = new RasterClipExportingStatus();
                if (reportOptions == null) reportOptions = new EnvLayerReportOptions();
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                // Every output file starts with the prefix, made into a valid file name, inside
                // the folder.
                string baseName = Path.Combine(folder, TorleNo.StringUtils.ConvertToValidFilename(prefix));
                int fontSize = reportOptions.PolarLabelsFontSize;
                // Every polar picture in the report is 1000 x 1000 pixels.
                Size imageSize = new Size(1000, 1000);

                if (reportOptions.XYRasters)
                {
                    SaveXYAsESRIASC(internalData, baseName + "_X.ASC", baseName + "_Y.ASC", ref exportingStatus);
                }
                // Cancellation is checked only between some groups of files, and a cancel returns
                // false.
                if (exportingStatus.Canceled) return false;
                if (reportOptions.XYValuesAndSummary)
                {
                    EnvironmentalLayerReport report = new EnvironmentalLayerReport(this);
                    report.SaveSummary(baseName + "_Summary.CSV", reportOptions.FieldDelimiter, reportOptions.DecimalSeparator);
                    report.SaveLayerXYData(baseName + "_XYData.CSV", reportOptions.FieldDelimiter, reportOptions.DecimalSeparator);
                }
                if (exportingStatus.Canceled) return false;
                if (reportOptions.ColorMap)
                {
                    using (Image img = PaintDataMap(imageSize, VarLabelsForScale, fontSize)) SaveJpeg(img, baseName + "_DataMap.JPG");
                }
                if (reportOptions.DensityASC)
                {
                    double[,] density = GetLayerDensityMatrix(internalData, -9999);
                    int rows = density.GetLength(0), cols = density.GetLength(1);
                    // Transposed to [col, row] as in SaveXYAsESRIASC; cells without data hold
                    // -9999.
                    double[,] densityT = new double[cols, rows];
                    for (int row = 0; row < rows; row++)
                        for (int col = 0; col < cols; col++)
                            densityT[col, row] = density[row, col];
                    ESRIASCMatrix.SaveESRIRasterDataMatrix(densityT, GetCoordsRectangle(), CellSizeMinutes, baseName + "_Density.ASC", ref exportingStatus, false, -9999, 10);
                }
                if (exportingStatus.Canceled) return false;
                if (reportOptions.PolarAxes)
                {
                    PolarCanvas c = GetCanvas(imageSize, fontSize);
                    using (Bitmap bm = NewCanvasImage(c))
                    {
                        using (Graphics g = Graphics.FromImage(bm)) DrawPolarAxes(g, c, VarLabelsForScale, fontSize);
                        // This picture holds the axes alone on a white canvas.
                        SaveJpeg(bm, baseName + "_PolarAxes.JPG");
                    }
                }
                if (reportOptions.DataScale || reportOptions.ColorScale)
                {
                    using (Bitmap bm = new Bitmap(500, 500))
                    {
                        // DataScale and ColorScale both write the same 500 x 500 square colour
                        // scale.
                        GetSquareColorScale().PaintColorScale(bm);
                        SaveJpeg(bm, baseName + "_ColorScale.JPG");
                    }
                }
                if (reportOptions.DensityScale)
                {
                    int[,] counts;
                    int minValue;
                    // Counts all layer vectors on a 100 x 100 grid.
                    GetPolarDensityMatrix(internalData, DEFAULTPOLARGRIDSIZE, out counts, out minValue);
                    using (Bitmap bm = PaintDensityDataMap(counts, imageSize, VarLabelsForScale, Color.Gray, fontSize))
                    {
                        int max = 1;
                        foreach (int v in counts) if (v > max) max = v;
                        Image withScale = bm;
                        try
                        {
                            ColorScale cs = new ColorScale(1, max, ColorScale.Style.HeatScale);
                            cs.NumDecimalsToShow = 0;
                            // The second argument is max clamped to 2..6, e.g. max 3 gives 3 and
                            // max 40 gives 6. If adding the scale throws, the plain image is
                            // saved.
                            withScale = cs.AddColorScaleToImage(bm, Math.Max(2, Math.Min(max, 6)));
                        }
                        catch
                        {
                            withScale = bm;
                        }
                        SaveJpeg(withScale, baseName + "_DensityScale.JPG");
                    }
                }
                if (reportOptions.MapWithRaster)
                {
                    SquareColorScale sc = GetSquareColorScale();
                    using (Bitmap bm = new Bitmap(Math.Max(1, ColCount), Math.Max(1, RowCount)))
                    {
                        for (int row = 0; row < RowCount; row++)
                            for (int col = 0; col < ColCount; col++)
                            {
                                PointD p = internalData[row, col];
                                // One pixel per cell, with rows flipped so north is up; cells
                                // without data are white.
                                bm.SetPixel(col, RowCount - 1 - row, p == null ? Color.White : sc.GetColorScale(p.x, p.y));
                            }
                        SaveJpeg(bm, baseName + "_Map.JPG");
                    }
                }
                // Also false when a cancel arrives during the last groups.
                return !exportingStatus.Canceled;
            }
            catch (Exception e)
            {
                // Any exception ends the report with false and the error in errtask; files written
                // before it stay.
                errtask = e;
                return false;
            }
        }

        #endregion
    }
}
