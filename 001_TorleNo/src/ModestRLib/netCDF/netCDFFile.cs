/*
 * Reads a netCDF dataset through the Scientific DataSet library and turns its gridded variables
 * into in-memory 2-D rasters, which can then be stacked into 3-D rasters. The constructor opens
 * the file once. The latitude and longitude dimension names, the geographic bounds and the list of
 * raster variables are then worked out from dimension names, global attributes or coordinate data,
 * and the instance caches them in fields. An import goes from the options overload, which checks
 * the options, to the list overload, which handles variables in parallel, and then to the
 * per-variable method. That method cuts each variable into latitude/longitude slices and writes
 * every cell of a slice into a matrix that spans the target bounds. Metadata, no-data,
 * scale/offset and time-unit helpers supply the names, descriptions, Z values and cell values
 * along that path.
 */
using TorleNo;
using Microsoft.Research.Science.Data;
using ModestRLib.Rasters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ModestRLib.netCDF
{
    /// <summary>
    /// NetCDF Utilities class
    /// Needs netCDF library to be installed in computer to properly work.
    /// </summary>

    public class netCDFFile
    {
        /// <summary>
        /// ShowInstallnetCDFMessage shows this address to the user and also passes it to
        /// Process.Start.
        /// </summary>
        public const string netCDFLIBURL = "https://www.unidata.ucar.edu/downloads/netcdf/ftp/netCDF4.3.3.1-NC4-64.exe";

        //Priority is the order of appearance in each list.
        public static String[] LONGITUDE_MIN_Labels = { "longitude_min", "geospatial_lon_min" };        //must contain longitude_min
        /// <summary>
        /// GetGeoBounds lowercases each global attribute key before looking it up in these arrays,
        /// so an entry here only matches if it is itself all lowercase.
        /// </summary>
        public static String[] LONGITUDE_MAX_Labels = { "longitude_max", "geospatial_lon_max" };        //must contain longitude_max
        public static String[] LATITUDE_MAX_Labels = { "latitude_max", "geospatial_lat_max" };        //must contain latitude_max
        public static String[] LATITUDE_MIN_Labels = { "latitude_min", "geospatial_lat_min" };        //must contain latitude_min
        /// <summary>
        /// The search follows the order of this array, not the order of the dataset's dimensions,
        /// and the match is case-sensitive; that is why each spelling is listed separately.
        /// </summary>
        public static String[] LATITUDE_Labels = { "latitude", "lat", "Latitude", "LATITUDE", "LAT", "Lat" };
        public static String[] LONGITUDE_Labels = { "longitude", "lon", "Longitude", "LONGITUDE", "LON", "Lon" };
        /// <summary>
        /// When a dataset has both nav_lon and nav_lat variables, CheckGeoBounds treats it as a
        /// non-regular grid and rejects it.
        /// </summary>
        public static String NAV_LONG_Label = "nav_lon";
        public static String NAV_LAT_Label = "nav_lat";

        private string filename;
        /// <summary>
        /// The constructor opens this dataset, and every instance member reads from it after that.
        /// </summary>
        private Microsoft.Research.Science.Data.DataSet currentDataset;
        /// <summary>
        /// This field and the next are filled on first use by the CurrentLatitudeLabel and
        /// CurrentLongitudeLabel getters.
        /// </summary>
        private string _currentlatitudeLabel;
        private string _currentlongitudeLabel;
        /// <summary>
        /// The BoundsInfo getter fills this on first read, and each call to the instance
        /// CheckGeoBounds replaces it.
        /// </summary>
        private netCDFBoundsInfo _currentBoundsInfo = null;

        #region Public methods

        /// <summary>
        /// The dataset is opened here, so any failure to open or read the file is thrown by
        /// DataSet.Open straight out of the constructor.
        /// </summary>
        public netCDFFile(string Filename)
        {
            filename = Filename;
            currentDataset = Microsoft.Research.Science.Data.DataSet.Open(filename);
        }

        /// <summary>
        /// Returns the first name in LONGITUDE_Labels that exists as a dimension of the dataset, or
        /// null if none does. Only dimensions are searched; a variable with a matching name but no
        /// such dimension is not found.
        /// </summary>
        public static String getLongitudeVarname(DataSet dataset)
        {
            string longitudelabel = null;
            List<String> dimList = dataset.Dimensions.Select(d => d.Name).ToList<string>();
            foreach (string labelname in netCDFFile.LONGITUDE_Labels)
            {
                if (dimList.Contains(labelname))
                {
                    longitudelabel = labelname;
                    break;
                }
            }

            return longitudelabel;
        }


        /// <summary>
        /// Mirrors getLongitudeVarname using LATITUDE_Labels. With dimensions "lat" and "latitude"
        /// both present, it returns "latitude" because that name comes first in the array.
        /// </summary>
        public static String getLatitudeVarname(DataSet dataset)
        {
            string latitudelabel = null;
            List<String> dimList = dataset.Dimensions.Select(d => d.Name).ToList<string>();
            foreach (string labelname in netCDFFile.LATITUDE_Labels)
            {
                if (dimList.Contains(labelname))
                {
                    latitudelabel = labelname;
                    break;
                }
            }

            return latitudelabel;
        }
        
        #endregion
        #region Public properties

        public string CurrentLatitudeLabel
        {
            get
            {
                // IsNullOrWhiteSpace is used as the "not cached yet" test. If the lookup returns
                // null, the search runs again on every read.
                if (String.IsNullOrWhiteSpace(_currentlatitudeLabel))
                {
                    _currentlatitudeLabel = getLatitudeVarname(currentDataset);
                }
                return _currentlatitudeLabel;
            }
        }

        public string CurrentLongitudeLabel
        {
            get
            {
                // Uses the same lazy caching as CurrentLatitudeLabel. A null result is not stored,
                // so the dimension search repeats on each access.
                if (String.IsNullOrWhiteSpace(_currentlongitudeLabel))
                {
                    _currentlongitudeLabel = getLongitudeVarname(currentDataset);
                }
                return _currentlongitudeLabel;
            }
        }
        public DataSet Dataset
        {
            get { return currentDataset; }
        }

        /// <summary>
        /// Maps every dimension except the latitude and longitude ones to its length. For
        /// dimensions time(12), depth(5), lat(180) and lon(360) the result is {time:12, depth:5}.
        /// </summary>
        public Dictionary<String, int> AllDimensionList()
        {
            Dictionary<string, int> dims = new Dictionary<string, int>();

            foreach (Dimension d in Dataset.Dimensions)
            {
                if (d.Name != CurrentLatitudeLabel && d.Name != CurrentLongitudeLabel)
                {
                    dims.Add(d.Name, d.Length);
                }
            }

            return dims;
        }

        /// <summary>
        /// Keeps only the non-latitude/longitude dimensions that at least one raster variable uses.
        /// Each name is added once, in the order first seen while walking the raster variables and
        /// their dimensions.
        /// </summary>
        public Dictionary<String, int> RasterDimensionList()
        {
            List<Variable> AllMonitorables = RasterVariablesList();
            Dictionary<string, int> alldim = this.AllDimensionList();
            Dictionary<string, int> dims = new Dictionary<string, int>();
            if (AllMonitorables != null) foreach (Variable mv in AllMonitorables)
                {
                    foreach (Dimension d in mv.Dimensions)
                    {
                        // The ContainsKey test on dims stops a dimension shared by several
                        // variables from being added twice; without it, Dictionary.Add would
                        // throw.
                        if (alldim.ContainsKey(d.Name) && !dims.ContainsKey(d.Name))
                        {
                            dims.Add(d.Name, alldim[d.Name]);
                        }
                    }
                }
            return dims;
        }

        /// <summary>
        /// Lists every variable whose name is not also a dimension name. This leaves out coordinate
        /// variables such as "time" or "lat" and keeps the data variables.
        /// </summary>
        public List<String> AllVariableNameList()
        {

            List<String> allList = new List<String>();

            foreach (Variable v in Dataset.Variables)
            {
                if (!Dataset.Dimensions.Contains(v.Name))
                {
                    allList.Add(v.Name);
                }
            }

            return allList;
        }

        /// <summary>
        /// A raster variable is a data variable (its name is not a dimension name) that uses both
        /// the current latitude and the current longitude dimensions. It may have any number of
        /// further dimensions.
        /// </summary>
        public List<Variable> RasterVariablesList()
        {

            List<Variable> varList = new List<Variable>();

            foreach (Variable v in Dataset.Variables)
            {
                if (!Dataset.Dimensions.Contains(v.Name))
                {
                    if (v.Dimensions.Contains(CurrentLatitudeLabel) && v.Dimensions.Contains(CurrentLongitudeLabel))
                    {
                        varList.Add(v);
                    }
                }
            }

            return varList;
        }

        /// <summary>
        /// Projects RasterVariablesList to names; the ImportOptionsAppliable check and the default
        /// import both use this list.
        /// </summary>
        public List<String> RasterVariablesNameList()
        {
            List<Variable> VarList = this.RasterVariablesList();
            if (VarList == null)
                return null;
            else
                return VarList.Select(v => v.Name).ToList<String>();
        }

        /// <summary>
        /// Computed on first read without showing any dialogs, then reused until the instance
        /// CheckGeoBounds method is called again.
        /// </summary>
        public netCDFBoundsInfo BoundsInfo
        {
            get
            {
                if (_currentBoundsInfo == null)
                {
                    _currentBoundsInfo = this.CheckGeoBounds(null, false);
                }
                return _currentBoundsInfo;
            }
        }

        /// <summary>
        /// Replaces the cached bounds with a fresh check, so BoundsInfo returns this result
        /// afterwards.
        /// </summary>
        public netCDFBoundsInfo CheckGeoBounds(Form owner, bool showMessages)
        {
            _currentBoundsInfo = netCDFFile.CheckGeoBounds(owner, currentDataset, showMessages);
            return _currentBoundsInfo;
        }

        /// <summary>
        /// Two ways to get the bounds: first the four global attributes named in the *_Labels
        /// arrays, and if any of them is missing or does not convert, the min and max of the
        /// coordinate variables widened by half a cell. If the fallback cannot find latitude and
        /// longitude dimensions, the original exception is rethrown.
        /// </summary>
        public static CoordsRectangle GetGeoBounds(DataSet dataset)
        {
            try
            {
                double LongitudeMin = Convert.ToDouble(dataset.Metadata.First(
                    (kv) => netCDFFile.LONGITUDE_MIN_Labels.Contains(kv.Key.ToLower())).Value);
                double LongitudeMax = Convert.ToDouble(dataset.Metadata.First(
                    (kv) => netCDFFile.LONGITUDE_MAX_Labels.Contains(kv.Key.ToLower())).Value);
                double LatitudeMin = Convert.ToDouble(dataset.Metadata.First(
                    (kv) => netCDFFile.LATITUDE_MIN_Labels.Contains(kv.Key.ToLower())).Value);
                double LatitudeMax = Convert.ToDouble(dataset.Metadata.First(
                    (kv) => netCDFFile.LATITUDE_MAX_Labels.Contains(kv.Key.ToLower())).Value);

                // The arguments are passed as longitude min, longitude max, latitude max, latitude
                // min. That is the order this constructor is given in both branches.
                CoordsRectangle bounds = new CoordsRectangle(LongitudeMin, LongitudeMax, LatitudeMax, LatitudeMin);
                return bounds;
            }
            catch
            {
                //Estimate geoinfo from longitude and latitude data
                String longitudelabel = netCDFFile.getLongitudeVarname(dataset);
                String latitudelabel = netCDFFile.getLatitudeVarname(dataset);
                if (String.IsNullOrEmpty(longitudelabel) || String.IsNullOrEmpty(latitudelabel))
                {
                    // A bare throw rethrows the exception from the metadata attempt, so the caller
                    // sees why the attributes could not be read.
                    throw;
                }
                // Starting at the opposite extremes means the first value read sets both the min
                // and the max.
                double LongitudeMin = Double.MaxValue;
                double LongitudeMax = Double.MinValue;
                double LatitudeMin = Double.MaxValue;
                double LatitudeMax = Double.MinValue;


                // The coordinate variable must carry the same name as the dimension. The whole
                // variable is read into memory to scan it.
                System.Array datalongitude = dataset.Variables[longitudelabel].GetData();
                for (int index = 0; index < datalongitude.Length; index++)
                {
                    double longitude = 0;
                    object valor = datalongitude.GetValue(index);
                    // Single and Double values are unboxed directly. Any other numeric type goes
                    // through its string form and double.Parse.
                    if (valor is Single)
                        longitude = (float)valor;
                    else if (valor is Double)
                        longitude = (double)valor;
                    else
                        longitude = double.Parse(valor.ToString());

                    LongitudeMin = Math.Min(LongitudeMin, longitude);
                    LongitudeMax = Math.Max(LongitudeMax, longitude);
                }

                System.Array datalatitude = dataset.Variables[latitudelabel].GetData();
                for (int index = 0; index < datalatitude.Length; index++)
                {
                    double latitude = 0;
                    object valor = datalatitude.GetValue(index);
                    if (valor is Single)
                        latitude = (float)valor;
                    else if (valor is Double)
                        latitude = (double)valor;
                    else
                        latitude = double.Parse(valor.ToString());

                    LatitudeMin = Math.Min(LatitudeMin, latitude);
                    LatitudeMax = Math.Max(LatitudeMax, latitude);
                }

                //The coordinates are cell centres: the bounds are half a cell further out
                if (datalongitude.Length > 1)
                {
                    // Worked example: 360 longitudes from 0 to 359 give (359-0)/359/2 = 0.5, so
                    // the bounds become -0.5 to 359.5. With a single value the range has no width
                    // and is left as it is.
                    double halfCell = (LongitudeMax - LongitudeMin) / (datalongitude.Length - 1) / 2;
                    LongitudeMin -= halfCell;
                    LongitudeMax += halfCell;
                }
                if (datalatitude.Length > 1)
                {
                    double halfCell = (LatitudeMax - LatitudeMin) / (datalatitude.Length - 1) / 2;
                    LatitudeMin -= halfCell;
                    LatitudeMax += halfCell;
                }

                CoordsRectangle bounds = new CoordsRectangle(LongitudeMin, LongitudeMax, LatitudeMax, LatitudeMin);
                return bounds;
            }


        }



        /// <summary>
        /// Checks and repairs the dataset bounds and returns one of four outcomes: NotFound for
        /// grids that cannot be used, Adjusted when the bounds were changed, Metadata when they are
        /// accepted as they are, and Default (the whole world) when no bounds could be read at all.
        /// Dialogs appear only when showMessages is true, except for the library-missing dialog.
        /// </summary>
        public static netCDFBoundsInfo CheckGeoBounds(Form owner, DataSet dataset, bool showMessages)
        {
            //Dimensions must be named latitude and longitude, validated:
            try
            {
                List<String> dimList = dataset.Dimensions.Select(d => d.Name).ToList<string>();
                // Requires at least one dimension name from each label list. Other shapes are
                // turned away before any bounds are read.
                if ((dimList.Count(l => LATITUDE_Labels.Contains(l)) == 0) || (dimList.Count(l => LONGITUDE_Labels.Contains(l)) == 0))
                {
                    if (showMessages) MessageBoxWF.Show(owner, "Error! netCDF file doesn't seem to contain latitude/longitude dimensions. " + Environment.NewLine
                        + "netCDF files with non-regular grid rasters (such as ORCA or others) should be reprojected in a regular long / lat raster to ModestR being able to use them." + Environment.NewLine
                        + "Cannot continue.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.NotFound);
                }

                // Any exception from GetGeoBounds other than DataSetCreateException lands in the
                // final catch, which falls back to the world rectangle.
                CoordsRectangle Bounds = netCDFFile.GetGeoBounds(dataset);

                //Sanity bounds check
                if ((Bounds.Width > 360) || (Bounds.Height > 180))
                {
                    if (showMessages) MessageBoxWF.Show(owner, "Error! netCDF file doesn't seem to contain latitude/longitude dimensions. " + Environment.NewLine
                        + "netCDF files with non-regular grid rasters (such as ORCA or others) should be reprojected in a regular long / lat raster to ModestR being able to use them." + Environment.NewLine
                        + "Cannot continue.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.NotFound);
                }

                if (!Bounds.ComplyEarthConstraints())
                {
                    //Try to fix (some netCDFs had bounds from 0 to 360)
                    if (Bounds.Right > 360)
                    {
                        // Slides the box left by the overflow. For example, Left 0.5 and Right
                        // 360.5 become 0 and 360. Bounds keeps this shifted value and is returned
                        // as the original bounds.
                        Bounds.Left = Bounds.Left - (Bounds.Right - 360);
                        Bounds.Right = 360;
                    }
                    // adjBounds starts as a copy, so the clamping below changes only the adjusted
                    // rectangle and leaves Bounds as the source extent.
                    CoordsRectangle adjBounds = new CoordsRectangle(Bounds);

                    // A range that goes past 180 degrees east, such as 0..360, is replaced by the
                    // full -180..180. DataVariableToESRIASC later folds the longitudes of such
                    // cells back into that range.
                    if (Bounds.Right > 180)
                    {
                        adjBounds.Right = 180;
                        adjBounds.Left = -180;
                    }

                    // Only Up is tested here. When it is above 90, both latitude edges are reset
                    // to the full -90..90.
                    if (Bounds.Up > 90)
                    {
                        adjBounds.Up = 90;
                        adjBounds.Down = -90;
                    }

                    // If clamping still does not satisfy ComplyEarthConstraints, the bounds cannot
                    // be repaired, so NotFound is returned.
                    if (!adjBounds.ComplyEarthConstraints())
                    {
                        if (showMessages) MessageBoxWF.Show(owner, "Error! netCDF file doesn't contain regular longitude/latitude bounds. Cannot continue.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.NotFound);
                    }

                    if (showMessages) MessageBoxWF.Show(owner, "Warning! netCDF file doesn't contain regular longitude/latitude bounds. Adjusted values will be used to try to correct problem. You should verify that imported rasters are correct.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Both rectangles are kept. DataVariableToESRIASC places cells using the
                    // original bounds and writes them into the adjusted ones.
                    return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.Adjusted, Bounds, adjBounds);
                }

                //If in ORCA format, errors
                if (dataset.Variables.Contains(NAV_LONG_Label) && dataset.Variables.Contains(NAV_LAT_Label))
                {
                    if (showMessages) MessageBoxWF.Show(owner, "Error! netCDF file contains rasters in a non-regular grid format (such as ORCA or others). They should be reprojected in a regular long/lat raster to ModestR being able to use them. Cannot continue.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.NotFound);
                }

                //No errors/warnings return results:
                return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.Metadata, Bounds);
            }
            catch (Microsoft.Research.Science.Data.DataSetCreateException)
            {
                // This dialog is shown whatever showMessages says, because
                // ShowInstallnetCDFMessage takes no such flag.
                ShowInstallnetCDFMessage(owner);
                return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.NotFound);
            }
            catch
            {
                // Any other failure, including a missing bounds attribute whose coordinate
                // fallback also failed, gives the whole-world rectangle.
                if (showMessages) MessageBoxWF.Show(owner, "Warning! netCDF file doesn't contain longitude/latitude bounds. Default -180º/180º & -90º/90º bounds will be used", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new netCDFBoundsInfo(netCDFBoundsInfo.BoundsMode.Default, CoordsRectangle.GetWorldRect());
            }
        }

        /// <summary>
        /// If the user clicks OK, the library address is opened with Process.Start; Cancel does
        /// nothing more.
        /// </summary>
        public static void ShowInstallnetCDFMessage(Form owner)
        {
            if (MessageBoxWF.Show(owner, "Error! File is not a netCDF file or you may need to install netCDF library from: " + netCDFLIBURL + Environment.NewLine
            + "Click OK to open a browser and go to that web site. Install file and try again. Click Cancel to abort.", "Error", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.OK)
            {
                System.Diagnostics.Process.Start(netCDFLIBURL);
            }
        }

        /// <summary>
        /// Checks if importOptions instance checks conditions to be applied to current netCDF file. For example, selected dimensions to group
        /// must be present in netcdf file, etc.
        /// </summary>
        /// <param name="importOptions"></param>
        /// <returns></returns>
        public bool ImportOptionsAppliable(netCDFImportOptions importOptions)
        {
            //Restricciones sobre conformidad al archivo:
            if (importOptions.SelectedVars != null && !importOptions.AllVarsSelected)
            {
                // RasterVariablesNameList is rebuilt for each selected name tested. Any selected
                // name that is not a raster variable of this file makes the options unusable.
                if (importOptions.SelectedVars.Exists(v => !RasterVariablesNameList().Contains(v))) return false;
            }

            // Grouping and Z dimensions must be among the dimensions of raster variables, matched
            // by RealName and not by the display Label.
            Dictionary<string, int> rdimList = this.RasterDimensionList();
            if (importOptions.GroupBy != null)
            {
                if (importOptions.GroupBy.Exists(v => !rdimList.ContainsKey(v.RealName))) return false;
            }

            if (importOptions.ZDimension != null)
            {
                // A constant Z has to be a global attribute whose value reads as a number.
                // NetCDFToESRIASCSet relies on this check when it parses the value again without
                // testing the result.
                if (importOptions.ZDimension.IsConstValue)
                {
                    //No dimension, but a constant value as metadata
                    if (!MetadataVarExists(importOptions.ZDimension.RealName)) return false;
                    double value;
                    if (!TryMetadataVarValueAsDouble(importOptions.ZDimension.RealName, out value)) return false;
                }
                else
                {
                    //Z is dimension
                    if (!rdimList.ContainsKey(importOptions.ZDimension.RealName)) return false;
                }
            }

            //Extension
            if (importOptions.ManualBounds != null)
            {
                // With no usable bounds, manual bounds cannot be checked. They must also pass
                // ContainsOrColinear against the adjusted bounds, so that they lie within the
                // file's extent.
                if (BoundsInfo.boundsMode == netCDFBoundsInfo.BoundsMode.NotFound) return false;
                if (!BoundsInfo.adjustedBounds.ContainsOrColinear(importOptions.ManualBounds)) return false;
            }

            return true;
        }

        /// <summary>
        /// Import step for the options chosen in netCDFOpenDialog. Imports the selected variables (inside ManualBounds) and files each raster
        /// under a folder path kept in its Type: the variable name when CreateTypeByVar, then "label=value" of each GroupBy dimension in order,
        /// joined by "/". With a ZDimension every raster gets its Z (the dimension value, a time dimension as date ticks or as year only, or
        /// the constant global attribute) and the rasters of one variable that differ only in Z are stacked into one Raster3D of rasters3D.
        /// </summary>
        public List<netCDFRaster> NetCDFToESRIASCSet(netCDFImportOptions importOptions, out Raster3DDataset rasters3D)
        {
            // Runs the same validation as the dialog, so options saved for another file fail here
            // and not partway through the import.
            if (!ImportOptionsAppliable(importOptions)) throw new netCDF_ReaderException("Import options cannot be applied to file " + filename);
            // A null selection or the all-variables flag imports every raster variable.
            List<string> vars = (importOptions.SelectedVars == null || importOptions.AllVarsSelected) ? RasterVariablesNameList() : importOptions.SelectedVars;
            List<netCDFRaster> result = NetCDFToESRIASCSet(vars, importOptions.ManualBounds);
            rasters3D = new Raster3DDataset();
            netCDFDimId zDim = importOptions.ZDimension;
            double constZ = 0;
            // The constant is read once for all rasters. ImportOptionsAppliable has already
            // checked that it parses.
            if (zDim != null && zDim.IsConstValue) TryMetadataVarValueAsDouble(zDim.RealName, out constZ);
            Dictionary<string, Raster3D> stacks = new Dictionary<string, Raster3D>();
            // The parallel import returns rasters in no fixed order. Sorting by raster name gives
            // a repeatable folder assignment and order of Z insertion.
            foreach (netCDFRaster r in result.OrderBy(op => op.RasterData.Name))
            {
                List<string> folders = new List<string>();
                if (importOptions.CreateTypeByVar) folders.Add(r.VarDimName);
                if (importOptions.GroupBy != null)
                    foreach (netCDFDimId g in importOptions.GroupBy.Where(op => r.CurrentDims.ContainsKey(op.RealName)))
                        folders.Add(g.Label + "=" + (IsTimeDim(g.RealName) ? (g.UseOnlyYear && ConvertTimeIndexToDateTime(currentDataset, r.CurrentDims[g.RealName], g.RealName, out DateTime gdt) ? gdt.Year.ToString() : ConvertTimeIndexToDateTimeString(currentDataset, r.CurrentDims[g.RealName], g.RealName)) : r.CurrentDims[g.RealName].ToString()));
                // Example: with CreateTypeByVar the variable "sst" plus that group gives the Type
                // "sst/Depth=10".
                r.RasterData.Type = string.Join("/", folders);
                // a variable without the Z dimension stays a plain 2-D raster
                if (zDim == null || (!zDim.IsConstValue && !r.CurrentDims.ContainsKey(zDim.RealName))) continue;

                double z = constZ;
                if (!zDim.IsConstValue)
                {
                    // CurrentDims holds the coordinate value, not the index, so a depth of 10 m
                    // gives z = 10.
                    z = r.CurrentDims[zDim.RealName];
                    DateTime dt;
                    // A time value that converts becomes a year or DateTime ticks. If it is not a
                    // time dimension, or its units cannot be parsed, z keeps the raw coordinate
                    // value.
                    if (IsTimeDim(zDim.RealName) && ConvertTimeIndexToDateTime(currentDataset, z, zDim.RealName, out dt))
                        z = zDim.UseOnlyYear ? dt.Year : dt.Ticks;
                }
                r.RasterData.ZValue = z;
                r.RasterData.ZValueType = zDim.ZValueType;
                // the other dimensions name the 3-D variable
                string otherDims = string.Join(";", r.CurrentDims.Where(op => op.Key != zDim.RealName).Select(op => op.Key + "=" + op.Value));
                string name3D = r.VarDimName + (otherDims == "" ? "" : "(" + otherDims + ")");
                Raster3D r3;
                // The key also holds the folder Type, so the same 3-D name filed under two
                // different folders makes two separate stacks.
                if (!stacks.TryGetValue(name3D + "|" + r.RasterData.Type, out r3))
                {
                    r3 = new Raster3D(name3D);
                    r3.ZValueType = zDim.ZValueType;
                    stacks.Add(name3D + "|" + r.RasterData.Type, r3);
                    rasters3D.Add(r3);
                }
                // Each raster is added to its stack under its own Z value.
                r3.Add(z, r.RasterData);
            }
            return result;
        }

        /// <summary>
        /// Imports every raster variable with no option checks, grouping or stacking.
        /// </summary>
        public List<netCDFRaster> NetCDFToESRIASCSet(CoordsRectangle manualBounds = null)
        {
            return NetCDFToESRIASCSet(RasterVariablesNameList(), manualBounds);
        }

        /// <summary>
        /// Imports a list of variable into ASCII (ESRI) grids. Aditional axes are responsible for arrays (ie: time is parallel to lon and lat, 
        /// so a 3D netCDF becames a list of 2D rasters for each time index.
        /// </summary>
        /// <param name="varListToImport">Names of the netCDF variables to import.</param>
        /// <returns></returns>
        public List<netCDFRaster> NetCDFToESRIASCSet(List<String> varListToImport, CoordsRectangle manualBounds = null)
        {

            // Variables run in parallel, so this list is filled under a lock and its order depends
            // on thread timing.
            List<netCDFRaster> result = new List<netCDFRaster>();
            Exception innerExc = null;

            //Por cada Variable del netCDF que sea seleccionada para su importación
            System.Threading.Tasks.Parallel.ForEach(currentDataset.Variables, (Microsoft.Research.Science.Data.Variable v, System.Threading.Tasks.ParallelLoopState loopstate) =>
            {
                try
                {
                    // Once another variable has failed and stopped the loop, iterations that have
                    // not started yet exit at once.
                    if (loopstate.IsStopped) return;
                    if (varListToImport.Contains(v.Name))
                    {

                        // Reading CurrentLatitudeLabel and CurrentLongitudeLabel here can trigger
                        // their lazy lookup from inside the parallel loop.
                        List<netCDFRaster> importedGrids = NetCDFVariableToESRIASCSet(v, CurrentLatitudeLabel, CurrentLongitudeLabel, manualBounds);
                        // Puts the source file line at the start of each raster description, ahead
                        // of the variable metadata written by GetCalifiedName.
                        importedGrids.ForEach(raster => raster.RasterData.Description = "Imported from: " + this.filename + Environment.NewLine + raster.RasterData.Description);
                        lock (result)
                        {
                            result.AddRange(importedGrids);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is kept and the loop stopped. After the loop, one captured
                    // exception is thrown on the calling thread.
                    loopstate.Stop(); innerExc = e;
                }

            });

            if (innerExc != null) throw innerExc;

            return result;
        }

        /// <summary>
        /// Turns one variable into a list of 2-D rasters, one for each combination of its
        /// non-latitude/longitude indices. For example, time(12) by depth(5) by lat by lon gives 60
        /// rasters. Every raster is written into manualBounds if given, or into the dataset's
        /// adjusted bounds, with no-data, scale_factor and add_offset applied to the cell values.
        /// </summary>
        public static List<netCDFRaster> NetCDFVariableToESRIASCSet(Microsoft.Research.Science.Data.Variable variable, string LatitudeLabel, string LongitudeLabel, CoordsRectangle manualBounds = null)
        {
            List<netCDFRaster> result = new List<netCDFRaster>();

            //Comprueba que bounds sean compatibles: como mínimo con restricciones de Tierra (compatible contain)
            netCDFBoundsInfo boundsInfo = netCDFFile.CheckGeoBounds(null, variable.DataSet, false);
            if (boundsInfo.boundsMode == netCDFBoundsInfo.BoundsMode.NotFound)
            {
                throw new netCDF_ReaderException("Variable bounds are incorrect");
            }

            CoordsRectangle destBounds = null;
            if (manualBounds != null)
            {
                destBounds = manualBounds;
            }
            else
            {
                destBounds = new CoordsRectangle(boundsInfo.adjustedBounds);
            }

            double scale_factor = 1;
            double add_offset = 0;

            // Stored values are unpacked as value * scale_factor + add_offset. Without these
            // attributes the factor is 1 and the offset 0, which leaves values unchanged.
            if (variable.Metadata.ContainsKey("scale_factor"))
            {

                scale_factor = Convert.ToDouble(variable.Metadata["scale_factor"]);
            }

            if (variable.Metadata.ContainsKey("add_offset"))
            {
                add_offset = Convert.ToDouble(variable.Metadata["add_offset"]);
            }

            // When no missing or fill value is declared this returns NaN. Because NaN equals
            // nothing, no cell is then mapped to -9999 by value.
            double novalue = GetNoDataValue(variable);

            //We cannot suppose from which actual variable is the LongitudeLabel and LatitudeLabel, can't we?
            System.Array datos = variable.GetData();

            // These positions are in the variable's own dimension order and may differ from the
            // dataset-wide lists.
            int latDimension = variable.Dimensions.FindIndex(LatitudeLabel);
            int longDimension = variable.Dimensions.FindIndex(LongitudeLabel);

            //dims for target arrays (all 1) except latDimension, longDimension, which are used to properly place arrays
            int[] targetArraydims = new int[datos.Rank];
            // Every non-latitude/longitude dimension has length 1 in the slice buffer. The buffer
            // therefore has the same rank as datos but holds only one latitude by longitude plane.
            for (int d = 0; d < targetArraydims.Length; d++)
            {
                targetArraydims[d] = 1;
            }
            //lat and long must be the last two dimensions (in any order): each slice is copied as one block
            if (Math.Min(latDimension, longDimension) != datos.Rank - 2 || Math.Max(latDimension, longDimension) != datos.Rank - 1)
                throw new netCDF_ReaderException("Latitude and longitude must be the last two dimensions of variable " + variable.Name);
            // The grid may be stored longitude-major (lon, lat) or latitude-major (lat, lon). This
            // flag tells DataVariableToESRIASC which of the two last axes is latitude.
            bool lonFirst = longDimension < latDimension;
            //set lat and long widths
            targetArraydims[latDimension] = datos.GetLength(latDimension);
            targetArraydims[longDimension] = datos.GetLength(longDimension);

            //dims for arrays (times). Each dim is an slice of array to be imported.
            int Nslices = 1;
            for (int d = 0; d < datos.Rank; d++)
            {
                if (d != latDimension && d != longDimension)
                {
                    // Example: time(12), depth(5), lat(180), lon(360) gives Nslices = 12 * 5 = 60.
                    // A pure 2-D variable gives 1.
                    Nslices *= datos.GetLength(d);
                }
            }
            int[][] dimsList = new int[Nslices][];

            int[] tempdim = new int[datos.Rank];

            for (int a = 0; a < Nslices; a++)
            {
                // Each slice stores a copy of the counter. Sharing the array would leave every
                // entry equal to the final state.
                dimsList[a] = (int[])tempdim.Clone();

                //Calculate next dimList vector
                int ind = 0;
                bool stop = false;

                // Works like an odometer in which dimension 0 turns fastest. With time(2) and
                // depth(3) the slices run [0,0], [1,0], [0,1], [1,1], [0,2], [1,2]. After the last
                // slice the counter rolls back to all zeros, and that value is not used.
                while (!stop && ind < tempdim.Length)
                {
                    if (ind != latDimension && ind != longDimension)
                    {
                        tempdim[ind]++;
                        // On overflow the digit resets and the loop moves to the next dimension to
                        // carry. A digit that does not overflow ends the step.
                        if (tempdim[ind] >= datos.GetLength(ind))
                        {
                            tempdim[ind] = 0;
                        }
                        else
                        {
                            stop = true;
                        }
                    }
                    ind++;
                }
            }

            bool directCoordsMode = true;
            // Checks whether the latitude coordinate values decrease from the first to the last,
            // so rows can be placed from the top down.
            bool latDescending = IsCoordinateDescending(variable.DataSet, LatitudeLabel);
            Exception innerExc = null;
            // Parallelism is capped at four slices at once. Each slice allocates its own buffer,
            // and all of them write into the shared result under a lock.
            System.Threading.Tasks.Parallel.For(0, Nslices, new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism =  4}, (int dim, System.Threading.Tasks.ParallelLoopState loopstate) =>
            {
                try
                {
                    if (loopstate.IsStopped) return;
                    //Crear vector de datos desplazamientos
                    System.Array tmpArray = Array.CreateInstance(datos.GetType().GetElementType(), targetArraydims);

                    int originIndex = 0;
                    //Necesito calcular el desplazamiento que deberé hacer el origen con dimsList[dim]. Cada pos en ese vector es una posición
                    //en la serie de una dimensión. Lo normal es que lat y long no estén en esas dimensiones, porque en esas dimensiones se hace
                    //un corte, y quedan lat y long. Si no pasaría lo mismo. El resto implicará hacer saltos en unidades de la cola resultante de
                    //multiplicar el tamaño de las dimensiones. En realidad, se lo salto el método Copy, así que solo necesito ver en que posición 
                    //debería estar. Es complicado cuando la dimensión no es la última, porque tendría una cola mayor que la que el método copy toma
                    int ojoFactor = tmpArray.Length;
                    for (int i = dimsList[dim].Length - 1; i >= 0; i--)
                    {
                        if (i != latDimension && i != longDimension)
                        {
                            originIndex += dimsList[dim][i] * ojoFactor;
                            ojoFactor *= datos.GetLength(i);
                        }
                    }

                    //Copiar viendo que order, así que se ha puesto comodín
                    Array.Copy(datos, originIndex, tmpArray, 0, tmpArray.Length);

                    IRaster2D ra = null;
                    //Create raster
                    if (directCoordsMode)
                    {
                        // Cells are placed using origBounds (the source extent) and written into
                        // destBounds (the target extent).
                        ra = DataVariableToESRIASC(tmpArray, boundsInfo.origBounds, destBounds,
                            novalue, scale_factor, add_offset, latDescending, lonFirst);
                    }

                    //Set variable names and metadata
                    GetCalifiedName(variable, dimsList[dim], latDimension, longDimension, out string varNameExt,
                        out string strDescripcion, out string strUnidades);
                    ra.Name = varNameExt;
                    ra.ShortName = variable.Name;
                    ra.Description = strDescripcion;
                    ra.Units = strUnidades;
                    lock (result)
                    {
                        // Also records this slice's non-grid coordinate values, which the options
                        // import reads for folder names and Z values.
                        result.Add(new netCDFRaster(variable.Name, ra, GetCurrentDims(variable, dimsList[dim], latDimension, longDimension)));
                    }
                }
                catch (Exception e)
                {
                    loopstate.Stop(); innerExc = e;
                    // The error is reported here, then rethrown after the loop so that the list
                    // overload can stop its own loop as well.
                    DebugUtils.UnexpectedErrorMessage(null, e);
                }
            });

            if (innerExc != null) throw innerExc;

            return result;
        }

        #endregion

        #region Metadata info

        /// <summary>
        /// Builds a readable report of the global attributes, then of each data variable's
        /// attributes, dimensions with lengths, and data type. Any exception throws away the
        /// partial text and returns an empty string.
        /// </summary>
        public string GetFullMetadataAsString()
        {
            System.Text.StringBuilder StrRes = new System.Text.StringBuilder();
            try
            {
                StrRes.AppendLine("MAIN METADATA");
                StrRes.AppendLine("-------------------");
                StrRes.Append(GetMetadataAsString(this.currentDataset.Metadata));
                StrRes.AppendLine();

                foreach (string varname in AllVariableNameList())
                {
                    Microsoft.Research.Science.Data.Variable vartemp = currentDataset.Variables[varname];
                    StrRes.AppendLine("Variable: " + varname);
                    StrRes.AppendLine("-----------------------------------");
                    StrRes.Append(GetVarMetadataAsString(varname));
                    foreach (Dimension d in vartemp.Dimensions)
                    {
                        StrRes.AppendLine("Dimension:" + d.Name + " (" + d.Length + ")");
                    }
                    StrRes.AppendLine("Type of data: " + vartemp.TypeOfData);
                    StrRes.AppendLine();
                }
                return StrRes.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Looks only at global attributes, not at variable attributes. Any exception counts as
        /// missing.
        /// </summary>
        public bool MetadataVarExists(string VarName)
        {
            try
            {
                return currentDataset.Metadata.ContainsKey(VarName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a metadata value as a number the same way whatever the system's decimal separator is.
        /// </summary>
        public static bool TryParseMetadataValue(object value, out double v)
        {
            // Reads the value in the invariant culture both ways, so 12.5 stored as a number or as
            // the string "12.5" gives 12.5 on any system culture. AllowThousands also accepts
            // "1,000" as 1000.
            return double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        public bool TryMetadataVarValueAsDouble(string VarName, out double v)
        {
            // v is set before the try, so it is 0 whenever the attribute is missing or cannot be
            // read.
            v = 0;
            try
            {
                return TryParseMetadataValue(currentDataset.Metadata[VarName], out v);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when the variable does not exist or its attributes cannot be
        /// read.
        /// </summary>
        public string GetVarMetadataAsString(string VarName)
        {
            try
            {
                MetadataDictionary dict = currentDataset.Variables[VarName].Metadata;
                return GetMetadataAsString(dict);
            }
            catch
            {
                return "";
            }
        }

        public static string GetMetadataAsString(MetadataDictionary dict)
        {
            if (dict == null) return "";
            System.Text.StringBuilder strtmp = new System.Text.StringBuilder();

            foreach (KeyValuePair<String, Object> attribute in dict)
            {
                // Writes one "key = value" line per attribute, using each value's ToString.
                strtmp.AppendLine(attribute.Key + " = " + attribute.Value.ToString());
            }
            return strtmp.ToString();
        }

        /// <summary>
        /// The variable's own missing/fill attribute comes first, then the dataset's global one.
        /// The result is NaN when neither exists.
        /// </summary>
        public static double GetNoDataValue(Microsoft.Research.Science.Data.Variable variable)
        {
            double result;
            bool found;

            GetMissingValue(variable.Metadata, out found, out result);
            if (!found)
            {
                GetMissingValue(variable.DataSet.Metadata, out found, out result);
            }

            return result;
        }

        private static void GetMissingValue(MetadataDictionary Metadata, out bool found, out double novalue)
        {
            found = false;
            novalue = double.NaN;
            // The key the library reports for missing values takes priority. Otherwise attributes
            // are scanned by lowercase substring.
            if (Metadata.ContainsKey(Metadata.KeyForMissingValue))
            {
                novalue = Convert.ToDouble(Metadata[Metadata.KeyForMissingValue]);
                found = true;
            }
            else
            {
                foreach (KeyValuePair<String, Object> attribute in Metadata)
                {
                    string lowkey = attribute.Key.ToLower();

                    // A fill-value match does not stop the scan, so a later fill-value or
                    // missing-value attribute overrides it.
                    if (lowkey.Contains("fillvalue"))
                    {
                        novalue = Convert.ToDouble(attribute.Value);
                        found = true;
                    }

                    // A key containing both "missing" and "value", such as missing_value, is taken
                    // and ends the scan.
                    if (lowkey.Contains("missing") && lowkey.Contains("value"))
                    {
                        novalue = Convert.ToDouble(attribute.Value);
                        found = true;
                        break;
                    }

                }
            }

        }
        #endregion

        #region static

        /// <summary>
        /// Returns a ESRI ASCII grid composed (or created, in the case of 2D variables) with the data. 
        /// </summary>
        /// <param name="datos"></param>
        /// <returns></returns>
        private static bool IsCoordinateDescending(DataSet dataSet, string coordName)
        {
            // Example: latitude values 89.5, 88.5 … -89.5 give true. A missing coordinate variable
            // or a single value gives false, meaning rows are treated as ascending.
            if (String.IsNullOrEmpty(coordName) || !dataSet.Variables.Contains(coordName)) return false;
            Array values = dataSet.Variables[coordName].GetData();
            return values.Length > 1 && Convert.ToDouble(values.GetValue(values.Length - 1)) < Convert.ToDouble(values.GetValue(0));
        }

        private static IRaster2D DataVariableToESRIASC(System.Array datos, CoordsRectangle origBounds, CoordsRectangle destBounds, double novalue, double scale_factor, double add_offset, bool latDescending = false, bool lonFirst = false)
        {

            // The target rectangle must meet ComplyEarthConstraints before any matrix is
            // allocated; otherwise the method throws.
            if (!destBounds.ComplyEarthConstraints())
            {
                throw new Exception("Error DataVariableToESRIASC: destbounds are not valid.");
            }

            // datos is a single slice whose last two axes are latitude and longitude, in the order
            // given by lonFirst.
            int latDimension = lonFirst ? datos.Rank - 1 : datos.Rank - 2;
            int longDimension = lonFirst ? datos.Rank - 2 : datos.Rank - 1;

            int[] dims = new int[datos.Rank];

            if (datos.Rank > 2)
            {
                for (int index = 0; index < dims.Length; index++)
                {
                    dims[index] = 1;
                }

                dims[datos.Rank - 2] = datos.GetLength(latDimension);
                dims[datos.Rank - 1] = datos.GetLength(longDimension);
            }

            // Matrix size is rows = number of latitudes and columns = number of longitudes,
            // spanning destBounds. Unwritten cells keep -9999.
            MatrixUtils.ScaledMatrix scaledMatrix = new MatrixUtils.ScaledMatrix(datos.GetLength(latDimension), datos.GetLength(longDimension),
                destBounds.Down, destBounds.Up, destBounds.Left, destBounds.Right, -9999);

            //Calculo ancho en millas a lo largo del eje x
            double cellWidthInMiles = origBounds.Width * 60 / datos.GetLength(longDimension);

            //Actualmente, ESRI grid no tiene sentido porque está en wgs84.
            double latRange = (origBounds.Height / datos.GetLength(latDimension));
            // Degrees per row and per column are taken from the source extent. With -90..90 over
            // 180 rows, latRange is 1.
            double longRange = (origBounds.Width / datos.GetLength(longDimension));

            // All indices are reset to zero. Every non-grid axis of the slice has length 1, so 0
            // is its only valid index.
            for (int index = 0; index < dims.Length; index++)
            {
                dims[index] = 0;
            }

            System.Threading.Tasks.Parallel.For(0, datos.GetLength(latDimension),
                latcoord =>
                {
                   // Each row gets its own copy of the index array, because threads handling
                   // different rows would otherwise overwrite each other's indices.
                   int[] tmpdims = (int[])dims.Clone();

                for (int longcoord = 0; (longcoord < datos.GetLength(longDimension)); longcoord++)
                {
                    tmpdims[latDimension] = latcoord;
                    tmpdims[longDimension] = longcoord;

                    double valor = System.Convert.ToDouble(datos.GetValue(tmpdims));
                    // Only cells that exactly equal the declared no-data value become -9999. All
                    // others are unpacked. Example: raw 1200 with scale 0.01 and offset 273.15
                    // gives 285.15.
                    if (valor == novalue)
                    {
                        valor = -9999;
                    }
                    else
                    {
                        valor = valor * scale_factor + add_offset;
                    }

                    // Gives the southern edge of the row. Ascending with Down -90: row 0 gives
                    // -90. Descending with Up 90: row 0 gives 89.
                    double Realdown = latDescending ? origBounds.Up - latRange * (latcoord + 1) : origBounds.Down + latRange * latcoord;
                    if (Realdown > 90) Realdown -= 180;
                    double Realleft = origBounds.Left + longRange * longcoord;
                    // Folds longitudes from a 0..360 source into -180..180, so column 200 with
                    // Left 0 and 1-degree cells lands at -160.
                    if (Realleft >= 180) Realleft -= 360;

                    // The matrix is shared by all row threads, so each write happens under the
                    // lock.
                    lock (scaledMatrix)
                    {
                        scaledMatrix.SetValueAtRealPos(Realdown, Realleft, valor);
                    }
                }
            });

            // The name "var" is a placeholder. The caller replaces Name, ShortName, Description
            // and Units right after this returns.
            IRaster2D ASCResult = new InMemoryRaster("var", "netCDF", scaledMatrix.GetMatrix(), destBounds, cellWidthInMiles, -9999, true, RasterZValueMeaning.Other, 0);

            return ASCResult;
        }

        /// <summary>
        /// Builds a display name such as "sst(time=2005-01-16 00:00;depth=10;)". Time dimensions
        /// are shown as dates. Description gets the variable attributes followed by one "dim=value"
        /// line per slice dimension, written with the raw value.
        /// </summary>
        private static void GetCalifiedName(Microsoft.Research.Science.Data.Variable variable, int[] currentdims, int latDimension, int longDimension, out string Name,
            out string Description, out string Units)
        {
            //Create partial name list:
            String strFileName = "";

            Description = GetMetadataAsString(variable.Metadata);
            Dictionary<string, double> partialDimList = GetCurrentDims(variable, currentdims, latDimension, longDimension);

            foreach (string dimname in partialDimList.Keys)
            {
                double valuedim = partialDimList[dimname];
                string strValueDim = valuedim.ToString();
                if (IsTimeDim(dimname))
                {
                    strValueDim = ConvertTimeIndexToDateTimeString(variable.DataSet, valuedim, dimname);
                }
                strFileName = strFileName + dimname + "=" + strValueDim + ";";
                Description = Description + dimname + "=" + valuedim + Environment.NewLine;
            }

            // A variable without a usable name is named after its library ID.
            Name = (String.IsNullOrWhiteSpace(variable.Name) ? "VarID:" + variable.ID : variable.Name) + "(" + strFileName + ")";

            Units = "";
            if (variable.Metadata.ContainsKey("units"))
            {
                Units = variable.Metadata["units"].ToString();
            }

        }

        public static bool IsTimeDim(string dimName)
        {
            // Only the exact, case-sensitive names "time" and "time_counter" count as time.
            if (dimName == "time_counter" || dimName == "time") return true;
            return false;
        }

        //General conversion of time "<unit> since <date>"
        public static bool ConvertTimeIndexToDateTime(DataSet dataSet, double value, string dimName, out DateTime dt)
        {
            dt = new DateTime();
            try
            {
                if (dataSet.Variables[dimName].Metadata.ContainsKey("units"))
                {
                    string tconvstr = dataSet.Variables[dimName].Metadata["units"].ToString().Trim().ToLower();
                    if (tconvstr.EndsWith("utc"))
                    {//little correction
                        // Replaces a trailing "utc" with "Z" so that DateTime.Parse reads the
                        // moment as UTC. Example: "…00:00:00 utc" becomes "…00:00:00Z".
                        tconvstr = tconvstr.Replace("utc", "").TrimEnd() + "Z";
                    }

                    if (tconvstr.StartsWith("years since"))
                    {
                        string startdt = tconvstr.Replace("years since", "").Trim();
                        // Convert.ToInt32 rounds to the nearest whole number, and halves go to the
                        // even number, so 15.5 days becomes 16 and any fraction of a unit is
                        // dropped.
                        int yearstoadd = Convert.ToInt32(value);
                        dt = DateTime.Parse(startdt, System.Globalization.CultureInfo.InvariantCulture);
                        dt = dt.AddYears(yearstoadd);
                    }
                    else if (tconvstr.StartsWith("months since"))
                    {
                        string startdt = tconvstr.Replace("months since", "").Trim();
                        int monthstoadd = Convert.ToInt32(value);
                        dt = DateTime.Parse(startdt, System.Globalization.CultureInfo.InvariantCulture);
                        dt = dt.AddMonths(monthstoadd);
                    }
                    else if (tconvstr.StartsWith("days since"))
                    {
                        string startdt = tconvstr.Replace("days since", "").Trim();
                        int daystoadd = Convert.ToInt32(value);
                        dt = DateTime.Parse(startdt, System.Globalization.CultureInfo.InvariantCulture);
                        dt = dt.AddDays(daystoadd);
                    }
                    else if (tconvstr.StartsWith("hours since"))
                    {
                        string startdt = tconvstr.Replace("hours since", "").Trim();
                        int hourstoadd = Convert.ToInt32(value);
                        dt = DateTime.Parse(startdt, System.Globalization.CultureInfo.InvariantCulture);
                        dt = dt.AddHours(hourstoadd);
                    }
                    else if (tconvstr.StartsWith("minutes since"))
                    {
                        string startdt = tconvstr.Replace("minutes since", "").Trim();
                        int minutestoadd = Convert.ToInt32(value);
                        dt = DateTime.Parse(startdt, System.Globalization.CultureInfo.InvariantCulture);
                        dt = dt.AddMinutes(minutestoadd);
                    }
                    else if (tconvstr.StartsWith("seconds since"))
                    {
                        string startdt = tconvstr.Replace("seconds since", "").Trim();
                        // Seconds are converted to Int64, so offsets beyond the Int32 range still
                        // work.
                        long segundos = Convert.ToInt64(value);
                        dt = DateTime.Parse(startdt, System.Globalization.CultureInfo.InvariantCulture);
                        dt = dt.AddSeconds(segundos);
                    }
                    else if (tconvstr.StartsWith("s since"))
                    {
                        // This branch is only reached when the units string itself starts with "s
                        // since", because "seconds since" is matched above.
                        string startdt = tconvstr.Replace("s since", "").Trim();
                        long segundos = Convert.ToInt64(value);
                        dt = DateTime.Parse(startdt, System.Globalization.CultureInfo.InvariantCulture);
                        dt = dt.AddSeconds(segundos);
                    }

                    // An unmatched unit leaves dt at its default, and that default is reported as
                    // a failure.
                    if (!dt.Equals(new DateTime())) return true;
                    return false;
                }
                return false;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Formats a successful conversion as "yyyy-MM-dd HH:mm" and falls back to the raw number
        /// otherwise, so a caller always gets some text.
        /// </summary>
        public static string ConvertTimeIndexToDateTimeString(DataSet dataSet, double value, string dimName)
        {
            if (ConvertTimeIndexToDateTime(dataSet, value, dimName, out DateTime dt))
            {
                return (dt.ToString("yyyy-MM-dd HH:mm"));
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// For each non-latitude/longitude dimension, in the variable's dimension order, this
        /// stores the coordinate value at the current index, unpacked with scale_factor and
        /// add_offset. A dimension without a coordinate variable stores the plain index. Example:
        /// depth coordinates [0, 10, 20] at index 1 give depth=10.
        /// </summary>
        private static Dictionary<String, double> GetCurrentDims(Microsoft.Research.Science.Data.Variable variable, int[] currentdims, int latDimension, int longDimension)
        {
            Dictionary<string, double> partialDims = new Dictionary<string, double>();

            int index = 0;
            foreach (int dim in currentdims)
            {
                if (index != latDimension && index != longDimension)
                {
                    string name = variable.Dimensions[index].Name;
                    if (!variable.DataSet.Variables.Contains(name))
                    {
                        partialDims.Add(name, currentdims[index]);
                        // The index is advanced here as well because continue skips the increment
                        // at the end of the loop. Without it, dimension names and positions would
                        // drift apart.
                        index++;
                        continue;
                    }
                    Variable varref = variable.DataSet.Variables[name];
                    // The whole coordinate variable is read again on every call, once for each
                    // slice of the data variable.
                    Array values = varref.GetData();

                    double scale_factor = 1;
                    double add_offset = 0;
                    if (varref.Metadata.ContainsKey("scale_factor"))
                    {
                        scale_factor = Convert.ToDouble(varref.Metadata["scale_factor"]);
                    }

                    if (varref.Metadata.ContainsKey("add_offset"))
                    {
                        add_offset = Convert.ToDouble(varref.Metadata["add_offset"]);
                    }

                    double value = Convert.ToDouble(values.GetValue(currentdims[index])) * scale_factor + add_offset;

                    partialDims.Add(name, value);
                }
                index++;
            }

            return partialDims;
        }
        #endregion
    }
}
