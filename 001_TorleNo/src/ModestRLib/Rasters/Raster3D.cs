/*
 * Holds a stack of 2D raster layers keyed by a Z value and kept in ascending Z order, so grid
 * metadata such as bounds, cell size and the no-data value is read from the lowest-Z layer.
 * Lookups by Z fall back to the nearest stored Z. The first write to a layer replaces it with a
 * ModifiableRaster wrapper. Rescaling, masking, saving and packing are applied layer by layer into
 * a new stack or output. Pack writes a versioned header followed by each Z and that layer's own
 * pack, and ReadFromPack reads the same sequence back through a shared index. Raster3DDataset
 * applies these operations to a list of stacks, for example cutting every variable to one Z range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MathUtils;
using TorleNo;

namespace ModestRLib.Rasters
{
    /// <summary>
    /// Variable 3D: una pila de capas 2D (mismos limites y tamaño de celda) ordenadas por su valor Z (profundidad, fecha, año...).
    /// </summary>
    public class Raster3D
    {
        /// <summary>
        /// Pack writes this first and ReadFromPack throws on any other value, so a change to the
        /// packed layout needs a new number.
        /// </summary>
        private const int PACKVERSION = 1;
        /// <summary>
        /// SortedDictionary enumerates in ascending Z, which FirstLayer, MinZValue, MaxZValue,
        /// ZValueList and the pack order rely on; storing an existing Z replaces its layer.
        /// </summary>
        private SortedDictionary<double, IRaster2D> layers = new SortedDictionary<double, IRaster2D>();

        /// <summary>
        /// Description starts as the name, and ZValueType stays Other until the first Add copies it
        /// from a layer.
        /// </summary>
        public Raster3D(string name)
        {
            Name = name;
            Description = name;
            ZValueType = RasterZValueMeaning.Other;
        }

        public Raster3D(string name, int typeID)
            : this(name)
        {
            TypeID = typeID;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public int TypeID { get; set; }
        public RasterZValueMeaning ZValueType { get; set; }

        /// <summary>
        /// This is the lowest-Z layer, or null when the stack is empty; the grid properties below
        /// read from it and return NaN, or the default no-data value, on an empty stack.
        /// </summary>
        private IRaster2D FirstLayer { get { return layers.Count == 0 ? null : layers.Values.First(); } }

        public double NoDataValue { get { return FirstLayer == null ? ESRIASCMatrix.DEFAULT_NODATA_VALUE : FirstLayer.NoDataValue; } }
        public double CellSizeMinutes { get { return FirstLayer == null ? double.NaN : FirstLayer.CellSizeMinutes; } }
        public double TopCornerLong { get { return FirstLayer == null ? double.NaN : FirstLayer.LeftCornerLong; } }
        public double RightCornerLong { get { return FirstLayer == null ? double.NaN : FirstLayer.RightCornerLong; } }
        public double TopCornerLat { get { return FirstLayer == null ? double.NaN : FirstLayer.TopCornerLat; } }
        public double BottomCornerLat { get { return FirstLayer == null ? double.NaN : FirstLayer.BottomCornerLat; } }
        /// <summary>
        /// True if at least one layer is calculated from the map; false on an empty stack.
        /// </summary>
        public bool CalculatedFromMap { get { return layers.Values.Any(l => l.CalculatedFromMap); } }

        public CoordsRectangle getBounds()
        {
            return FirstLayer == null ? null : FirstLayer.getBounds();
        }

        public int Count { get { return layers.Count; } }

        public void Add(double z, IRaster2D layer)
        {
            // Only the first layer sets ZValueType; later layers with another meaning leave it
            // unchanged, and ClearAllLayers does not reset it.
            if (layers.Count == 0) ZValueType = layer.ZValueType;
            // This is an indexer assignment, so a duplicate z replaces the earlier layer instead
            // of throwing.
            layers[z] = layer;
        }

        /// <summary>
        /// An exact key is tried first; otherwise the nearest stored Z is accepted only within 1e-6
        /// of the request. For example, 2000.0000001 finds layer 2000, while 2000.5 throws
        /// KeyNotFoundException.
        /// </summary>
        public IRaster2D this[double z]
        {
            get
            {
                IRaster2D layer;
                if (layers.TryGetValue(z, out layer)) return layer;
                double nearest = GetNearestZForZValue(z);
                if (!double.IsNaN(nearest) && Math.Abs(nearest - z) < 1e-6) return layers[nearest];
                throw new KeyNotFoundException("Z value " + z.ToString(CultureInfo.InvariantCulture) + " not found in " + Name);
            }
        }

        // Copia ordenada de los valores Z
        public List<double> ZValueList { get { return layers.Keys.ToList(); } }

        /// <summary>
        /// Keys enumerate in ascending order, so the first and last keys are the extremes; both are
        /// NaN on an empty stack.
        /// </summary>
        public double MinZValue { get { return layers.Count == 0 ? double.NaN : layers.Keys.First(); } }
        public double MaxZValue { get { return layers.Count == 0 ? double.NaN : layers.Keys.Last(); } }

        public NumericRangeD GetZValueRange()
        {
            return new NumericRangeD(MinZValue, MaxZValue);
        }

        /// <summary>
        /// Strict returns the given range unchanged; any other mode passes the range and the stored
        /// Z list to NumericRangeD.getInclusiveAdjustedRange.
        /// </summary>
        public NumericRangeD getAdjustedZRange(NumericRangeD initRange, NOOContrib3DCalcParams.RangeAdjustMode SelectedRangeAdjustMode)
        {
            if (SelectedRangeAdjustMode == NOOContrib3DCalcParams.RangeAdjustMode.Strict)
                return initRange;
            return NumericRangeD.getInclusiveAdjustedRange(initRange, ZValueList);
        }

        // Z almacenado mas cercano al valor
        public double GetNearestZForZValue(double z)
        {
            // Returns NaN on an empty stack so callers can test for it; otherwise the value is
            // taken from the sorted Z list.
            if (layers.Count == 0) return double.NaN;
            return Others.GetNearestValue(ZValueList, z);
        }

        public bool IsLoaded()
        {
            return layers.Values.All(l => l.IsLoaded());
        }

        /// <summary>
        /// Layers that are already loaded are skipped unless they are calculated from the map;
        /// those are reloaded with the operation list on every call.
        /// </summary>
        public void LoadVariable(MapMacroOperationList operationList)
        {
            foreach (IRaster2D l in layers.Values)
                if (!l.IsLoaded() || l.CalculatedFromMap) l.LoadVariable(operationList);
        }

        /// <summary>
        /// Returns one value per layer, in ascending Z order.
        /// </summary>
        public List<double> getValuesAtCoords(double longitude, double latitude)
        {
            return layers.Values.Select(l => l.getValueAtCoords(longitude, latitude)).ToList();
        }

        public double getValueAtCoordsNearestZ(double longitude, double latitude, double z)
        {
            // The empty check avoids looking up a NaN key; the value comes from the layer at the
            // nearest stored Z and is not interpolated between layers.
            if (layers.Count == 0) return double.NaN;
            return layers[GetNearestZForZValue(z)].getValueAtCoords(longitude, latitude);
        }

        // La capa pasa a ser una copia modificable (no toca la capa original, que puede estar compartida)
        private ModifiableRaster GetModifiableLayer(double z)
        {
            // The first read happens outside the lock, so a layer that is already modifiable
            // returns without locking.
            IRaster2D layer = layers[z];
            ModifiableRaster mr = layer as ModifiableRaster;
            if (mr == null)
            {
                // The entry is re-read under the lock so that two callers cannot both wrap the
                // same layer, with one overwriting the other's edits.
                lock (layers)
                {
                    mr = layers[z] as ModifiableRaster;
                    if (mr == null)
                    {
                        // The layer is loaded before it is wrapped; Description, ShortName, Units
                        // and TypeID are then copied onto the wrapper explicitly.
                        if (!layer.IsLoaded()) layer.LoadVariable();
                        mr = new ModifiableRaster(layer);
                        mr.Description = layer.Description;
                        mr.ShortName = layer.ShortName;
                        mr.Units = layer.Units;
                        mr.TypeID = layer.TypeID;
                        // Replacing the entry makes later reads through this stack see the edits,
                        // while other holders of the original layer object keep that object.
                        layers[z] = mr;
                    }
                }
            }
            return mr;
        }

        public void SetValueAtCoords(double longitude, double latitude, double z, double value)
        {
            // Does nothing on an empty stack; otherwise only the layer at the nearest Z is
            // written.
            if (layers.Count == 0) return;
            GetModifiableLayer(GetNearestZForZValue(z)).SetValueAtCoords(longitude, latitude, value);
        }

        public void SetValueAtCoords(double longitude, double latitude, double value)
        {
            // The loop runs over a copy of the keys because GetModifiableLayer may reassign
            // dictionary entries, which would invalidate an enumerator over layers itself.
            foreach (double z in ZValueList)
                GetModifiableLayer(z).SetValueAtCoords(longitude, latitude, value);
        }

        public long CountNonNullValues()
        {
            // Sums over the layers, so each cell is counted once per layer.
            return layers.Values.Sum(l => l.CountNonNullValues());
        }

        /// <summary>
        /// Concatenates the layer values in ascending Z order and adds up the per-layer counts;
        /// excludeNAN is passed to each layer.
        /// </summary>
        public List<double> GetAllValues(out int numValidcells, out int numNullCells, bool excludeNAN = true)
        {
            List<double> result = new List<double>();
            numValidcells = 0;
            numNullCells = 0;
            foreach (IRaster2D l in layers.Values)
            {
                int valid, nulls;
                result.AddRange(l.GetAllValues(out valid, out nulls, excludeNAN));
                numValidcells += valid;
                numNullCells += nulls;
            }
            return result;
        }

        public void ClearAllLayers()
        {
            layers.Clear();
        }

        public bool Contains(string varName)
        {
            // Matches either the stack's own name or the name of any layer.
            return Name == varName || layers.Values.Any(l => l.Name == varName);
        }

        public NumericRangeD GetGlobalMinMaxRange()
        {
            // Both bounds start as NaN, and a layer whose MinValue or MaxValue is NaN is ignored,
            // so an empty stack or one with no valid layer returns NaN bounds.
            double min = double.NaN, max = double.NaN;
            foreach (IRaster2D l in layers.Values)
            {
                double lmin = l.MinValue, lmax = l.MaxValue;
                if (!double.IsNaN(lmin) && (double.IsNaN(min) || lmin < min)) min = lmin;
                if (!double.IsNaN(lmax) && (double.IsNaN(max) || lmax > max)) max = lmax;
            }
            return new NumericRangeD(min, max);
        }

        /// <summary>
        /// Capa media (celda a celda, de los valores no nulos) de las capas cuyo Z esta en el rango;
        /// si ninguna lo esta, la capa mas cercana al centro del rango. Se llama como la variable 3D.
        /// </summary>
        public IRaster2D GetMeanRasterForZRange(NumericRangeD range)
        {
            if (layers.Count == 0) return null;
            // Both ends are inclusive. With layers at 2000, 2010 and 2020, the range 2005..2015
            // selects only 2010. The range 2011..2015 selects none, so the layer nearest the mean
            // 2013, which is 2010, is used.
            List<IRaster2D> inRange = layers.Where(kv => kv.Key >= range.Min && kv.Key <= range.Max).Select(kv => kv.Value).ToList();
            if (inRange.Count == 0) inRange.Add(layers[GetNearestZForZValue(range.Mean)]);
            double[,] sum = null;
            int[,] count = null;
            foreach (IRaster2D l in inRange)
            {
                // The first matrix sets the size of sum and count, and a cell is added only when
                // it is not NaN, so each cell is averaged over the layers that have a value there.
                double[,] m = l.GetDataMatrixCopy();
                if (sum == null)
                {
                    sum = new double[m.GetLength(0), m.GetLength(1)];
                    count = new int[m.GetLength(0), m.GetLength(1)];
                }
                for (int r = 0; r < m.GetLength(0); r++)
                    for (int c = 0; c < m.GetLength(1); c++)
                        if (!double.IsNaN(m[r, c])) { sum[r, c] += m[r, c]; count[r, c]++; }
            }
            for (int r = 0; r < sum.GetLength(0); r++)
                for (int c = 0; c < sum.GetLength(1); c++)
                    sum[r, c] = count[r, c] == 0 ? double.NaN : sum[r, c] / count[r, c];
            IRaster2D first = inRange[0];
            // The result takes the stack's name, the first selected layer's type, bounds, cell
            // size and no-data value, and the range mean as its Z.
            InMemoryRaster result = new InMemoryRaster(Name, first.Type, sum, first.getBounds(), first.CellSizeMinutes, first.NoDataValue, true, ZValueType, range.Mean);
            result.Description = Description;
            result.TypeID = TypeID;
            result.ShortName = first.ShortName;
            result.Units = first.Units;
            return result;
        }

        // Copia con las mismas capas (las capas no se copian)
        public Raster3D ShallowCopy()
        {
            // Metadata is copied but the layer objects are shared, so a later write that wraps a
            // layer in one stack leaves the other stack holding the unwrapped layer.
            Raster3D copy = new Raster3D(Name, TypeID);
            copy.Description = Description;
            copy.ZValueType = ZValueType;
            foreach (var kv in layers) copy.layers.Add(kv.Key, kv.Value);
            return copy;
        }

        internal Raster3D CopyWithLayers(IEnumerable<double> zList)
        {
            Raster3D copy = new Raster3D(Name, TypeID);
            copy.Description = Description;
            copy.ZValueType = ZValueType;
            // Z values that are not stored are skipped, and repeated values in zList reassign the
            // same layer.
            foreach (double z in zList)
                if (layers.ContainsKey(z)) copy.layers[z] = layers[z];
            return copy;
        }

        public Raster3D Rescale(double cellsizeMinutes, string newName)
        {
            Raster3D result = new Raster3D(newName, TypeID);
            result.Description = Description;
            result.ZValueType = ZValueType;
            foreach (var kv in layers)
                result.layers.Add(kv.Key, kv.Value.Rescale(cellsizeMinutes, kv.Value.Name, MatrixUtils.MatrixRescale.MatrixRescaleMode.Mean));
            return result;
        }

        public Raster3D GetMaskedVariable(World1x1MinBitMatrix MatrixMask, string newName)
        {
            Raster3D result = new Raster3D(newName, TypeID);
            result.Description = Description;
            result.ZValueType = ZValueType;
            foreach (var kv in layers)
                result.layers.Add(kv.Key, kv.Value.GetMaskedVariable(MatrixMask, kv.Value.Name));
            return result;
        }

        /// <summary>
        /// Guarda cada capa como ESRI ASCII grid: &lt;fichero sin extension&gt;_Z&lt;z&gt;.asc
        /// </summary>
        public void SaveTo(string filename)
        {
            // The folder is empty for a bare file name, and then each layer file is written under
            // its plain name.
            string folder = Path.GetDirectoryName(filename);
            string baseName = Path.GetFileNameWithoutExtension(filename);
            foreach (var kv in layers)
            {
                // Z is formatted with the invariant culture so that the decimal separator is
                // always a point; for example, "temp.asc" with Z 2000.5 gives "temp_Z2000.5.asc".
                string file = baseName + "_Z" + kv.Key.ToString(CultureInfo.InvariantCulture) + ".asc";
                kv.Value.SaveTo(string.IsNullOrEmpty(folder) ? file : Path.Combine(folder, file));
            }
        }

        public byte[] Pack()
        {
            // The layout is: version, name, description, TypeID, Z meaning and layer count, then
            // for each layer in ascending Z its Z and its packed bytes as a byte vector; a null
            // name or description is written as an empty string.
            List<byte> pack = new List<byte>();
            ModestRLib.PackHelper.AddIntToPack(pack, PACKVERSION);
            ModestRLib.PackHelper.AddStringToPack(pack, Name ?? "");
            ModestRLib.PackHelper.AddStringToPack(pack, Description ?? "");
            ModestRLib.PackHelper.AddIntToPack(pack, TypeID);
            ModestRLib.PackHelper.AddIntToPack(pack, Raster.ZValueMeaningToInt(ZValueType));
            ModestRLib.PackHelper.AddIntToPack(pack, layers.Count);
            foreach (var kv in layers)
            {
                ModestRLib.PackHelper.AddDoubleToPack(pack, kv.Key);
                ModestRLib.PackHelper.AddByteVectorToPack(pack, kv.Value.Pack());
            }
            return pack.ToArray();
        }

        /// <summary>
        /// Reads the fields in the order Pack writes them and advances index past the whole stack,
        /// so further items can follow in the same buffer.
        /// </summary>
        public static Raster3D ReadFromPack(byte[] data, ref int index)
        {
            int version = ModestRLib.PackHelper.ReadInt(data, ref index);
            if (version != PACKVERSION) throw new Exception("Error: unknown 3D raster data version " + version);
            Raster3D result = new Raster3D(ModestRLib.PackHelper.ReadString(data, ref index));
            result.Description = ModestRLib.PackHelper.ReadString(data, ref index);
            result.TypeID = ModestRLib.PackHelper.ReadInt(data, ref index);
            result.ZValueType = Raster.IntToZValueMeaning(ModestRLib.PackHelper.ReadInt(data, ref index));
            int n = ModestRLib.PackHelper.ReadInt(data, ref index);
            for (int i = 0; i < n; i++)
            {
                double z = ModestRLib.PackHelper.ReadDouble(data, ref index);
                byte[] layerData = ModestRLib.PackHelper.ReadByteVector(data, ref index);
                // Each layer's bytes are a separate array, so reading it starts at index zero.
                int layerIndex = 0;
                // Layers are stored directly rather than through Add, so ZValueType keeps the
                // packed value instead of taking the first layer's.
                result.layers[z] = Raster.ReadFromPack(layerData, ref layerIndex);
            }
            return result;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Lista de variables 3D.
    /// </summary>
    public class Raster3DDataset : List<Raster3D>
    {
        public Raster3DDataset() : base() { }

        /// <summary>
        /// Copies only the list of references; the Raster3D objects are shared with the source.
        /// </summary>
        public Raster3DDataset(Raster3DDataset other) : base(other) { }

        public Raster3DDataset ShallowCopy()
        {
            Raster3DDataset result = new Raster3DDataset();
            // Each variable is shallow-copied, so the stacks are new but their layers are shared.
            foreach (Raster3D r in this) result.Add(r.ShallowCopy());
            return result;
        }

        // Solo las capas cuyo Z esta en el rango
        public Raster3DDataset GetRaster3DSetForZValueRange(NumericRangeD range)
        {
            Raster3DDataset result = new Raster3DDataset();
            foreach (Raster3D r in this)
                result.Add(r.CopyWithLayers(r.ZValueList.Where(z => z >= range.Min && z <= range.Max)));
            return result;
        }

        // Solo las capas de la lista de Z (con useNearestZ, la capa de Z mas cercano a cada valor)
        public Raster3DDataset GetRaster3DSetForZValueList(IEnumerable<double> zList, bool useNearestZ)
        {
            Raster3DDataset result = new Raster3DDataset();
            foreach (Raster3D r in this)
            {
                // With useNearestZ, each requested Z is mapped to this variable's nearest stored
                // Z, and Distinct drops repeats when several requests map to one layer.
                IEnumerable<double> zs = useNearestZ ? zList.Select(z => r.GetNearestZForZValue(z)) : zList;
                result.Add(r.CopyWithLayers(zs.Distinct().ToList()));
            }
            return result;
        }

        public List<IRaster2D> GetMeanRastersForRange(NumericRangeD range)
        {
            // Gives one entry per variable in list order; an empty variable contributes null.
            return this.Select(r => r.GetMeanRasterForZRange(range)).ToList();
        }

        // Valores Z de todas las variables, ordenados y sin repetir
        public List<double> ZDimensionList
        {
            // Gives the union of the Z values of all variables, in ascending order.
            get { return this.SelectMany(r => r.ZValueList).Distinct().OrderBy(z => z).ToList(); }
        }
    }
}
