/*
 * Holds the map configuration that drawing and rasterizing code read: a visibility flag and a
 * colour for each PolygonType, the sample display settings, the grid options, the ogr2ogr path and
 * the data folder from which every database and folder path is built. Colours and Z depths are
 * looked up by polygon type. An OperationType is first turned into a polygon type, so operations
 * share the same tables. Colours are compared as 0xRRGGBB values, and AssureDifferentColors shifts
 * repeats so each type keeps a distinct raster colour. Map versions are read from small text files
 * and fall back to "1".
 */
using ModestRLib.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xurxo;

namespace TorleNo
{
    /// <summary>
    /// Global map and data configuration: where the world data and the databases are, the colour and
    /// the GL depth (Z) of every habitat and operation, and the display options.
    /// It is stored with BinaryFormatter in the defaults files, so it must stay Serializable.
    /// All the database and folder paths hang from DataFolder.
    /// </summary>
    [Serializable]
    public class MapProperties
    {
        #region Constantes
        /// <summary>
        /// Factor from degrees to the integer coordinates used by Clipper (1e-6 degrees precision).
        /// Areas in Clipper units are divided by its square to get square degrees.
        /// </summary>
        public static long DefaultIFactorGradesToInt = 1000000;

        /// <summary>
        /// These folder names are combined under DataFolder by DataFolderVisual and
        /// DataFolderVersionCheck.
        /// </summary>
        const string VisualDataFolderName = "VisualData";
        const string VersionCheckFolderName = "VersionCheck";
        const string MapVersionFile = "MapVersion.txt";
        #endregion

        #region Miembros
        /// <summary>
        /// Root of every path property below, so setting DataFolder moves all databases and folders
        /// at once.
        /// </summary>
        private string _DataFolder;
        /// <summary>
        /// The constructor fills this with true for every PolygonType value.
        /// </summary>
        private Dictionary<PolygonType, bool> _ShowPolygonTypeArray;
        private Dictionary<PolygonType, Color> _ColorArrayPolygonType;
        /// <summary>
        /// BinaryFormatter runs neither the constructor nor field initializers when it restores an
        /// object, so this can be null after loading; the GridPaintOptions getter rebuilds it in
        /// that case.
        /// </summary>
        private MapGridPaintOptions _GridPaintOptions = new MapGridPaintOptions();
        private CoordForPixelPositionFormat _ShowCoordsForPixelMode = CoordForPixelPositionFormat.ShowCoordOfPixelStart;
        private string _OGR2OGRPath;
        #endregion

        public MapProperties()
        {
            // The default data folder is MapData under the application base directory.
            _DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapData");
            _ShowPolygonTypeArray = new Dictionary<PolygonType, bool>();
            // Enum.GetValues yields every defined PolygonType, so a new instance has an entry for
            // each value.
            foreach (PolygonType pt in Enum.GetValues(typeof(PolygonType)))
                _ShowPolygonTypeArray[pt] = true;
            // The colour table must exist before GetColor, SetColor or the colour checks run.
            ResetDefaultColors();

            UseOpenGLToPaintPresence = false;
            ShowValidSamples = true;
            ShowInvalidSamples = false;
            SampleSize = 100;
            SamplesTransparency = 0;
            ColorCorrectSample = Color.Green;
            ColorErrorSample = Color.Red;
            ColorManuallyCorrectSample = Color.DarkGreen;
            ColorManuallyIncorrectSample = Color.DarkRed;

            // ogr2ogr of GDAL: the one of the system if it is installed, else beside the executable
            _OGR2OGRPath = "/usr/bin/ogr2ogr";
            // This choice is made only in the constructor; the OGR2OGRPath setter or a restored
            // object can replace it.
            if (!File.Exists(_OGR2OGRPath))
                _OGR2OGRPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ogr2ogr.exe");
        }

        #region Opciones de visualizacion
        public long IFactorGradesToInt
        {
            // Reads the static field, so changing DefaultIFactorGradesToInt affects every
            // instance. With 1000000, 1 degree is 1,000,000 units and 1 square degree is 1e12
            // square units.
            get { return DefaultIFactorGradesToInt; }
        }
        public Dictionary<PolygonType, bool> ShowPolygonTypeArray
        {
            get { return _ShowPolygonTypeArray; }
        }
        public Dictionary<PolygonType, Color> ColorArrayPolygonType
        {
            get { return _ColorArrayPolygonType; }
        }
        public bool UseOpenGLToPaintPresence { get; set; }
        public bool ShowValidSamples { get; set; }
        public bool ShowInvalidSamples { get; set; }
        public int SampleSize { get; set; }
        public int SamplesTransparency { get; set; }
        public Color ColorCorrectSample { get; set; }
        public Color ColorErrorSample { get; set; }
        public Color ColorManuallyCorrectSample { get; set; }
        public Color ColorManuallyIncorrectSample { get; set; }
        public CoordForPixelPositionFormat ShowCoordsForPixelMode
        {
            get { return _ShowCoordsForPixelMode; }
            set { _ShowCoordsForPixelMode = value; }
        }
        public MapGridPaintOptions GridPaintOptions
        {
            get
            {
                // A restored object with a null field gets fresh default options here on first
                // access.
                if (_GridPaintOptions == null) _GridPaintOptions = new MapGridPaintOptions();
                return _GridPaintOptions;
            }
        }
        #endregion

        #region Colores y valores Z
        /// <summary>
        /// Default colour per type; any type not listed gets Gray.
        /// </summary>
        private static Color DefaultColor(PolygonType pt)
        {
            switch (pt)
            {
                case PolygonType.Sea: return Color.FromArgb(190, 225, 245);
                case PolygonType.Land: return Color.FromArgb(245, 240, 220);
                case PolygonType.CoastBorder: return Color.FromArgb(90, 90, 90);
                case PolygonType.RiverPolygons: return Color.FromArgb(110, 170, 230);
                case PolygonType.RiverLine: return Color.FromArgb(120, 180, 235);
                case PolygonType.Lake: return Color.FromArgb(130, 190, 240);
                case PolygonType.RiverLakeIsland: return Color.FromArgb(240, 235, 215);
                case PolygonType.Reservoirs: return Color.FromArgb(100, 160, 220);
                case PolygonType.Channels_Lines: return Color.FromArgb(90, 150, 210);
                case PolygonType.Channels_Polygons: return Color.FromArgb(80, 140, 200);
                case PolygonType.Ditches_Lines: return Color.FromArgb(70, 130, 190);
                case PolygonType.Ditches_Polygons: return Color.FromArgb(60, 120, 180);
                case PolygonType.Wetlands: return Color.FromArgb(120, 200, 180);
                case PolygonType.Drains_Lines: return Color.FromArgb(50, 110, 170);
                case PolygonType.Drains_Polygons: return Color.FromArgb(40, 100, 160);
                case PolygonType.unknown: return Color.FromArgb(200, 200, 200);
                case PolygonType.unknownLines: return Color.FromArgb(180, 180, 180);
                case PolygonType.SeaSelection: return Color.FromArgb(0, 60, 200);
                case PolygonType.LandSelection: return Color.FromArgb(200, 60, 0);
                case PolygonType.SmallRiverSelection: return Color.FromArgb(0, 150, 255);
                case PolygonType.LargeRiverSelection: return Color.FromArgb(0, 90, 255);
                case PolygonType.LakeSelection: return Color.FromArgb(0, 200, 255);
                case PolygonType.ReservoirsSelection: return Color.FromArgb(0, 120, 160);
                case PolygonType.Channels_LinesSelection: return Color.FromArgb(120, 0, 200);
                case PolygonType.Channels_PolygonsSelection: return Color.FromArgb(150, 0, 220);
                case PolygonType.Ditches_LinesSelection: return Color.FromArgb(200, 0, 160);
                case PolygonType.Ditches_PolygonsSelection: return Color.FromArgb(220, 0, 120);
                case PolygonType.WetlandsSelection: return Color.FromArgb(0, 160, 80);
                case PolygonType.Drains_LinesSelection: return Color.FromArgb(160, 120, 0);
                case PolygonType.Drains_PolygonsSelection: return Color.FromArgb(190, 150, 0);
                case PolygonType.Arrow: return Color.FromArgb(0, 0, 0);
                // This is one step of blue away from Arrow's 0,0,0, so the two 24-bit values stay
                // distinct.
                case PolygonType.Text: return Color.FromArgb(0, 0, 1);
                case PolygonType.Point: return Color.FromArgb(220, 0, 0);
                case PolygonType.SpecificZoneSelection: return Color.Yellow;
                case PolygonType.EditObject: return Color.FromArgb(255, 128, 0);
                default: return Color.Gray;
            }
        }

        /// <summary>
        /// Builds a new dictionary rather than clearing the old one, so a dictionary obtained
        /// earlier through ColorArrayPolygonType keeps its old colours. Duplicates are not checked
        /// here.
        /// </summary>
        public void ResetDefaultColors()
        {
            _ColorArrayPolygonType = new Dictionary<PolygonType, Color>();
            foreach (PolygonType pt in Enum.GetValues(typeof(PolygonType)))
                _ColorArrayPolygonType[pt] = DefaultColor(pt);
        }

        /// <summary>
        /// With assureDifferentColors false, the new colour may equal another type's colour, and
        /// CheckIfColorsUnique will then return false.
        /// </summary>
        public void SetColor(PolygonType polyType, Color color, bool assureDifferentColors)
        {
            _ColorArrayPolygonType[polyType] = color;
            if (assureDifferentColors)
                AssureDifferentColors();
        }

        public JColor GetColor(PolygonType polyType)
        {
            Color c;
            // A type with no entry in the table, for example after restoring an object whose table
            // lacks that key, falls back to its default colour.
            if (!_ColorArrayPolygonType.TryGetValue(polyType, out c))
                c = DefaultColor(polyType);
            return new JColor(c);
        }

        public JColor GetColor(OperationType opType)
        {
            return GetColor(PolygonTypeForOperation(opType));
        }

        /// <summary>
        /// Explicit cases come first, and Point and AddSample both map to Point. Fill operations
        /// other than FillFromData map to their selection type. Every other operation, FillFromData
        /// included, maps to EditObject. For example, Arrow maps to PolygonType.Arrow, which gets Z
        /// 2f.
        /// </summary>
        private static PolygonType PolygonTypeForOperation(OperationType opType)
        {
            switch (opType)
            {
                case OperationType.Arrow: return PolygonType.Arrow;
                case OperationType.Text: return PolygonType.Text;
                case OperationType.Point:
                case OperationType.AddSample: return PolygonType.Point;
                case OperationType.SelectSpecificZone: return PolygonType.SpecificZoneSelection;
            }
            if (OperationTypeUtils.IsFillOperation(opType) && opType != OperationType.FillFromData)
                return PolygonTypeUtils.GetPolygonSelectionForOperation(opType);
            return PolygonType.EditObject;
        }

        /// <summary>
        /// Depth of each layer in the GL scene (the camera looks from Z above): the sea lies at the
        /// bottom, then land, fresh water, borders, the user selections and the objects on top.
        /// </summary>
        public float GetZValue(PolygonType polyType)
        {
            // Order from the bottom: Sea 0, unknown types 0.05, Land 0.1, other habitats 0.2,
            // RiverLakeIsland 0.3, CoastBorder 0.5, selections 1 or 1.1, SpecificZoneSelection
            // 1.5, EditObject 1.8, and Arrow, Text and Point at 2.
            switch (polyType)
            {
                case PolygonType.Sea: return 0f;
                case PolygonType.Land: return 0.1f;
                case PolygonType.RiverLakeIsland: return 0.3f;
                case PolygonType.CoastBorder: return 0.5f;
                case PolygonType.unknown:
                case PolygonType.unknownLines: return 0.05f;
                case PolygonType.SpecificZoneSelection: return 1.5f;
                case PolygonType.EditObject: return 1.8f;
                case PolygonType.Arrow:
                case PolygonType.Text:
                case PolygonType.Point: return 2f;
            }
            // Selection types for which IsFreshWaterHabitatSelection is true sit at 1.1, above the
            // other selections at 1.
            if (PolygonTypeUtils.IsSelectionPolyType(polyType))
                return PolygonTypeUtils.IsFreshWaterHabitatSelection(polyType) ? 1.1f : 1f;
            // fresh water habitats
            return 0.2f;
        }

        public float GetZValue(OperationType opType)
        {
            // An operation is drawn at the depth of the polygon type PolygonTypeForOperation gives
            // it.
            return GetZValue(PolygonTypeForOperation(opType));
        }

        /// <summary>
        /// Colours as ints; without alpha they are 0xRRGGBB, as read from a 24 bits raster.
        /// </summary>
        public Dictionary<PolygonType, int> GetColorArrayForPolyTypes(bool includeAlpha)
        {
            Dictionary<PolygonType, int> result = new Dictionary<PolygonType, int>();
            // Example: Sea 190,225,245 with alpha 255 gives 0xFFBEE1F5 from ToArgb, and masking
            // leaves 0xBEE1F5.
            foreach (KeyValuePair<PolygonType, Color> c in _ColorArrayPolygonType)
                result[c.Key] = includeAlpha ? c.Value.ToArgb() : c.Value.ToArgb() & 0xFFFFFF;
            return result;
        }

        public bool CheckIfColorsUnique()
        {
            HashSet<int> seen = new HashSet<int>();
            foreach (Color c in _ColorArrayPolygonType.Values)
            {
                // Alpha is masked off, so two colours that differ only in alpha count as a repeat,
                // and the first repeat found returns false.
                if (!seen.Add(c.ToArgb() & 0xFFFFFF))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Changes slightly the colours that repeat another one so that every polygon type can be
        /// told by its colour in a raster.
        /// </summary>
        public void AssureDifferentColors()
        {
            HashSet<int> seen = new HashSet<int>();
            // The keys are copied first so the loop can write values back into the dictionary.
            // Types earlier in enumeration order keep their colour and later repeats are the ones
            // shifted.
            foreach (PolygonType pt in _ColorArrayPolygonType.Keys.ToList())
            {
                Color c = _ColorArrayPolygonType[pt];
                int rgb = c.ToArgb() & 0xFFFFFF;
                bool changed = false;
                // Steps the 24-bit value up by one until it is unused, wrapping from 0xFFFFFF to
                // 0. Example: if 0x0A0B0C is taken, a later repeat becomes 0x0A0B0D, or higher if
                // that is taken too.
                while (seen.Contains(rgb))
                {
                    rgb = (rgb + 1) & 0xFFFFFF;
                    changed = true;
                }
                seen.Add(rgb);
                if (changed)
                    _ColorArrayPolygonType[pt] = Color.FromArgb(c.A, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            }
        }
        #endregion

        #region Carpetas y bases de datos
        public string DataFolder
        {
            get { return _DataFolder; }
            set { _DataFolder = value; }
        }
        /// <summary>
        /// World tiles: DataFolderVisual/L0..Ln/habitat/
        /// </summary>
        public string DataFolderVisual
        {
            // Under DataFolder, the visual data folder holds levels L0..Ln with one subfolder per
            // habitat.
            get { return Path.Combine(_DataFolder, VisualDataFolderName); }
        }
        public string DataFolderVersionCheck
        {
            get { return Path.Combine(_DataFolder, VersionCheckFolderName); }
        }
        public string HabitatAreasDB
        {
            get { return Path.Combine(_DataFolder, "HabitatAreas.db"); }
        }
        public string HPRasterizedMapMatrix
        {
            get { return Path.Combine(_DataFolder, "HPRasterizedMapMatrix.db"); }
        }
        public string WorldMatrixDB
        {
            get { return Path.Combine(_DataFolder, "WorldMatrix.db"); }
        }
        public string ModestREnvironmentalVarsDB
        {
            get { return Path.Combine(_DataFolder, "EnvironmentalVars.db"); }
        }
        public string ModestREnvLayersDB
        {
            get { return Path.Combine(_DataFolder, "EnvironmentalLayers.db"); }
        }
        public string ModestRPreSelectionsDB
        {
            get { return Path.Combine(_DataFolder, "PreSelections.db"); }
        }
        public string ModestRSimplifiedPreSelectionsDB
        {
            get { return Path.Combine(_DataFolder, "SimplifiedPreSelections.db"); }
        }
        public string UserPreSelectionsDB
        {
            get { return Path.Combine(_DataFolder, "UserPreSelections.db"); }
        }
        public string TaxoDBFile
        {
            // The extension comes from GlobalVarClass.ModestRDatabaseFileExtension, so this name
            // follows that setting.
            get { return Path.Combine(_DataFolder, "ModestR." + GlobalVarClass.ModestRDatabaseFileExtension); }
        }
        public string EnvironmentalVarsFolder
        {
            get { return Path.Combine(_DataFolder, "EnvironmentalVars"); }
        }
        public string EnvironmentalVarsFileObsolete
        {
            // Path to an XML file inside EnvironmentalVarsFolder.
            get { return Path.Combine(EnvironmentalVarsFolder, "EnvironmentalVars.xml"); }
        }
        public string OGR2OGRPath
        {
            get { return _OGR2OGRPath; }
            // This overrides the path chosen in the constructor.
            set { _OGR2OGRPath = value; }
        }

        /// <summary>
        /// Version of the world map data: first line of MapVersion.txt in DataFolder ("1" without it).
        /// Maps rasterized with another version must be processed again.
        /// </summary>
        public string GetRasterizedMapMatrixVersion()
        {
            // MapVersion.txt sits directly in DataFolder, not in the VersionCheck folder.
            return ReadVersion(Path.Combine(_DataFolder, MapVersionFile));
        }

        /// <summary>
        /// Version of the high precision raster: a "version" file beside the database, else the one of
        /// the world map data.
        /// </summary>
        public string GetHPRasterizedMapMatrixVersion()
        {
            // The suffix is appended to the full database name, giving
            // HPRasterizedMapMatrix.db.version.
            string file = HPRasterizedMapMatrix + ".version";
            if (File.Exists(file))
                return ReadVersion(file);
            // Without that file, the high precision raster is taken to share the world map
            // version.
            return GetRasterizedMapMatrixVersion();
        }

        private static string ReadVersion(string file)
        {
            // Any exception while reading is swallowed and ends in the default below, as does a
            // missing file or an empty or blank first line.
            try
            {
                if (File.Exists(file))
                {
                    string v = File.ReadAllLines(file).FirstOrDefault();
                    // Only the first line counts, trimmed of surrounding whitespace.
                    if (!string.IsNullOrWhiteSpace(v))
                        return v.Trim();
                }
            }
            catch
            {
            }
            return "1";
        }

        /// <summary>
        /// True if the installed world data holds the fresh water layers.
        /// </summary>
        public bool MapVersionIncludesFreshWater()
        {
            // Fresh water counts as present if L0 has a SmallRivers or BigRivers folder, or if
            // FreshWater.tag exists in the VersionCheck folder; any one of these is enough.
            string l0 = Path.Combine(DataFolderVisual, "L0");
            return Directory.Exists(Path.Combine(l0, "SmallRivers")) || Directory.Exists(Path.Combine(l0, "BigRivers"))
                || File.Exists(Path.Combine(DataFolderVersionCheck, "FreshWater.tag"));
        }
        #endregion
    }
}
