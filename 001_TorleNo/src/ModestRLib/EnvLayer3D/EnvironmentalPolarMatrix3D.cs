/*
 * Stores one environmental polar layer as a set of 2D polar matrices keyed by a numeric Z value,
 * and can pack, save, slice, report and query that set as a single layer. The Z meaning comes from
 * the source rasters, and the used variable names come from their names. Lookups by Z fall back to
 * the nearest key within a small tolerance. Grid and coordinate properties are read from one
 * slice. Valid-condition tests project occurrence samples into polar space, either through the
 * slice whose Z is chosen for each sample or through per-variable mean rasters read from the
 * environmental database. Those mean rasters need the current-to-original variable mapping set
 * first, and Pack/UnPack keep a versioned byte layout that ends with the Z meaning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Rasters;
using TorleNo;
using MathUtils;
using ModestRLib.EnvLayers;
using ModestRLib.EnvLayer2D;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;

namespace ModestRLib.EnvLayer3D
{
    public class EnvironmentalPolarMatrix3D : IEnvironmentalLayer
    {
        /// <summary>
        /// Written first by Pack and read back by UnPack to pick a decoder; version 3 is the layout
        /// that adds a trailing Z-meaning int after the version 1/2 body.
        /// </summary>
        private const int CLASSVERSION = 3;
        private string name;
        private string description;
        /// <summary>
        /// Maps each Z value to its 2D slice; the dictionary has no order, so members that need Z
        /// order sort the keys explicitly.
        /// </summary>
        private Dictionary<double, ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D> internalData = new Dictionary<double, ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D>();
        /// <summary>
        /// Maps each used variable name to its counterpart name in the environmental database;
        /// stays null until one of the setters runs, and the lookups that depend on it throw while
        /// it is null.
        /// </summary>
        private Dictionary<string, string> VarCurrentToOriginal;
        /// <summary>
        /// Keeps the variable order used when building the list of original names and the list of
        /// rasters to read.
        /// </summary>
        List<string> UsedVarList;

        RasterZValueMeaning _ZValueType = RasterZValueMeaning.Other;


        /// <summary>
        /// Leaves every field at its default so the subset and unpack code can fill the fields
        /// directly; _ZValueType stays Other unless set afterwards.
        /// </summary>
        private EnvironmentalPolarMatrix3D() 
        { 
        }

        /// <summary>
        /// Takes only the variable names and the Z meaning of the first raster; the slices
        /// themselves are added later through Add or the indexer.
        /// </summary>
        public EnvironmentalPolarMatrix3D(Raster3DDataset VarList)
        {
            if (VarList == null || VarList.Count == 0) throw new Exception("Cannot create EnvironmentalPolarMatrix3D from a void list of variables");
            this.UsedVarList = VarList.Select(op => op.Name).ToList();
            this._ZValueType = VarList[0].ZValueType;
        }


        public EnvLayerType LayerType { get { return EnvLayerType.Layer3D; } }

        bool _OnTheFlyCEL = false;
        public bool OnTheFlyCEL
        {
            get
            {
                return _OnTheFlyCEL;
            }
            set
            {
                _OnTheFlyCEL=value;
            }
        }

        /// <summary>
        /// Equality is by layer type and name only, so two layers with different slices but the
        /// same name compare equal.
        /// </summary>
        public bool IsEqualTo(IEnvironmentalLayer otherlayer)
        {
            if (otherlayer.LayerType != this.LayerType) return false;
            if (otherlayer.Name != this.Name) return false;
            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is EnvironmentalPolarMatrix3D)) return false;
            return this.IsEqualTo(obj as IEnvironmentalLayer);
        }

        /// <summary>
        /// Reading Name here can assign a generated name, so the hash of an unnamed layer is fixed
        /// by its first read.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Name.GetHashCode();
        }

        public EnvironmentalPolarMatrix3D As3DLayer()
        {
            return this;
        }

        /// <summary>
        /// A 3D layer has no 2D view, so this accessor always throws.
        /// </summary>
        public ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D As2DLayer()
        {
            throw new Exception("this is not an EnvironmentalPolarMatrix2D");
        }

        /// <summary>
        /// A blank name is replaced by "Layer3D_" plus a new GUID on first read and kept
        /// afterwards, so repeated reads return the same value.
        /// </summary>
        public string Name { 
            get { 
                if (String.IsNullOrWhiteSpace(name)) {
                    name = "Layer3D_"+Guid.NewGuid().ToString();
                }
                return name; 
            } 
            set 
            {
                name = value;
            } 
        }

        /// <summary>
        /// Bounds are inclusive on both ends, and the subset holds the same 2D matrix instances
        /// rather than copies, so changes to a slice show in both layers. VarCurrentToOriginal must
        /// already be set, because the dictionary copy constructor throws on null.
        /// </summary>
        public EnvironmentalPolarMatrix3D getZRangeSubSet(double fromZ, double toZ)
        {
            EnvironmentalPolarMatrix3D ret = new EnvironmentalPolarMatrix3D();

            foreach (double z in internalData.Keys.Where(z => z >= fromZ && z <= toZ))
            {
                ret.internalData.Add(z, this.internalData[z]);
            }
            ret.name = this.name;
            ret.description = this.description;
            ret._ZValueType = this._ZValueType;
            ret.VarCurrentToOriginal = new Dictionary<string,string>(this.VarCurrentToOriginal);
            ret.UsedVarList = this.UsedVarList.ToList();
            return ret;
        }

        /// <summary>
        /// Renames each slice as prefix + "_" + Z in ascending Z order, e.g. prefix "Sst" and Z 2.5
        /// give "Sst_2.5"; the Z text follows the current culture's number format.
        /// </summary>
        public void SetSubLayersNamePrefix(string name)
        {
            foreach (double z in internalData.Keys.OrderBy(p => p)) {
                ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D pm2d = internalData[z];
                pm2d.Name = name + "_" + z.ToString();
            }
        }

        public string Description { 
            get { 
                return description; 
            } 
            set 
            {
                description = value;
            }
        }

        public int Count()
        {
            return internalData.Count;
        }

        /// <summary>
        /// This property and the grid properties below read from whichever slice the dictionary
        /// enumerates first, and they throw when the layer has no slices.
        /// </summary>
        public int ColCount {
            get { return internalData.First().Value.ColCount; }
        }

        public int RowCount { 
            get { return internalData.First().Value.RowCount; }
        }

        /// <summary>
        /// Returns a fresh sorted copy of the keys, so callers can change it without affecting the
        /// layer.
        /// </summary>
        public List<double> ZDimensionList {
            get { return internalData.Keys.OrderBy(p => p).ToList(); }
        }

        /// <summary>
        /// Dictionary.Add throws on a Z value already present; use the indexer setter to replace a
        /// slice.
        /// </summary>
        public void Add(double ZValue, ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D pmatrix)
        {
            internalData.Add(ZValue, pmatrix);
        }

        /// <summary>
        /// Unlike the grid properties, this picks the slice with the lowest Z, and it throws when
        /// the layer is empty.
        /// </summary>
        public ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D First()
        {
            return this[internalData.Keys.Min()];
        }

        /// <summary>
        /// Min and Max of the keys; throws when there are no slices.
        /// </summary>
        public NumericRangeD GetZValueRange() 
        {
            return new NumericRangeD(internalData.Keys.Min(), internalData.Keys.Max());
        }

        /// <summary>
        /// An exact key match wins. Otherwise the closest key within 0.000001 is taken: the
        /// tolerance shrinks to each better distance, so with keys 10.0 and 10.0000008 a query of
        /// 10.0000005 returns the second (distance 3e-7 against 5e-7), and a later key at an equal
        /// distance also wins because the test is &lt;=.
        /// </summary>
        public ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D this[double zValue]
        {
            get
            {
                ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D matrix = null;
                if (!internalData.ContainsKey(zValue)) {
                    double deltaZ = 0.000001;
                    foreach (var data in internalData)
                    {
                        if (Math.Abs(data.Key - zValue) <= deltaZ) { matrix = data.Value; deltaZ = Math.Abs(data.Key - zValue); }
                    }
                }else{
                    matrix = internalData[zValue];
                }
                if (matrix == null) throw new Exception("Error: the 3D environmental layer has no 2D layer for Z value " + zValue.ToString());
                return matrix;
            }
            set
            {
                // The setter stores under the exact key given, adding a new slice or replacing one
                // without any tolerance matching.
                internalData[zValue] = value;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when there are no slices, unlike the other grid
        /// accessors.
        /// </summary>
        public CoordsRectangle GetCoordsRectangle()
        {
            if (this.internalData.Count > 0) return this.internalData.First().Value.GetCoordsRectangle();
            else return null;
        }

        public double CellSizeMinutes { get { return this.internalData.First().Value.CellSizeMinutes; } }

        public Point getMatrixPosForCoords(double longitude, double latitude)
        {
            return this.internalData.First().Value.getMatrixPosForCoords(longitude, latitude);
        }

        public PointD GetMatrixValue(int X, int Y) // this should be used when accessing a value using integer matrix positions 
        {
            throw new Exception("Not supported en 3D layers");
        }

        public double MinAbsoluteXValue { get { return this.internalData.First().Value.MinAbsoluteXValue; } }
        public double MaxAbsoluteXValue { get { return this.internalData.First().Value.MaxAbsoluteXValue; } }
        public double MinAbsoluteYValue { get { return this.internalData.First().Value.MinAbsoluteYValue; } }
        public double MaxAbsoluteYValue { get { return this.internalData.First().Value.MaxAbsoluteYValue; } }

        public RasterZValueMeaning ZValueType => _ZValueType; 
        /// <summary>
        /// For DateTime layers the Z value is read as ticks and shown as "yyyy/MM/dd HH:mm:ss";
        /// other layers use the default double text.
        /// </summary>
        public string ZValueAsString (double zvalue){ 
            string ret = ""; 
            if (ZValueType == RasterZValueMeaning.DateTime) { 
                DateTimeEx dt = DateTimeEx.FromTicks(zvalue); 
                ret = dt.ToString("yyyy/MM/dd HH:mm:ss"); 
            } else { 
                ret = zvalue.ToString(); 
            } 
            return ret; 
        }

        /// <summary>
        /// Adds the MR3DCEL extension through the helper when needed and writes the Pack output;
        /// any exception, whether while packing or writing, gives false instead of propagating.
        /// </summary>
        public bool SaveToFile(String file)
        {
            try
            {
                file = Utils.AddExtensionToFileIfNeeded(file, "MR3DCEL");
                File.WriteAllBytes(file, this.Pack());
                return true;
            }catch {
                return false;}
        }

        /// <summary>
        /// Writes one 2D report per slice in ascending Z order, with file prefix Z + "_" + prefix
        /// (Z 5 and prefix "rep" give "5_rep"), and reuses one screenshot helper for all slices.
        /// MaxSteps is the slice count plus one. Step is advanced before the cancel check, and the
        /// first failed slice stops the loop with false and the slice's error in errtask.
        /// </summary>
        public bool SaveReport(String folder, String prefix, List<String> VarLabelsForScale, EnvLayerReportOptions reportOptions,
                                ref RasterClipExportingStatus exportingStatus, out Exception errtask)
        {
            errtask = null;
            MapScreenShoot mss = new MapScreenShoot();
            mss.UseFastRepaint = true;
            exportingStatus.MaxSteps = internalData.Count + 1;
            foreach (double z in internalData.Keys.OrderBy(p => p))
            {
                exportingStatus.Step++;
                if (exportingStatus.Canceled) return false;
                ModestRLib.EnvLayer2D.EnvironmentalPolarMatrix2D pm2d = internalData[z];
                bool rep = pm2d.Save2DEnvLayerReport(folder, z.ToString() + "_" + prefix, VarLabelsForScale,
                                                                        reportOptions, mss, ref exportingStatus, out errtask);
                if (!rep) return false;
            }
            return true;
        }
        
        /// <summary>
        /// Builds calculation parameters that use only occurrences with a Z value and the layer's
        /// full Z range, then runs the same test as GetValidConditionsForMap.
        /// </summary>
        public IPolarMapValidConditions TestValidConditionsForMap(MapMacroOperationList mapa, NOOContrib3DCalcParams.ZMeaning zMeaning,
                                                                    MapProperties mapProperties)
        {                                
            NOOContrib3DCalcParams mapParams = NOOContrib3DCalcParams.GetKernel3DCalcParams(mapa,
                                                            zMeaning,
                                                            NOOContrib3DCalcParams.SamplesZValueModes.UseOccurrencesWithZOnly,
                                                            GetZValueRange(), 0);
            return this.GetValidConditionsForMap(mapParams, mapProperties);
        }

        /// <summary>
        /// Counts distinct samples inside the Z calculation range. With fewer than three, an empty
        /// conditions object is returned unless the mean-layer samples are required and make up the
        /// shortfall: for example 2 Z samples plus 1 mean-layer sample give 3 and the test goes on.
        /// Z samples and mean-layer samples then add points to the same conditions object.
        /// </summary>
        public IPolarMapValidConditions GetValidConditionsForMap(NOOContrib3DCalcParams mapParams, MapProperties mapProperties)
        {
            Polar3DMapValidConditions polarMapValidConditions = new Polar3DMapValidConditions(this);
            NumericRangeD ZValueRange = mapParams.ZCalculationRange;

            int totalSamplesWithZValue = mapParams.SamplesWithZValue == null ? 0 : mapParams.SamplesWithZValue.Where(c => c.Z >= ZValueRange.Min 
                                        && c.Z <= ZValueRange.Max).Distinct().Count();

            if (totalSamplesWithZValue < 3)  
            {
                if (!mapParams.RequiresMeanEnvLayer || totalSamplesWithZValue + mapParams.SamplesForMeanEnvLayer.Count < 3)
                {
                    return polarMapValidConditions;
                }
            }

            if (mapParams.SamplesWithZValue != null && mapParams.SamplesWithZValue.Count > 0)
            {
                // The range filter and Distinct are applied again, so the same samples that passed
                // the count are the ones projected.
                List<Point3D> samplesList = mapParams.SamplesWithZValue.Where(c => c.Z >= ZValueRange.Min && c.Z <= ZValueRange.Max).Distinct().ToList();
                addValidConditionsForSamplesWithZValue(samplesList, polarMapValidConditions);
            }

            if (mapParams.RequiresMeanEnvLayer)
            {
                addValidConditionsForSamplesUsingMeanZLayer(mapParams, mapProperties, polarMapValidConditions);
            }

            return polarMapValidConditions;
        }

        /// <summary>
        /// Opens the environmental database for these map properties and resolves the original
        /// rasters through the overload below.
        /// </summary>
        public Raster3DDataset getOrigEnvVarList(MapProperties mapProperties)
        {
            var DBvariables = new TorleNo.ModestREnvDataDB(mapProperties);
            return getOrigEnvVarList(DBvariables);
        }

        /// <summary>
        /// Averages each original 3D raster over the Z calculation range into a 2D raster, then
        /// projects every sample inside the layer rectangle through the first slice's polar
        /// projection.
        /// </summary>
        private void addValidConditionsForSamplesUsingMeanZLayer(NOOContrib3DCalcParams mapParams, MapProperties mapProperties,
                                                                    Polar3DMapValidConditions polarMapValidConditions)
        {
            NumericRangeD ZValueRange = mapParams.ZCalculationRange;
            List<Point3D> samples = mapParams.SamplesForMeanEnvLayer;
            // Nothing is counted when there are no mean-layer samples, so both totals stay as they
            // were.
            if (samples == null || samples.Count == 0) return;
            Raster3DDataset r3DatasetToRead = getOrigEnvVarList(mapProperties);
            CoordsRectangle rectArea = GetCoordsRectangle();
            int totalMapPoints = 0;
            int totalNotNullPoints = 0;
            EnvironmentalPolarMatrix2D polarMatrix = this.internalData.First().Value;
            List<IRaster2D> MeanRastersByZValue = new List<IRaster2D> ();
            foreach (var r3d in r3DatasetToRead)
            {
                IRaster2D r2d = r3d.GetMeanRasterForZRange(ZValueRange);
                // Each mean raster is renamed to the first original variable name for which
                // r3d.Contains returns true, so the projection can match values by variable name.
                String varName = polarMatrix.getOriginalVarList().First(t => r3d.Contains(t));
                r2d.Name = varName;
                MeanRastersByZValue.Add(r2d);
            }
            List<double> ZValueList = internalData.Keys.ToList();
            Parallel.ForEach(samples, sample => {
                // The lock on this runs the sample bodies one at a time, so the parallel loop
                // gives no concurrent projection.
                lock (this)
                {
                    Application.DoEvents();
                    Interlocked.Increment(ref totalMapPoints);
                    if (rectArea.Contains(sample.ToPointF()))
                    {
                        Dictionary<string, double> environmentalVarListForPoint = new Dictionary<string, double>();
                        foreach (IRaster2D r2d in MeanRastersByZValue)
                        {
                            double val = r2d.getValueAtCoords(sample.X, sample.Y);
                            // A NaN from any mean raster leaves the lambda for this sample only;
                            // the sample is still counted in totalMapPoints but adds no point.
                            if (double.IsNaN(val)) { return; }
                            environmentalVarListForPoint.Add(r2d.Name, r2d.getValueAtCoords(sample.X, sample.Y));
                        }
                        PointD polarPointForSample = polarMatrix.ProjectValuesInPolarSpace(environmentalVarListForPoint);
                        // Samples whose values cannot be projected come back null and are left out
                        // of the checked total.
                        if (polarPointForSample != null)
                        {
                            lock (polarMapValidConditions)
                            {
                                totalNotNullPoints++;
                                polarMapValidConditions.AddPoint(polarPointForSample, sample.ToPointF());
                            }
                        }
                    }
                }
            });
            // TotalTestPoints counts every sample, inside the rectangle or not, while
            // TotalCheckedPoints counts only the ones that produced a polar point.
            polarMapValidConditions.TotalCheckedPoints += totalNotNullPoints;
            polarMapValidConditions.TotalTestPoints += totalMapPoints;
        }

        /// <summary>
        /// Each sample is read from the slice whose Z key Others.GetNearestValue picks for the
        /// sample's Z from the layer's Z list, at the sample's X and Y, with no averaging across Z.
        /// </summary>
        private void addValidConditionsForSamplesWithZValue(List<Point3D> samplesList, Polar3DMapValidConditions polarMapValidConditions)
        {
            if (samplesList == null || samplesList.Count == 0) return;
            CoordsRectangle rectArea = GetCoordsRectangle();
            int totalMapPoints = 0;
            int totalNotNullPoints = 0;
            List<double> ZValueList = internalData.Keys.ToList();
            // Sample bodies run concurrently here: totalMapPoints uses Interlocked, and the
            // not-null count and AddPoint share one lock on the conditions object.
            Parallel.ForEach(samplesList, sample => {
                Application.DoEvents();
                Interlocked.Increment(ref totalMapPoints);
                if (rectArea.Contains(sample.ToPointF())) {
                    double nearestZValue = Others.GetNearestValue(ZValueList, sample.Z);
                    PointD pd = internalData[nearestZValue].getValueAtCoords(sample.X, sample.Y);
                    if (pd != null) { 
                        lock(polarMapValidConditions){
                            totalNotNullPoints++;
                            polarMapValidConditions.AddPoint(pd, sample.ToPointF()); 
                        }
                    }
                }
            });

            polarMapValidConditions.TotalCheckedPoints += totalNotNullPoints;
            polarMapValidConditions.TotalTestPoints += totalMapPoints;
        }

        /// <summary>
        /// The density image is drawn by the lowest-Z slice, so the polar axes come from that
        /// slice.
        /// </summary>
        public Bitmap PaintValidConditionsDensityMapInPolarSpace(Size imageSizeTotal, List<string> VarLabels, 
                                                                 double[,] densityMatrix,
                                                                double mindensityValue, double maxdensityValue, float FontSize = 15f)
        {
            return this.First().PaintValidConditionsDensityMapInPolarSpace(imageSizeTotal, VarLabels, densityMatrix, mindensityValue, maxdensityValue, FontSize);
        }
          
        public List<string> getUsedVarList()
        {
            return this.UsedVarList;
        }

        /// <summary>
        /// Maps each used name in UsedVarList order to its database name, and throws when the
        /// mapping is missing; a used name with no entry raises KeyNotFoundException.
        /// </summary>
        public List<string> getOriginalVarList()
        {
            if (this.VarCurrentToOriginal == null) throw new Exception("Error EnvironmentalPolarMatrix.getOriginalVarList: VarCurrentToOriginal has not been set");
            return this.UsedVarList.Select(op => VarCurrentToOriginal[op]).ToList(); 
        }

        public List<string> getShortOriginalVarList()
        {
            if (this.VarCurrentToOriginal == null) throw new Exception("Error EnvironmentalPolarMatrix.getOriginalVarList: VarCurrentToOriginal has not been set");
            // Truncates each original name to at most six characters, e.g. "temperature" becomes
            // "temper", while shorter names stay whole.
            return this.UsedVarList.Select(op => VarCurrentToOriginal[op].Substring(0, Math.Min(6, VarCurrentToOriginal[op].Length))).ToList();
        }

        public Dictionary<string, string> getVarCurrentToOriginal()  // dictionary containing the counterpart of every used variable in the Database.
        {                               // if counterpart double equals its counterpart (meaning, if key equals value) then it means the variable
            return VarCurrentToOriginal;      // comes from Environmental Species Tolerances
        }

        /// <summary>
        /// Identity mapping, used when the layer's variable names already are the database names.
        /// </summary>
        public void setDefaultVarCurrentToOriginal() //setting the counterpart of each variable to itself.
        {
            VarCurrentToOriginal = new Dictionary<string, string>();
            foreach (string var in UsedVarList)
            {
                VarCurrentToOriginal.Add(var, var);
            }
        }

        /// <summary>
        /// Copies only the entries for names in UsedVarList, so extra keys in the argument are
        /// ignored. A missing key, or any error including the count check, replaces the mapping
        /// with a new object and ends in the same generic exception.
        /// </summary>
        public void setVarCurrentToOriginal(Dictionary<String, String> dVarCurrentToOriginal) // setting the dictionary, it may have changed in 
        {                                                                 // order to be adapred to the different envir. db.
            try
            {
                VarCurrentToOriginal = new Dictionary<string, string>();
                foreach (string var in UsedVarList)
                {
                    VarCurrentToOriginal.Add(var, dVarCurrentToOriginal[var]);
                }
                if (this.UsedVarList.Count != this.VarCurrentToOriginal.Count)
                {
                    VarCurrentToOriginal = new Dictionary<string, string>();
                    throw new Exception("Error setVarCurrentToOriginal: cannot modify number of variables in an EnvironmentalPolarMatrix");
                }
            }
            catch
            {
                throw new Exception("Error setVarCurrentToOriginal: cannot modify number of variables in an EnvironmentalPolarMatrix");
            }
        }

        /// <summary>
        /// Matches each used name to a key raster with the same Name and stores that raster's
        /// mapped counterpart name. A used name with no matching key makes First throw, which is
        /// reported as the generic count exception.
        /// </summary>
        public void setVarCurrentToOriginal(Dictionary<Raster3D, Raster3D> dVarCurrentToOriginal) // setting the dictionary, it may have changed in 
        {                                                                 // order to be adapred to the different envir. db.
            try
            {
                VarCurrentToOriginal = new Dictionary<string, string>();
                foreach (string v in UsedVarList)
                {
                    Raster3D var = dVarCurrentToOriginal.Keys.First(op => op.Name == v);
                    VarCurrentToOriginal.Add(v, dVarCurrentToOriginal[var].Name);
                }
                if (this.UsedVarList.Count != this.VarCurrentToOriginal.Count)
                {
                    VarCurrentToOriginal = new Dictionary<string, string>();
                    throw new Exception("Error setVarCurrentToOriginal: cannot modify number of variables in an EnvironmentalPolarMatrix");
                }
            }
            catch
            {
                throw new Exception("Error setVarCurrentToOriginal: cannot modify number of variables in an EnvironmentalPolarMatrix");
            }
        }

        /// <summary>
        /// Builds the candidate list from the database's 3D type IDs for these map properties and
        /// runs the list-based check below.
        /// </summary>
        public bool CheckAllVarsExist(MapProperties mapProperties, out List<string> MissingVars) // returns true if it exists in env.db raster.
        {                                                                    // it can be used to check if there are any changes from original database.
            return CheckAllVarsExist((new TorleNo.ModestREnvDataDB(mapProperties)).Get3DTypeIDs().Values.ToList(), out MissingVars);
        }

        public bool CheckAllVarsExist(ModestREnvDataDB listaVariables, out List<string> MissingVars) // returns true if it exists in env.db raster.
        {
            return CheckAllVarsExist(listaVariables.Get3DTypeIDs().Values.ToList(), out MissingVars);
        }

        public bool CheckAllVarsExist(Raster3DDataset listaVariables) // returns true if it exists in env.db raster.
        {
            List<String> l;
            return CheckAllVarsExist(listaVariables, out l);
        }

        /// <summary>
        /// Reduces the dataset to raster names so all overloads end in the string-list check.
        /// </summary>
        public bool CheckAllVarsExist(Raster3DDataset listaVariables, out List<string> MissingVars) // returns true if it exists in env.db raster.
        {
            List<String> l = listaVariables.Select(v => v.Name).ToList();
            return CheckAllVarsExist(l, out MissingVars);
        }


        /// <summary>
        /// Checks the mapped database names, not the current names, against the list with an exact,
        /// case-sensitive comparison, and reports the absent ones in MissingVars.
        /// </summary>
        public bool CheckAllVarsExist(List<string> listaVariables, out List<string> MissingVars) // returns true if it exists in env.db raster.
        {                                                                    // it can be used to check if there are any changes from original database.
            MissingVars = new List<string>();
            if (VarCurrentToOriginal == null || VarCurrentToOriginal.Count == 0)
            {
                throw new Exception("Error CheckAllVarsExist: cannot check variables in an EnvironmentalPolarMatrix without VarCurrentToOriginal");
            }
            try
            {
                MissingVars = VarCurrentToOriginal.Values.Where(op => !(listaVariables.Exists(v => v == op))).ToList();
                if (MissingVars.Count == 0) return true;
                return false;
            }
            catch
            {
                throw new Exception("Error CheckAllVarsExist: cannot check variables in an EnvironmentalPolarMatrix without VarCurrentToOriginal");
            }
        }

        /// <summary>
        /// Fetches one raster per original name in UsedVarList order. A count that differs from the
        /// mapping size counts as missing variables, and every error is rethrown with the inner
        /// message attached.
        /// </summary>
        public  Raster3DDataset  getOrigEnvVarList(ModestREnvDataDB DBvariables)
        {
            try
            {
                List<string> lstVarOriginalEnv = this.getOriginalVarList();
                Raster3DDataset tablaEnvDatos = new Raster3DDataset();
                foreach (string varname in lstVarOriginalEnv)
                    tablaEnvDatos.Add (DBvariables.getRaster3D(varname));
                if (tablaEnvDatos.Count != this.VarCurrentToOriginal.Count)
                {
                    throw new Exception("Error EnvironmentalPolarMatrix.getUsedEnvVarList: cannot retrieve all used variables. Some variables are missing.");
                }
                return tablaEnvDatos;
            }
            catch (Exception e)
            {
                throw new Exception("Error EnvironmentalPolarMatrix.getUsedEnvVarList: cannot retrieve all used variables. Error: " + e.Message);
            }

        }

        /// <summary>
        /// Strict keeps the requested range as is. Any other mode passes the range and the sorted Z
        /// list to NumericRangeD.getInclusiveAdjustedRange.
        /// </summary>
        public NumericRangeD getAdjustedZRange(NumericRangeD initRange, NOOContrib3DCalcParams.RangeAdjustMode SelectedRangeAdjustMode)
        {
            if (SelectedRangeAdjustMode == NOOContrib3DCalcParams.RangeAdjustMode.Strict)
            {
                return initRange;
            }
            else //Inclusive
            {
                return NumericRangeD.getInclusiveAdjustedRange(initRange, ZDimensionList);
            }
        }

        /// <summary>
        /// Layout: int version, int slice count, then for each slice a double Z followed by its
        /// packed bytes, then the used names, the serialized name mapping and the Z-meaning int.
        /// </summary>
        public byte[] Pack()
        {
            List<byte> Data = new List<byte>();

            PackHelper.AddIntToPack(Data, CLASSVERSION);

            if (internalData == null)
            {
                PackHelper.AddIntToPack(Data, 0);
            }
            else
            {
                PackHelper.AddIntToPack(Data, internalData.Count);
                
                // Slices are packed in parallel and appended under the lock, so each Z stays next
                // to its own bytes, but pair order can differ between calls; UnPack rebuilds a
                // dictionary, so the order does not matter when reading.
                Parallel.ForEach(internalData.Keys, d => {  // parallelize .Pack by double z
                    byte[] packeddata = internalData[d].Pack();
                    lock (Data)
                    {
                        PackHelper.AddDoubleToPack(Data, d);
                        PackHelper.AddByteVectorToPack(Data, packeddata);
                    }
                });
            }

            
            PackHelper.AddStringListToPack(Data, this.UsedVarList);
            // A null mapping is replaced with an empty one on the layer itself before serializing,
            // so packing can change what getVarCurrentToOriginal later returns.
            if (VarCurrentToOriginal == null) VarCurrentToOriginal = new Dictionary<string, string>();
            byte[] vo = Utils.SerializeObject(VarCurrentToOriginal);
            PackHelper.AddByteVectorToPack(Data, vo);
            PackHelper.AddIntToPack(Data, Raster.ZValueMeaningToInt(ZValueType));
            return Data.ToArray();
        }

        /// <summary>
        /// The layer is inserted under layername by swapping the name field for the call, and
        /// finally restores it even if insertion throws. A layer that was never named gets null
        /// back and will generate a fresh GUID name on its next read.
        /// </summary>
        public void ExportToFile(string filename, string layername, MapProperties mapProperties)
        {
            ModestREnvLayerDB db = new ModestREnvLayerDB(filename, true);
            string oldName = this.name;
            try
            {
                this.name = layername;
                db.InsertEnvLayer(this);
            }
            finally
            {
                this.name = oldName;
            }
        }

        /// <summary>
        /// Versions 1 and 2 share one body layout and keep the default Z meaning Other; version 3
        /// reads the same body plus the Z meaning; any other version throws.
        /// </summary>
        public static EnvironmentalPolarMatrix3D UnPack(byte[] packedData, bool throwOnMissingVar)
        {
            int index = 0;
            int c = PackHelper.ReadInt(packedData, ref index);
            switch (c)
            {   
                case 1:
                case 2:
                    return UnPackV1(packedData, throwOnMissingVar, out index);
                case CLASSVERSION:
                    return UnPackV3(packedData, throwOnMissingVar, out index);
                default:
                    throw new Exception("EnvironmentalPolarMatrix class version doesn't match. Cannot unpack");
            }
        }

        /// <summary>
        /// Starts again from offset 0 and reads the version int again, so it works on the full
        /// packed buffer. With zero slices it returns straight after the count, leaving the names
        /// and mapping unset.
        /// </summary>
        public static EnvironmentalPolarMatrix3D UnPackV1(byte[] packedData, bool throwOnMissingVar, out int index)
        {
            index = 0;
            EnvironmentalPolarMatrix3D matrix = new EnvironmentalPolarMatrix3D();
            int cv = PackHelper.ReadInt(packedData, ref index);
            int lenData = PackHelper.ReadInt(packedData, ref index);
            if (lenData == 0) { return matrix; }
            for (int i = 0; i < lenData; i++) 
            {
                double d = PackHelper.ReadDouble(packedData, ref index);
                EnvironmentalPolarMatrix2D pm2d = EnvironmentalPolarMatrix2D.UnPack(PackHelper.ReadByteVector(packedData, ref index), throwOnMissingVar);
                matrix.internalData.Add(d, pm2d);
            }
            matrix.UsedVarList = PackHelper.ReadStringList(packedData, ref index);
            byte[] vo;
            vo = vo = PackHelper.ReadByteVector(packedData, ref index);
            // The mapping bytes must deserialize to a string-to-string dictionary, or the cast
            // throws InvalidCastException.
            matrix.VarCurrentToOriginal = (Dictionary<string, string>)Utils.UnSerializeObject(vo);
            return matrix;
        }

        public static EnvironmentalPolarMatrix3D UnPackV3(byte[] packedData, bool throwOnMissingVar, out int index)
        {
            // The Z-meaning int is read from wherever the version 1 body ended, which is why
            // UnPackV1 hands back the index.
            EnvironmentalPolarMatrix3D matrix3d = UnPackV1(packedData, throwOnMissingVar, out index);
            matrix3d._ZValueType = Raster.IntToZValueMeaning(PackHelper.ReadInt(packedData, ref index));
            return matrix3d;
        }


    }
}
