/*
 * Draws a world map of habitat layers in a render window and lets the user paint selections over
 * it. Construction reads one FMapRaster2 per habitat from every level folder into LODRasters. It
 * also registers the sea rectangle and one GeoObject3D per habitat with m_XuGL, and keeps the
 * returned IDs for later replacement. UpdateView picks detail levels from the visible width and
 * resets per-habitat bookkeeping when the level or visibility changes. It then runs UpdateHabitat
 * on one task per habitat; each task loads only the cells and big polygons that came into view and
 * drops those that left, using the SubObjectTables and CurrentVisible arrays indexed by habitat.
 * Saved map operations are replayed through PerformOperationList into PolygonSelection layers,
 * whose render passes PrepareRender rebuilds, and RenderPicture copies the framebuffer into a
 * PictureBox and draws presence areas, samples, marks, arrows, text and the grid over it with
 * GDI+.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Linq;
using ClipperLib;
using Xurxo;
using ModestRLib.Geometry;
using ModestRLib.ColorUtils;

namespace TorleNo
{
	#region Statica members

	#region Class MapPaint

	public class MapPaint
	{
        /// <summary>
        /// Base detail level used by the previous UpdateView. When the newly chosen _LODLevel
        /// differs, every habitat's loaded sub-objects and visible sets are reset so the new level
        /// loads from scratch. It starts at 0, so a first call at level 0 resets only when
        /// VisibleElementsChanged is true.
        /// </summary>
        private int LastLODLevel;
        /// <summary>
        /// Render window that owns every registered GeoObject3D, the camera and the render passes;
        /// either built on the user control by a constructor or supplied by the caller.
        /// </summary>
        private XurxoGLWindow m_XuGL;
        private UserControl xuUserControl1;
        private MapProperties mapProperties;
        private ZoomCam ZoomCam1;
        /// <summary>
        /// Index of ZoomCam1 in m_XuGL.g_Cameras, made the current camera at start-up.
        /// </summary>
        private int ZoomCamID;
        /// <summary>
        /// ID returned when the sea rectangle spanning the whole longitude and latitude range was
        /// registered with m_XuGL.
        /// </summary>
        public long SeaObjectIndex;
        /// <summary>
        /// Selection layers keyed by selection polygon type: one for sea, one for land and one per
        /// fresh-water selection type. Fill operations add tessellated polygons to these layers,
        /// and PrepareRender turns the layers into render passes.
        /// </summary>
        public Dictionary<PolygonType, PolygonSelection> PolygonSelectionList;
        /// <summary>
        /// Maps habitat polygon types to the GeoObject3D fields below. A fresh-water selection
        /// layer finds the habitat object it is prepared against through
        /// PolygonTypeUtils.GetHabitatTypeForSelectionType and this lookup.
        /// </summary>
        public Dictionary<PolygonType, GeoObject3D> GeoObject3DList;

        /// <summary>
        /// Returns the number of LOD levels
        /// </summary>
        public int nLODLevels
        {
            // Number of level folders found under DataFolderVisual by InitMapWorld; 0 makes
            // UpdateView return at once.
            get { return _nLODLevels; }
        }

        /// <summary>
        /// Returns the the current LOD Level
        /// </summary>
        public int LODLevel
        {
            // Reports _LODLevel2, the deepest level requested by the last UpdateView: 3 or 4 when
            // the extra detail layers were added, otherwise the base level.
            get { return _LODLevel2; }
        }

        /// <summary>
        /// The setter only swaps the reference. Rasters and level folders were read once in
        /// InitMapWorld, so only later colour, Z value and visibility lookups see the new object.
        /// </summary>
        public MapProperties MainProperties
        {
            get { return mapProperties; }
            set { mapProperties = value; }
        }

        private JColor EditObjectColor = new JColor(Color.IndianRed);
        /// <summary>
        /// True when the level 0 Borders folder holds ModestRlayer.DB. The value is passed to
        /// ModestRLayerReader for every habitat and level, so one check decides it for the whole
        /// data set.
        /// </summary>
        private bool UseDBLayer = false;
        private int _nLODLevels = 0;
        /// <summary>
        /// Base raster level that UpdateHabitat reads from LODRasters; UpdateView clamps it to
        /// 0..nLODLevels-1 before applying the user's detail choice.
        /// </summary>
        private int _LODLevel = 0;
        /// <summary>
        /// _LODLevel raised to 3 or 4 when the extra layers are requested. It is exposed through
        /// LODLevel and used to rewrite a fixed detail choice.
        /// </summary>
        private int _LODLevel2 = 0;

        /// <summary>
        /// One container per habitat. UpdateHabitat adds loaded cells and big polygons as
        /// sub-objects of these containers and removes them again. Their IDs in m_XuGL are kept in
        /// the matching Obj...ID fields.
        /// </summary>
        public GeoObject3D ObjLand = new GeoObject3D("ObjLand");
        public GeoObject3D ObjLargeRivers = new GeoObject3D("ObjRivers");
        public GeoObject3D ObjSmallRivers = new GeoObject3D("ObjRiversLines");
        public GeoObject3D ObjLenticHabitats = new GeoObject3D("ObjLenticHabitats");
        public GeoObject3D ObjBorders = new GeoObject3D("ObjBorders");
        public GeoObject3D ObjArrows = new GeoObject3D("ObjArrows");
        public GeoObject3D ObjRiversLakesIslands = new GeoObject3D("ObjLakeRiverIslands");
        public GeoObject3D ObjReservoirs = new GeoObject3D("ObjReservoirs");
        public GeoObject3D ObjSmallChannels = new GeoObject3D("ObjSmallChannels");
        public GeoObject3D ObjBigChannels = new GeoObject3D("ObjBigChannels");
        public GeoObject3D ObjSmallDitches = new GeoObject3D("ObjSmallDitches");
        public GeoObject3D ObjBigDitches = new GeoObject3D("ObjBigDitches");
        public GeoObject3D ObjWetlands = new GeoObject3D("ObjWetlands");
        public GeoObject3D ObjSmallDrains = new GeoObject3D("ObjSmallDrains");
        public GeoObject3D ObjBigDrains = new GeoObject3D("ObjBigDrains");
        public GeoObject3D ObjUnknown = new GeoObject3D("ObjUnknown");
        public GeoObject3D ObjUnknownLines = new GeoObject3D("ObjUnknownLines");
        /// <summary>
        /// Shape being edited and the rubber-band rectangle. Both are registered once, then swapped
        /// whole by UpdateEditObject and UpdateSelectionRectangleObjec.
        /// </summary>
        public GeoObject3D ObEditObject = new GeoObject3D("EditObject");
        public GeoObject3D ObSelectionRectangleObject = new GeoObject3D("SelectionRectangleObject ");

        /// <summary>
        /// Border selection layer. UpdateHabitat adds ObjBorders to it when borders are shown and
        /// clears it when they are hidden, and it is prepared after the other layers on every
        /// rebuild of the render passes.
        /// </summary>
        public ObjectsSelection BorderSelections = new ObjectsSelection();

        /// <summary>
        /// Per habitat index, maps a key such as CellOB-3-4 or GOBNr17 to the sub-object ID
        /// returned by that habitat's GeoObject3D. A cell or polygon leaving the view can then be
        /// removed by ID. Slots start null and are filled through IntToTables and SaveTables.
        /// </summary>
        private Hashtable[] SubObjectTables = new Hashtable[Enum.GetValues(typeof(ObjectTableType)).Length];
        /// <summary>
        /// Per habitat, the big polygon numbers currently loaded at the base level; UpdateHabitat
        /// diffs this set against the newly affected set.
        /// </summary>
        private HashSet<long>[] CurrentVisibleBigPolygonsHashSets = new HashSet<long>[Enum.GetValues(typeof(ObjectTableType)).Length];
        /// <summary>
        /// Per habitat, the cells currently loaded at the base level, stored as row-column strings
        /// such as 3-4.
        /// </summary>
        private HashSet<string>[] CurrentVisibleCellsHashSets = new HashSet<string>[Enum.GetValues(typeof(ObjectTableType)).Length];
        /// <summary>
        /// The same three structures for the extra level 3 layer. UpdateHabitat draws that layer
        /// into the same habitat object as the base level.
        /// </summary>
        private Hashtable[] SubObjectTablesL3 = new Hashtable[Enum.GetValues(typeof(ObjectTableType)).Length];
        private HashSet<long>[] CurrentVisibleBigPolygonsHashSetsL3 = new HashSet<long>[Enum.GetValues(typeof(ObjectTableType)).Length];
        private HashSet<string>[] CurrentVisibleCellsHashSetsL3 = new HashSet<string>[Enum.GetValues(typeof(ObjectTableType)).Length];
        /// <summary>
        /// The same three structures for the extra level 4 layer.
        /// </summary>
        private Hashtable[] SubObjectTablesL4 = new Hashtable[Enum.GetValues(typeof(ObjectTableType)).Length];
        private HashSet<long>[] CurrentVisibleBigPolygonsHashSetsL4 = new HashSet<long>[Enum.GetValues(typeof(ObjectTableType)).Length];
        private HashSet<string>[] CurrentVisibleCellsHashSetsL4 = new HashSet<string>[Enum.GetValues(typeof(ObjectTableType)).Length];

        /// <summary>
        /// IDs returned by m_XuGL.AddGeoObject3D; they are -1 until InitMapWorld registers the
        /// objects. ReplaceGeoObject3D uses them to swap the drawing of one habitat.
        /// </summary>
        private long ObjLandID = -1;
        private long ObjLargeRiversID = -1;
        private long ObjSmallRiversID = -1;
        private long ObjLakesID = -1;
        private long ObjRiversLakeRiverIslandsID = -1;
        private long ObjBordersID = -1;
        private long EditObjectID = -1;
        private long ObSelectionRectangleObjectID = -1;
        private long ObjReservoirsID = -1;
        private long ObjSmallChannelsID = -1;
        private long ObjBigChannelsID = -1;
        private long ObjSmallDitchesID = -1;
        private long ObjBigDitchesID = -1;
        private long ObjWetlandsID = -1;
        private long ObjSmallDrainsID = -1;
        private long ObjBigDrainsID = -1;
        private long ObjUnknownID = -1;
        private long ObjUnknownLinesID = -1;

        /// <summary>
        /// One array per level folder, indexed by habitat number. An entry is null when that
        /// habitat has no LODRaster.dat at that level; GetAffectedObjects and UpdateHabitat skip
        /// such entries.
        /// </summary>
        private List<FMapRaster2[]> LODRasters = new List<FMapRaster2[]>();

        /// <summary>
        /// Defines the habitat index used throughout, from position 0 Unknown up to 15 BigDrains.
        /// The LODRasters columns, the IntToDataType, DataTypeToInt and IntToGeoObj switches, the
        /// per-habitat arrays and the ObjectTableType casts in UpdateView and UpdateHabitat all
        /// follow this order. Inserting or reordering a name means changing all of them together.
        /// </summary>
        public static string[] Habitats = new string[] { "Unknown", "UnknownLines", "Land", "Borders", "LenticHabitats", "SmallRivers", "BigRivers", "Islands", "Reservoirs", "SmallDitches", "BigDitches", "SmallChannels", "BigChannels", "Wetlands", "SmallDrains", "BigDrains" };
        /// <summary>
        /// Fill polygons gathered per selection polygon type for GDI presence painting.
        /// </summary>
        private class GroupedSelectionsByHabList : Dictionary<PolygonType, List<ExPolygonF>> { }

        /// <summary>
        /// Grouped polygons of one customizable operation list, together with that list's own
        /// presence colours.
        /// </summary>
        private class CustomGroupedSelectionsByHabList { 
            public GroupedSelectionsByHabList GroupedSelections;
            public CustomMapMacroProperties CustomProperties;
        }

        #region Constructors
        /// <summary>
        /// Constructor for a class to manipulate all visual map data
        /// </summary>
        /// <param name="xuUserControl1"> UserControl panel to insert the OpenGL render of the map </param>
        public MapPaint(UserControl xuUserControl1, MapProperties properties)
        {
            // Builds its own render window on the control and uses the given properties. The other
            // UserControl constructors do the same with a fresh MapProperties.
            mapProperties = properties;

            J.WriteToFile = false;
            J.WriteToConsole = false;

            this.xuUserControl1 = xuUserControl1;

            // The control is passed twice to XurxoGLWindow, and the trailing flags are the same in
            // every constructor that builds a window.
            m_XuGL = new XurxoGLWindow(this.xuUserControl1, this.xuUserControl1,
                                               true, false);

            // The near and far planes, 0.01 and 300, bracket the camera height of 61 that
            // InitMapWorld gives ZoomCam1.
            m_XuGL.g_FarClippintPlane = 300f;
            m_XuGL.g_NearClippintPlane = 0.01f;

            // The render background starts as the system control colour; SetTransparency can
            // switch it to transparent later.
            m_XuGL.ClearColor = new JColor(SystemColors.Control);

            // Must run after mapProperties and m_XuGL are set, because it reads the data folders
            // and registers objects with the window.
            InitMapWorld();
        }

        public MapPaint(string DataFolder, XurxoGLWindow m_XuGL)
        {

            // Reuses a window created elsewhere, so no clipping planes or clear colour are changed
            // here.
            this.m_XuGL = m_XuGL;

            this.mapProperties = new MapProperties();

            // An empty DataFolder keeps whatever default the new MapProperties provides.
            if (DataFolder != "")
                this.mapProperties.DataFolder = DataFolder;
            InitMapWorld();

        }

        public MapPaint(string DataFolder, UserControl xuUserControl1)
        {
            // DataFolder is stored as given, even when empty.
            mapProperties = new MapProperties();

            mapProperties.DataFolder = DataFolder;

            J.WriteToFile = false;
            J.WriteToConsole = false;

            this.xuUserControl1 = xuUserControl1;

            m_XuGL = new XurxoGLWindow(this.xuUserControl1, this.xuUserControl1,
                                               true, false);

            m_XuGL.g_FarClippintPlane = 300f;
            m_XuGL.g_NearClippintPlane = 0.01f;

            m_XuGL.ClearColor = new JColor(SystemColors.Control);

            InitMapWorld();
        }

        public MapPaint(UserControl xuUserControl1)
        {
            // Reads map data from the data folder of a default MapProperties.
            mapProperties = new MapProperties();

            J.WriteToFile = false;
            J.WriteToConsole = false;

            this.xuUserControl1 = xuUserControl1;

            m_XuGL = new XurxoGLWindow(this.xuUserControl1, this.xuUserControl1,
                                               true, false);

            m_XuGL.g_FarClippintPlane = 300f;
            m_XuGL.g_NearClippintPlane = 0.01f;

            m_XuGL.ClearColor = new JColor(SystemColors.Control);

            InitMapWorld();
        }

        #endregion

        #region Destructors

        /// <summary>
        /// Disposes whatever window m_XuGL refers to, including one passed into a constructor.
        /// Exceptions are swallowed because an exception escaping a finalizer would end the
        /// process.
        /// </summary>
        ~MapPaint() { try { if (m_XuGL == null) return; m_XuGL.Dispose(); } catch { } }

        #endregion

        /// <summary>
        /// Creates the selection layers and the lookup of habitat objects by polygon type.
        /// </summary>
        private void InitSelectionRenderLayers()
        {

            // The layers are created from scratch here, so this lookup only holds what
            // InitSelectionRenderLayers itself adds.
            PolygonSelectionList = new Dictionary<PolygonType, PolygonSelection>();

            PolygonSelectionList.Add(PolygonType.SeaSelection, new SeaPolygonSelection());
            PolygonSelectionList.Add(PolygonType.LandSelection, new LandPolygonSelection());

            // Every fresh-water selection type gets the same layer class; the habitat object it
            // works against is chosen when the layer is prepared.
            foreach (var freshwSelectionType in PolygonTypeUtils.GetFreshWaterSelectionPolyTypes())
            {
                PolygonSelectionList.Add(freshwSelectionType, new RiverLakePolygonSelection());
            }

            // Dictionary.Add throws on a duplicate key, so each habitat polygon type may appear
            // only once in this lookup.
            GeoObject3DList = new Dictionary<PolygonType, GeoObject3D>();

            GeoObject3DList.Add(PolygonType.Land, ObjLand);
            GeoObject3DList.Add(PolygonType.RiverPolygons, ObjLargeRivers);
            GeoObject3DList.Add(PolygonType.RiverLine, ObjSmallRivers);
            GeoObject3DList.Add(PolygonType.Lake, ObjLenticHabitats);
            GeoObject3DList.Add(PolygonType.CoastBorder, ObjBorders);
            GeoObject3DList.Add(PolygonType.Arrow, ObjArrows);
            GeoObject3DList.Add(PolygonType.RiverLakeIsland, ObjRiversLakesIslands);
            GeoObject3DList.Add(PolygonType.Reservoirs, ObjReservoirs);
            GeoObject3DList.Add(PolygonType.Channels_Lines, ObjSmallChannels);
            GeoObject3DList.Add(PolygonType.Channels_Polygons, ObjBigChannels);
            GeoObject3DList.Add(PolygonType.Ditches_Lines, ObjSmallDitches);
            GeoObject3DList.Add(PolygonType.Ditches_Polygons, ObjBigDitches);
            GeoObject3DList.Add(PolygonType.Wetlands, ObjWetlands);
            GeoObject3DList.Add(PolygonType.Drains_Lines, ObjSmallDrains);
            GeoObject3DList.Add(PolygonType.Drains_Polygons, ObjBigDrains);
            GeoObject3DList.Add(PolygonType.unknown, ObjUnknown);
            GeoObject3DList.Add(PolygonType.unknownLines, ObjUnknownLines);
        }

        /// <summary>
        /// Creates a map rectangle navigating the map using Xurxo routines for navigation
        /// </summary>
        private void InitMapWorld()
        {


            // Checked only in the level 0 Borders folder; the result applies to every habitat and
            // level.
            if (File.Exists(Path.Combine(mapProperties.DataFolderVisual, "L0", "Borders", "ModestRlayer.DB")))
                UseDBLayer = true;
            else
                UseDBLayer = false;

            // The selection layers and GeoObject3DList must exist before the objects are
            // registered below.
            InitSelectionRenderLayers();

            // The number of subfolders matching L? becomes the number of levels.
            string[] Sdirs = JFile.GetSubDirs(mapProperties.DataFolderVisual, "L?");

            _nLODLevels = Sdirs.Length;


            // Levels are loaded by number, not by the names returned. With folders L0, L1 and L3
            // the count is 3, so the loop asks for L2 and throws MapPaintException.
            for (int i = 0; i < Sdirs.Length; i++)
            {
                string f = mapProperties.DataFolderVisual + "/L" + i.ToString();

                if (!JFile.DirectoryExists(f))
                    throw new MapPaintException(f + " not found");

                // One slot per habitat folder; a slot stays null when its folder has no
                // LODRaster.dat. The numbering skips rl4.
                FMapRaster2 rl0 = null, rl1 = null, rl2 = null, rl3 = null, rl5 = null, rl6 = null,
               rl7 = null, rl8 = null, rl9 = null, rl10 = null, rl11 = null, rl12 = null, rl13 = null, rl14 = null, rl15 = null, rl16 = null;



                #region Deserializes level rasters

                // Each raster remembers its folder in DataFolder. Later calls use that folder to
                // build cell and polygon file names and to load geometry.
                if (JFile.FileExists(f + "/Land/LODRaster.dat"))
                {
                    rl0 = FMapRaster2.FileUnSerializeMapRaster(f + "/Land/LODRaster.dat");
                    rl0.DataFolder = f + "/Land";
                }

                if (JFile.FileExists(f + "/BigRivers/LODRaster.dat"))
                {
                    rl1 = FMapRaster2.FileUnSerializeMapRaster(f + "/BigRivers/LODRaster.dat");
                    rl1.DataFolder = f + "/BigRivers";
                }

                if (JFile.FileExists(f + "/SmallRivers/LODRaster.dat"))
                {
                    rl2 = FMapRaster2.FileUnSerializeMapRaster(f + "/SmallRivers/LODRaster.dat");
                    rl2.DataFolder = f + "/SmallRivers";
                }

                if (JFile.FileExists(f + "/LenticHabitats/LODRaster.dat"))
                {
                    rl3 = FMapRaster2.FileUnSerializeMapRaster(f + "/LenticHabitats/LODRaster.dat");
                    rl3.DataFolder = f + "/LenticHabitats";
                }

                if (JFile.FileExists(f + "/Islands/LODRaster.dat"))
                {
                    rl5 = FMapRaster2.FileUnSerializeMapRaster(f + "/Islands/LODRaster.dat");
                    rl5.DataFolder = f + "/Islands";
                }

                if (JFile.FileExists(f + "/Borders/LODRaster.dat"))
                {
                    rl6 = FMapRaster2.FileUnSerializeMapRaster(f + "/Borders/LODRaster.dat");
                    rl6.DataFolder = f + "/Borders";
                }

                if (JFile.FileExists(f + "/Reservoirs/LODRaster.dat"))
                {
                    rl7 = FMapRaster2.FileUnSerializeMapRaster(f + "/Reservoirs/LODRaster.dat");
                    rl7.DataFolder = f + "/Reservoirs";
                }

                if (JFile.FileExists(f + "/SmallChannels/LODRaster.dat"))
                {
                    rl8 = FMapRaster2.FileUnSerializeMapRaster(f + "/SmallChannels/LODRaster.dat");
                    rl8.DataFolder = f + "/SmallChannels";
                }

                if (JFile.FileExists(f + "/BigChannels/LODRaster.dat"))
                {
                    rl9 = FMapRaster2.FileUnSerializeMapRaster(f + "/BigChannels/LODRaster.dat");
                    rl9.DataFolder = f + "/BigChannels";
                }

                if (JFile.FileExists(f + "/SmallDitches/LODRaster.dat"))
                {
                    rl10 = FMapRaster2.FileUnSerializeMapRaster(f + "/SmallDitches/LODRaster.dat");
                    rl10.DataFolder = f + "/SmallDitches";
                }

                if (JFile.FileExists(f + "/BigDitches/LODRaster.dat"))
                {
                    rl11 = FMapRaster2.FileUnSerializeMapRaster(f + "/BigDitches/LODRaster.dat");
                    rl11.DataFolder = f + "/BigDitches";
                }

                if (JFile.FileExists(f + "/Wetlands/LODRaster.dat"))
                {
                    rl12 = FMapRaster2.FileUnSerializeMapRaster(f + "/Wetlands/LODRaster.dat");
                    rl12.DataFolder = f + "/Wetlands";
                }

                if (JFile.FileExists(f + "/SmallDrains/LODRaster.dat"))
                {
                    rl13 = FMapRaster2.FileUnSerializeMapRaster(f + "/SmallDrains/LODRaster.dat");
                    rl13.DataFolder = f + "/SmallDrains";
                }

                if (JFile.FileExists(f + "/BigDrains/LODRaster.dat"))
                {
                    rl14 = FMapRaster2.FileUnSerializeMapRaster(f + "/BigDrains/LODRaster.dat");
                    rl14.DataFolder = f + "/BigDrains";
                }

                if (JFile.FileExists(f + "/Unknown/LODRaster.dat"))
                {
                    rl15 = FMapRaster2.FileUnSerializeMapRaster(f + "/Unknown/LODRaster.dat");
                    rl15.DataFolder = f + "/Unknown";
                }

                if (JFile.FileExists(f + "/UnknownLines/LODRaster.dat"))
                {
                    rl16 = FMapRaster2.FileUnSerializeMapRaster(f + "/UnknownLines/LODRaster.dat");
                    rl16.DataFolder = f + "/UnknownLines";
                }


                #endregion

                // Reordered into habitat index order: Unknown, UnknownLines, Land, Borders,
                // LenticHabitats, SmallRivers, BigRivers, Islands, Reservoirs, SmallDitches,
                // BigDitches, SmallChannels, BigChannels, Wetlands, SmallDrains, BigDrains,
                // matching Habitats. The rl numbers follow the order the folders are read above,
                // not this order.
                LODRasters.Add(new FMapRaster2[16] { rl15, rl16, rl0, rl6, rl3, rl2, rl1, rl5, rl7, rl10, rl11, rl8, rl9, rl12, rl13, rl14 });
            }

            // Starts at the coarsest level; UpdateView recalculates the level from the visible
            // width.
            _LODLevel = 0;

            EditObjectColor.Alpha = 1;

            //==============================

            JColor C = mapProperties.GetColor(PolygonType.Sea);
            // Sea colour and height come from the properties.
            float Z2 = mapProperties.GetZValue(PolygonType.Sea);

            JPoint D, E, F, G;

            D = new JPoint(-180, -90, Z2);
            E = new JPoint(-180, 90, Z2);
            F = new JPoint(180, 90, Z2);
            G = new JPoint(180, -90, Z2);

            // Corners are given in the order south-west, north-west, north-east, south-east, each
            // with the sea colour.
            GeoObject3D k = GeoObject3DFactory.Rect("Sea", D, E, F, G, C, C, C, C, null);

            k.Color = C;
            k.ObjectTransform();
            k.WorldTransform();


            // The sea is registered first, ahead of every habitat object.
            SeaObjectIndex = m_XuGL.AddGeoObject3D(k, XuWorldObjectType.WO_Default);

            // Registered in this order: land, wetlands, small channels, small ditches, small
            // drains, small rivers, big channels, big ditches, big drains, large rivers, lakes,
            // reservoirs, islands, unknown, unknown lines and borders, then the edit and
            // selection-rectangle objects. All of them are empty now and are filled later by
            // UpdateHabitat or the edit methods.
            ObjLandID = m_XuGL.AddGeoObject3D(this.ObjLand, XuWorldObjectType.WO_Default);
            ObjWetlandsID = m_XuGL.AddGeoObject3D(this.ObjWetlands, XuWorldObjectType.WO_Default);
            ObjSmallChannelsID = m_XuGL.AddGeoObject3D(this.ObjSmallChannels, XuWorldObjectType.WO_Default);
            ObjSmallDitchesID = m_XuGL.AddGeoObject3D(this.ObjSmallDitches, XuWorldObjectType.WO_Default);
            ObjSmallDrainsID = m_XuGL.AddGeoObject3D(this.ObjSmallDrains, XuWorldObjectType.WO_Default);
            ObjSmallRiversID = m_XuGL.AddGeoObject3D(this.ObjSmallRivers, XuWorldObjectType.WO_Default);
            ObjBigChannelsID = m_XuGL.AddGeoObject3D(this.ObjBigChannels, XuWorldObjectType.WO_Default);
            ObjBigDitchesID = m_XuGL.AddGeoObject3D(this.ObjBigDitches, XuWorldObjectType.WO_Default);
            ObjBigDrainsID = m_XuGL.AddGeoObject3D(this.ObjBigDrains, XuWorldObjectType.WO_Default);
            ObjLargeRiversID = m_XuGL.AddGeoObject3D(this.ObjLargeRivers, XuWorldObjectType.WO_Default);
            ObjLakesID = m_XuGL.AddGeoObject3D(this.ObjLenticHabitats, XuWorldObjectType.WO_Default);
            ObjReservoirsID = m_XuGL.AddGeoObject3D(this.ObjReservoirs, XuWorldObjectType.WO_Default);
            ObjRiversLakeRiverIslandsID = m_XuGL.AddGeoObject3D(this.ObjRiversLakesIslands, XuWorldObjectType.WO_Default);
            ObjUnknownID = m_XuGL.AddGeoObject3D(this.ObjUnknown, XuWorldObjectType.WO_Default);
            ObjUnknownLinesID = m_XuGL.AddGeoObject3D(this.ObjUnknownLines, XuWorldObjectType.WO_Default);
            ObjBordersID = m_XuGL.AddGeoObject3D(this.ObjBorders, XuWorldObjectType.WO_Default);
            EditObjectID = m_XuGL.AddGeoObject3D(this.ObEditObject, XuWorldObjectType.WO_Default);
            ObSelectionRectangleObjectID = m_XuGL.AddGeoObject3D(this.ObSelectionRectangleObject, XuWorldObjectType.WO_Default);

            //==============================


            ZoomCam1 = new ZoomCam(new JPoint(00f, 00f, 61f), 180f, 0f, 0f, m_XuGL);
            // A camera centred on 0,0 at height 61 becomes the active camera.
            ZoomCamID = m_XuGL.g_Cameras.Add(ZoomCam1);
            m_XuGL.g_CamCur = ZoomCamID;

            // Starts with an orthographic view of the whole globe. The visible area is later read
            // back through the Orthogonal...ClippingPlane properties.
            m_XuGL.EnableOrthogonalProjection(-180f, 180f, -90f, 90f);

        }

        #region Painting methods

        public void SetTransparency(bool value, PictureBox PB)
        {
            // transparent map background: the clear colour of the render and the PictureBox show what lies below
            Color backColor = value ? Color.Transparent : SystemColors.Control;
            m_XuGL.ClearColor = new JColor(backColor);
            // A null PictureBox changes only the render background.
            if (PB != null)
                PB.BackColor = backColor;
        }

        /// <summary>
        /// Checks if the data folder contains all the folders needed.
        /// </summary>
        /// <param name="properties"> Map properties whose DataFolder should contain the VisualData folder </param>
        /// <returns> True if everything is ok. False otherwise. </returns>
        public static bool CheckDataFolders(MapProperties properties)
        {
            // Delegates to the string overload with properties.DataFolder.
            return CheckDataFolders(properties.DataFolder);
        }

        /// <summary>
        /// Checks if the data folder contains all the folders needed.
        /// </summary>
		/// <param name="DataFolder"> MapData folder: should contain the MapVisualData </param>
        /// <returns> True if everything is ok. False otherwise. </returns>
        public static bool CheckDataFolders(string DataFolder)
        {

            // Only DataFolder and its VisualData/L0 subfolder are checked. Other levels and
            // habitat folders are not needed for a true result.
            if (JFile.DirectoryExists(DataFolder) &&
                JFile.DirectoryExists(Path.Combine(DataFolder, "VisualData", "L0")))
            {
                return true;
            }
            else
                return false;
        }

        #region Position methods

        /// <summary>
        /// Get a valid rectangle for the map based on the given initial rectangle.
        /// </summary>
        /// <param name="Left"> Left border of user selected rectangle. </param>
        /// <param name="Right"> Right border of user selected rectangle. </param>
        /// <param name="Up"> Upper border of user selected rectangle </param>
        /// <param name="Down"> Lower border of user selected rectangle </param>
        /// <returns> Top left and right down cordinates of valid rectangle </returns>
        public CoordsRectangle GetNewMapBounds(float Left, float Right, float Up, float Down)
        {
            // Fits a requested rectangle to the control's aspect ratio around the same centre. dif
            // is the control's width divided by its height, and dif2 is the same ratio for the
            // request.
            var dif = (float)xuUserControl1.Width / xuUserControl1.Height;
            var dif2 = (Right - Left) / (Up - Down);

            // When the request is relatively wider than the control, its width is kept and its
            // height grows. Example: an 800x400 control gives dif 2, and a 30 by 10 request
            // centred on 0 gives dif2 3. Then dif3 is 30/2/2 = 7.5, so Up becomes 7.5 and Down
            // -7.5, giving a 30 by 15 rectangle with ratio 2.
            if (dif < dif2)
            {
                var dif3 = (Right - Left) / dif / 2;
                var y_aux = Down + (Up - Down) / 2;
                Up = y_aux + dif3;
                Down = y_aux - dif3;
            }
            else
            {
                var dif3 = (Down - Up) / (1 / dif) / 2;
                var x_aux = Left + (Right - Left) / 2;
                Right = x_aux + dif3;
                Left = x_aux - dif3;
            }

            return new CoordsRectangle(Left, Right, Up, Down);
        }

        public CoordsRectangle GetCurrentMapBounds()
        {
            // The current visible area is read back from the window's orthographic clipping
            // planes, not from the last requested bounds.
            var Left = this.XuGL.OrthogonalLeftClippingPlane;
            var Down = this.XuGL.OrthogonalDownClippingPlane;
            var Right = this.XuGL.OrthogonalRightClippingPlane;
            var Up = this.XuGL.OrthogonalUpClippingPlane;
            return new CoordsRectangle(Left, Right, Up, Down);
        }

        #endregion

        #region LOD methods

        /// <summary>
        /// Gives the index of the allowed details of the map for a given width.
        /// </summary>
        /// <param name="width"> Width of rectangle being shown on screen </param>
        /// <returns> Index of the allowed LOD level for the given width </returns>
        public int AllowedDetailLevel(float width)
        {
            // A 32-bit process switches to finer levels only at narrower widths (30 and 20 map
            // units) than a 64-bit one (100 and 50), so it keeps less geometry loaded. A
            // 40-unit-wide view gives level 0 in a 32-bit process and level 2 in a 64-bit one. The
            // result is never above 2; levels 3 and 4 are only added on top by UpdateView.
            if (!Environment.Is64BitProcess)
            {
                if (width > 20)
                {
                    if (width > 30)
                        return 0;
                    else
                        return 1;
                }
                else
                    return 2;
            }
            else
            {
                if (width > 50)
                {
                    if (width > 100)
                        return 0;
                    else
                        return 1;
                }
                else
                    return 2;
            }
        }


        /// <summary>
        /// Gives a list of all paintable objects with a given rectangle.
        /// </summary>
        /// <param name="LD"> Information about lower left border of the rectangle</param>
        /// <param name="RU">  Information about upper right border of the rectangle</param>
        /// <returns> Returns a list of Paintable objects </returns>
        public List<List<List<EditObject>>> GetAffectedObjects(PointF LD, PointF RU)
        {
            // Lists, per level and then per habitat, the cell files and big polygon files that
            // touch the rectangle from LD to RU.
            List<List<List<EditObject>>> l = new List<List<List<EditObject>>>();
            // Caps the scan at five levels, L0 to L4, even when more folders were found.
            for (int LOD = 0; LOD < Math.Min(5, _nLODLevels); LOD++)
            {
                List<List<EditObject>> L = new List<List<EditObject>>();

                for (int i = 0; i < Habitats.Length; i++)
                {
                    List<EditObject> l2 = new List<EditObject>();
                    GeoObject3D k = null;
                    FMapRaster2 raster = null;

                    raster = this.LODRasters[LOD][i];
                    // Adding an empty list keeps the inner list aligned with Habitats, so L[i]
                    // always belongs to habitat i.
                    if (raster == null)
                    {
                        L.Add(new List<EditObject>());
                        continue;
                    }

                    k = IntToGeoObj(i);

                    // Cells come back as pairs such as {3, 4}. Each pair becomes an entry for the
                    // file CellOb-3-4.gob in the raster's folder, labelled 3-4.
                    List<int[]> iList = raster.GetAffectedCells(LD, RU);

                    foreach (int[] j in iList)
                    {
                        EditObject o = new EditObject();
                        o.FullPath = raster.DataFolder + "/CellOb-" + j[0] + "-" + j[1] + ".gob";
                        o.Text = j[0] + "-" + j[1];
                        o.IsBigPg = false;
                        l2.Add(o);
                    }

                    // Big polygons are listed separately by number: polygon 17 becomes
                    // GOBNr17.gob, labelled bigPg:17, with IsBigPg set.
                    HashSet<long> bList = raster.GetAffectedPolygons(LD, RU);
                    foreach (long j in bList)
                    {
                        EditObject o = new EditObject();
                        o.FullPath = raster.DataFolder + "/GOBNr" + j + ".gob";
                        o.Text = "bigPg:" + j.ToString();
                        o.IsBigPg = true;
                        l2.Add(o);
                    }

                    L.Add(l2);
                }
                l.Add(L);
            }
            return l;
        }


        /// <summary>
        /// Removes polygon PgNumber from the named habitat's raster at level LOD and returns that
        /// raster. The raster object is changed in place, and the two assignments store the same
        /// references back. An unknown habitat name throws in DataTypeToInt. A habitat with no
        /// raster at that level leaves fmr2 null, so the DeletePg call throws
        /// NullReferenceException.
        /// </summary>
        public FMapRaster2 DeleteBigPolygonFromRaster(string Habitat, int LOD, long PgNumber)
        {
            int H = DataTypeToInt(Habitat);
            FMapRaster2[] fmr = this.LODRasters[LOD];
            FMapRaster2 fmr2 = fmr[H];
            fmr2.DeletePg(PgNumber);
            fmr[H] = fmr2;
            this.LODRasters[LOD] = fmr;
            return fmr2;
        }

        /// <summary>
        /// Make a visually representation of the map taking in account which is the current visible area. This method uses the given progress bar and status label to report the percentage of the routine.
        /// </summary>
        public void UpdateView(PointF LD, PointF RU, ref MapDetailLevel detailLevelValue,
                               ToolStripProgressBar toolStripProgressBar1, ToolStripStatusLabel toolStripStatusLabelInfo,
                               bool ShowBorders, bool ShowLakes, bool ShowIsland, bool ShowSmallRivers, bool ShowLargeRivers,
                               bool ShowReservoirs, bool ShowSmallChannels, bool ShowBigChannels, bool ShowSmallDitches, bool ShowBigDitches,
                               bool ShowWetlands, bool ShowSmallDrains, bool ShowBigDrains, bool ShowUnknown, bool ShowUnknownLines, bool ShowPoints,
                               bool ShowValidSamples, bool ShowInvalidSamples,
                               bool VisibleElementsChanged, bool interactive)
        {
            // Update map render properties
            mapProperties.ShowPolygonTypeArray[PolygonType.CoastBorder] = ShowBorders;
            // Visibility flags are written into the shared properties before rendering, so
            // UpdateHabitat, PrepareRender and the overlay painters all read the same choices.
            mapProperties.ShowPolygonTypeArray[PolygonType.Lake] = ShowLakes;
            // River and lake islands are always set visible, and Land has no flag here. UpdateView
            // and UpdateHabitat never skip either of these two habitats.
            mapProperties.ShowPolygonTypeArray[PolygonType.RiverLakeIsland] = true;
            mapProperties.ShowPolygonTypeArray[PolygonType.RiverLine] = ShowSmallRivers;
            mapProperties.ShowPolygonTypeArray[PolygonType.RiverPolygons] = ShowLargeRivers;

            mapProperties.ShowPolygonTypeArray[PolygonType.Reservoirs] = ShowReservoirs;
            mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Lines] = ShowSmallChannels;
            mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Polygons] = ShowBigChannels;
            mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Lines] = ShowSmallDitches;
            mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Polygons] = ShowBigDitches;
            mapProperties.ShowPolygonTypeArray[PolygonType.Wetlands] = ShowWetlands;
            mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Lines] = ShowSmallDrains;
            mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Polygons] = ShowBigDrains;
            mapProperties.ShowPolygonTypeArray[PolygonType.unknown] = ShowUnknown;
            mapProperties.ShowPolygonTypeArray[PolygonType.unknownLines] = ShowUnknownLines;

            // Point visibility and the two sample flags below only affect the GDI overlays drawn
            // after the map render.
            mapProperties.ShowPolygonTypeArray[PolygonType.Point] = ShowPoints;

            mapProperties.ShowValidSamples = ShowValidSamples;
            mapProperties.ShowInvalidSamples = ShowInvalidSamples;

            // Update map rendering
            UpdateView(LD, RU, ref detailLevelValue, toolStripProgressBar1, toolStripStatusLabelInfo, VisibleElementsChanged, interactive);
        }

        /// <summary>
        /// Brings one habitat's GeoObject3D in line with the rectangle from LD to RU, at the
        /// current base level and, when asked, at levels 3 and 4. Cells and big polygons that left
        /// the view are removed, newly visible ones are loaded, and the object is pushed back into
        /// m_XuGL. UpdateView runs it on one task per habitat, so it only touches this habitat's
        /// slots in the per-habitat arrays and locks GOb around sub-object changes.
        /// percentCompleted and CurrentTask are progress outputs read by the UI loop.
        /// </summary>
        public void UpdateHabitat(int habitatIndex, PointF LD, PointF RU, bool AddL3, bool AddL4,
                                  ref int percentCompleted, ref string CurrentTask)
        {
            // Every loaded piece takes the colour of the habitat's polygon type; an index outside
            // 0..15 leaves the colour black.
            JColor C = new JColor(0, 0, 0);

            switch (habitatIndex) {
                case 0: C = MainProperties.GetColor(PolygonType.unknown); break;
                case 1: C = MainProperties.GetColor(PolygonType.unknownLines); break;
                case 2: C = MainProperties.GetColor(PolygonType.Land); break;
                case 3: C = MainProperties.GetColor(PolygonType.CoastBorder); break;
                case 4: C = MainProperties.GetColor(PolygonType.Lake); break;
                case 5: C = MainProperties.GetColor(PolygonType.RiverLine); break;
                case 6: C = MainProperties.GetColor(PolygonType.RiverPolygons); break;
                case 7: C = MainProperties.GetColor(PolygonType.RiverLakeIsland); break;
                case 8: C = MainProperties.GetColor(PolygonType.Reservoirs); break;
                case 9: C = MainProperties.GetColor(PolygonType.Ditches_Lines); break;
                case 10: C = MainProperties.GetColor(PolygonType.Ditches_Polygons); break;
                case 11: C = MainProperties.GetColor(PolygonType.Channels_Lines); break;
                case 12: C = MainProperties.GetColor(PolygonType.Channels_Polygons); break;
                case 13: C = MainProperties.GetColor(PolygonType.Wetlands); break;
                case 14: C = MainProperties.GetColor(PolygonType.Drains_Lines); break;
                case 15: C = MainProperties.GetColor(PolygonType.Drains_Polygons); break;
            }
            
            // A hidden habitat returns before anything is loaded or removed; UpdateView has
            // already cleared its sub-objects. Land and Islands have no case here and are always
            // processed.
            switch ((ObjectTableType)habitatIndex) {
                case ObjectTableType.Borders:       if (!mapProperties.ShowPolygonTypeArray[PolygonType.CoastBorder]) return; break;
                case ObjectTableType.LenticHabitats: if (!mapProperties.ShowPolygonTypeArray[PolygonType.Lake])       return; break;
                case ObjectTableType.BigRivers:      if (!mapProperties.ShowPolygonTypeArray[PolygonType.RiverPolygons]) return; break;
                case ObjectTableType.SmallRivers:    if (!mapProperties.ShowPolygonTypeArray[PolygonType.RiverLine]) return; break;
                case ObjectTableType.Reservoirs:     if (!mapProperties.ShowPolygonTypeArray[PolygonType.Reservoirs]) return; break;
                case ObjectTableType.SmallChannels:  if (!mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Lines]) return; break;
                case ObjectTableType.BigChannels:    if (!mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Polygons]) return; break;
                case ObjectTableType.SmallDitches:   if (!mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Lines]) return; break;
                case ObjectTableType.BigDitches:     if (!mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Polygons]) return; break;
                case ObjectTableType.Unknown:        if (!mapProperties.ShowPolygonTypeArray[PolygonType.unknown]) return; break;
                case ObjectTableType.UnknownLines:   if (!mapProperties.ShowPolygonTypeArray[PolygonType.unknownLines]) return; break;
                case ObjectTableType.Wetlands:       if (!mapProperties.ShowPolygonTypeArray[PolygonType.Wetlands]) return; break;
                case ObjectTableType.SmallDrains:    if (!mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Lines]) return; break;
                case ObjectTableType.BigDrains:      if (!mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Polygons]) return; break;
            }

            // IntToTables fills these locals with the stored per-habitat objects, or with new
            // empty ones for slots not created yet.
            Hashtable SubObjectTable = null;
            HashSet<long> CurrentVisibleBigPolygons = null;
            HashSet<string> CurrentVisibleCells = null;
            Hashtable SubObjectTableL3 = null;
            HashSet<long> CurrentVisibleBigPolygonsL3 = null;
            HashSet<string> CurrentVisibleCellsL3 = null;
            Hashtable SubObjectTableL4 = null;
            HashSet<long> CurrentVisibleBigPolygonsL4 = null;
            HashSet<string> CurrentVisibleCellsL4 = null;

            IntToTables(habitatIndex, ref SubObjectTable, ref CurrentVisibleBigPolygons, ref CurrentVisibleCells,
                        ref SubObjectTableL3, ref CurrentVisibleBigPolygonsL3, ref CurrentVisibleCellsL3,
                        ref SubObjectTableL4, ref CurrentVisibleBigPolygonsL4, ref CurrentVisibleCellsL4);
            // The habitat name is used only in the progress text.
            string HabitatString = IntToDataType(habitatIndex);

            GeoObject3D GOb = null;
            percentCompleted = 5;
            CurrentTask = "Get affected cells/polygons " + HabitatString;

            // Base raster for this habitat at the level chosen by UpdateView. It may be null when
            // the habitat has no data at that level.
            var VRaster = this.LODRasters[this._LODLevel][habitatIndex];

            FMapRaster2 VRasterL3 = null;
            // AddL3_2 and AddL4_2 narrow the request to what exists. Asking for level 3 turns the
            // flag off when at most three level folders exist or when this habitat has no level 3
            // raster. After this step VRasterL3 is non-null exactly when AddL3_2 is true, and the
            // same holds for level 4.
            bool AddL3_2 = AddL3;
            bool AddL4_2 = AddL4;
            if (AddL3)
            {
                VRasterL3 = _nLODLevels > 3 ? this.LODRasters[3][habitatIndex] : null;
                if (VRasterL3 == null)
                    AddL3_2 = false;
            }

            FMapRaster2 VRasterL4 = null;
            if (AddL4)
            {
                VRasterL4 = _nLODLevels > 4 ? this.LODRasters[4][habitatIndex] : null;
                if (VRasterL4 == null)
                    AddL4_2 = false;
            }

            GOb = IntToGeoObj(habitatIndex);

            // When a raster is missing, its affected sets stay empty, so everything previously
            // loaded at that level is removed below.
            List<int[]> ACells = new List<int[]>();
            if (VRaster != null)
                ACells = VRaster.GetAffectedCells(LD, RU);

            List<int[]> ACellsL3 = new List<int[]>();
            if (AddL3_2)
            { ACellsL3 = VRasterL3.GetAffectedCells(LD, RU); }

            List<int[]> ACellsL4 = new List<int[]>();
            if (AddL4_2)
            { ACellsL4 = VRasterL4.GetAffectedCells(LD, RU); }

            HashSet<long> APgs = new HashSet<long>();
            if (VRaster != null)
                APgs = VRaster.GetAffectedPolygons(LD, RU);

            HashSet<long> APgsL3 = new HashSet<long>();
            if (AddL3_2)
                APgsL3 = VRasterL3.GetAffectedPolygons(LD, RU);

            HashSet<long> APgsL4 = new HashSet<long>();
            if (AddL4_2)
                APgsL4 = VRasterL4.GetAffectedPolygons(LD, RU);

            percentCompleted = 10;
            CurrentTask = "Calculate intersectionSet " + HabitatString;

            // NewVisibleCells holds the full set now in view and becomes the stored set at the
            // end. NewElements ends up holding only the cells still to load.
            HashSet<string> NewVisibleCells = new HashSet<string>();
            HashSet<string> NewVisibleCellsL3 = new HashSet<string>();
            HashSet<string> NewVisibleCellsL4 = new HashSet<string>();

            HashSet<string> Intersection = new HashSet<string>();
            HashSet<string> IntersectionL3 = new HashSet<string>();
            HashSet<string> IntersectionL4 = new HashSet<string>();

            HashSet<string> NewElements = new HashSet<string>();
            HashSet<string> NewElementsL3 = new HashSet<string>();
            HashSet<string> NewElementsL4 = new HashSet<string>();

            // Diffs loaded against wanted cells for each level in parallel; the three levels share
            // no sets. Example: loaded {1-1, 1-2} and now affected {1-2, 1-3} give Intersection
            // {1-2}. CurrentVisibleCells is then reduced to {1-1}, the cell to drop, and
            // NewElements to {1-3}, the cell to load.
            Parallel.Invoke(() => {
                foreach (int[] i in ACells) {
                    NewElements.Add(i[0] + "-" + i[1]);
                    NewVisibleCells.Add(i[0] + "-" + i[1]);
                }
                // The stored set is copied into Intersection through an array and then reduced in
                // place. NewVisibleCells replaces it in SaveTables at the end.
                string[] CurrentVisibleCellsArray = CurrentVisibleCells.ToArray();
                foreach (string s in CurrentVisibleCellsArray) {
                    Intersection.Add(s);
                }
                Intersection.IntersectWith(NewElements);
                CurrentVisibleCells.ExceptWith(Intersection);
                NewElements.ExceptWith(Intersection);
            },
            () => {
                foreach (int[] i in ACellsL3) {
                    NewElementsL3.Add(i[0] + "-" + i[1]);
                    NewVisibleCellsL3.Add(i[0] + "-" + i[1]);
                }
                string[] CurrentVisibleCellsL3Array = CurrentVisibleCellsL3.ToArray();
                foreach (string s in CurrentVisibleCellsL3Array) {
                    IntersectionL3.Add(s);
                }
                IntersectionL3.IntersectWith(NewElementsL3);
                CurrentVisibleCellsL3.ExceptWith(IntersectionL3);
                NewElementsL3.ExceptWith(IntersectionL3);
            },
            () => {
                foreach (int[] i in ACellsL4) {
                    NewElementsL4.Add(i[0] + "-" + i[1]);
                    NewVisibleCellsL4.Add(i[0] + "-" + i[1]);
                }
                string[] CurrentVisibleCellsL4Array = CurrentVisibleCellsL4.ToArray();
                foreach (string s in CurrentVisibleCellsL4Array) {
                    IntersectionL4.Add(s);
                }
                IntersectionL4.IntersectWith(NewElementsL4);
                CurrentVisibleCellsL4.ExceptWith(IntersectionL4);
                NewElementsL4.ExceptWith(IntersectionL4);
            }
            );

            // Removes the cells that left the view. The key is CellOB- plus the row-column string,
            // the same form stored when the cell was loaded, and cells with no entry are skipped.
            // The lock is needed because the three levels remove from the same habitat object at
            // the same time.
            Parallel.Invoke(()=> {
                foreach (string s in CurrentVisibleCells) {
                    if (SubObjectTable != null && SubObjectTable.Contains("CellOB-" + s)) {
                        long i = (long)SubObjectTable["CellOB-" + s];
                        lock (GOb) { GOb.RemoveSubObject(i); }
                    }
                }
            },
            () => {
                foreach (string s in CurrentVisibleCellsL3) {
                    if (SubObjectTableL3 != null && SubObjectTableL3.Contains("CellOB-" + s)) {
                        long i = (long)SubObjectTableL3["CellOB-" + s];
                        lock (GOb) { GOb.RemoveSubObject(i); }
                    }
                }
            },
            () => {
                foreach (string s in CurrentVisibleCellsL4) {
                    if (SubObjectTableL4 != null && SubObjectTableL4.Contains("CellOB-" + s)) {
                        long i = (long)SubObjectTableL4["CellOB-" + s];
                        lock (GOb) { GOb.RemoveSubObject(i); }
                    }
                }
            }
            );

            percentCompleted = 15;
            CurrentTask = "Add new visible cellObjects " + HabitatString;


            // Loads the new cells of each level from that level's raster folder and adds each cell
            // as a sub-object. For a returned key ending in CellOB-3-4.gob, splitting on slashes
            // and dots makes CellOB-3-4 the next-to-last piece, which is the key later used to
            // remove the cell. Each lambda writes only its own level's table, so only GOb needs a
            // lock.
            Parallel.Invoke(() => {
                Dictionary<string, GeoObject3D> GOList = new Dictionary<string, GeoObject3D>();
                if (VRaster != null)
                    GOList = ModestRLayerReader.GetGeoObject3DList(VRaster.DataFolder, NewElements, "CellOB-", UseDBLayer, false);
                foreach (string S in GOList.Keys) {
                    GeoObject3D ob = GOList[S];
                    ob.Color = C;
                    long SubOb2 = 0;
                    lock (GOb) { SubOb2 = GOb.addSubObject(ob); }
                    string[] SA = S.Split(new char[] { '\\', '/', '.' });
                    string IVIS = SA[SA.Length - 2];
                    SubObjectTable[IVIS] = SubOb2;
                }
            },
                         () =>
                         {
                             Dictionary<string, GeoObject3D> GOList = new Dictionary<string, GeoObject3D>();
                             if (VRasterL3 != null)
                                 GOList = ModestRLayerReader.GetGeoObject3DList(VRasterL3.DataFolder, NewElementsL3, "CellOB-", UseDBLayer, false);

                             foreach (string S in GOList.Keys)
                             {
                                 GeoObject3D ob = GOList[S];
                                 ob.Color = C;
                                 long SubOb2 = 0;
                                 lock (GOb) { SubOb2 = GOb.addSubObject(ob); }
                                 string[] SA = S.Split(new char[] { '\\', '/', '.' });
                                 string IVIS = SA[SA.Length - 2];
                                 SubObjectTableL3[IVIS] = SubOb2;
                             }
                         },
                         () =>
                         {
                             Dictionary<string, GeoObject3D> GOList = new Dictionary<string, GeoObject3D>();
                             if (VRasterL4 != null)
                                 GOList = ModestRLayerReader.GetGeoObject3DList(VRasterL4.DataFolder, NewElementsL4, "CellOB-", UseDBLayer, false);

                             foreach (string S in GOList.Keys)
                             {
                                 GeoObject3D ob = GOList[S];
                                 ob.Color = C;
                                 long SubOb2 = 0;
                                 lock (GOb) { SubOb2 = GOb.addSubObject(ob); }
                                 string[] SA = S.Split(new char[] { '\\', '/', '.' });
                                 string IVIS = SA[SA.Length - 2];
                                 SubObjectTableL4[IVIS] = SubOb2;
                             }
                         }
                         );

            percentCompleted = 70;
            CurrentTask = "Add new polygons " + HabitatString;

            // Applies the same diff to big polygon numbers: the stored set is left with the
            // numbers to drop and NewVisibleBigPolygons with the numbers to load.
            HashSet<long> NewVisibleBigPolygons = new HashSet<long>();
            HashSet<long> NewVisibleBigPolygonsL3 = new HashSet<long>();
            HashSet<long> NewVisibleBigPolygonsL4 = new HashSet<long>();
            Parallel.Invoke(() => {

                foreach (long i in APgs) { NewVisibleBigPolygons.Add(i); }
                long[] CurrentVisibleBigPolygonsArray = CurrentVisibleBigPolygons.ToArray();

                HashSet<long> a = new HashSet<long>();
                foreach (long s in CurrentVisibleBigPolygonsArray) { a.Add(s); }
                a.IntersectWith(NewVisibleBigPolygons);

                CurrentVisibleBigPolygons.ExceptWith(a);
                NewVisibleBigPolygons.ExceptWith(a);
            },
                 () =>
                 {
                     foreach (long i in APgsL3) { NewVisibleBigPolygonsL3.Add(i); }
                     long[] CurrentVisibleBigPolygonsArray = CurrentVisibleBigPolygonsL3.ToArray();

                     HashSet<long> a = new HashSet<long>();
                     foreach (long s in CurrentVisibleBigPolygonsArray) { a.Add(s); }
                     a.IntersectWith(NewVisibleBigPolygonsL3);

                     CurrentVisibleBigPolygonsL3.ExceptWith(a);
                     NewVisibleBigPolygonsL3.ExceptWith(a);
                 },
                 () =>
                 {
                     foreach (long i in APgsL4) { NewVisibleBigPolygonsL4.Add(i); }
                     long[] CurrentVisibleBigPolygonsArray = CurrentVisibleBigPolygonsL4.ToArray();

                     HashSet<long> a = new HashSet<long>();
                     foreach (long s in CurrentVisibleBigPolygonsArray) { a.Add(s); }
                     a.IntersectWith(NewVisibleBigPolygonsL4);

                     CurrentVisibleBigPolygonsL4.ExceptWith(a);
                     NewVisibleBigPolygonsL4.ExceptWith(a);
                 }
                 );


            // Big polygons that left the view are removed one level after another here, outside
            // any parallel block.
            foreach (long i in CurrentVisibleBigPolygons)
            {
                if (SubObjectTable != null && SubObjectTable.Contains("GOBNr" + i))
                {
                    long j = (long)SubObjectTable["GOBNr" + i];
                    GOb.RemoveSubObject(j);
                }
            }

            foreach (long i in CurrentVisibleBigPolygonsL3)
            {
                if (SubObjectTableL3 != null && SubObjectTableL3.Contains("GOBNr" + i))
                {
                    long j = (long)SubObjectTableL3["GOBNr" + i];
                    GOb.RemoveSubObject(j);
                }
            }

            foreach (long i in CurrentVisibleBigPolygonsL4)
            {
                if (SubObjectTableL4 != null && SubObjectTableL4.Contains("GOBNr" + i))
                {
                    long j = (long)SubObjectTableL4["GOBNr" + i];
                    GOb.RemoveSubObject(j);
                }
            }

            // Loads the new big polygons by the name GOBNr plus their number, with no prefix. For
            // a returned key ending in GOBNr17.gob the next-to-last piece is GOBNr17. Substring(5)
            // drops the five characters GOBNr to give 17, and the table key is rebuilt as GOBNr17.
            Parallel.Invoke(
                 () =>
                 {
                     if (VRaster != null)
                     {
                         HashSet<string> NewIdList = new HashSet<string>();
                         foreach (long i in NewVisibleBigPolygons) { NewIdList.Add("GOBNr" + i); }
                         Dictionary<string, GeoObject3D> GOList = ModestRLayerReader.GetGeoObject3DList(VRaster.DataFolder, NewIdList, "", UseDBLayer, false);

                         foreach (string S in GOList.Keys)
                         {
                             GeoObject3D ob = GOList[S];
                             ob.Color = C;
                             long SubOb2 = 0;
                             lock (GOb) { SubOb2 = GOb.addSubObject(ob); }

                             string[] SA = S.Split(new char[] { '\\', '/', '.' });
                             string ID = SA[SA.Length - 2];

                             SubObjectTable["GOBNr" + ID.Substring(5)] = SubOb2;
                         }
                     }
                 },
                 () =>
                 {
                     if (VRasterL3 != null)
                     {
                         HashSet<string> NewIdList2 = new HashSet<string>();
                         foreach (long i in NewVisibleBigPolygonsL3) { NewIdList2.Add("GOBNr" + i); }
                         Dictionary<string, GeoObject3D> GOList = ModestRLayerReader.GetGeoObject3DList(VRasterL3.DataFolder, NewIdList2, "", UseDBLayer, false);

                         foreach (string S in GOList.Keys)
                         {
                             GeoObject3D ob = GOList[S];
                             ob.Color = C;
                             long SubOb2 = 0;
                             lock (GOb) { SubOb2 = GOb.addSubObject(ob); }

                             string[] SA = S.Split(new char[] { '\\', '/', '.' });
                             string ID = SA[SA.Length - 2];

                             SubObjectTableL3["GOBNr" + ID.Substring(5)] = SubOb2;
                         }
                     }
                 },
                 () =>
                 {
                     if (VRasterL4 != null)
                     {
                         HashSet<string> NewIdList24 = new HashSet<string>();
                         foreach (long i in NewVisibleBigPolygonsL4) { NewIdList24.Add("GOBNr" + i); }
                         Dictionary<string, GeoObject3D> GOList = ModestRLayerReader.GetGeoObject3DList(VRasterL4.DataFolder, NewIdList24, "", UseDBLayer, false);

                         foreach (string S in GOList.Keys)
                         {
                             GeoObject3D ob = GOList[S];
                             ob.Color = C;
                             long SubOb2 = 0;
                             lock (GOb) { SubOb2 = GOb.addSubObject(ob); }

                             string[] SA = S.Split(new char[] { '\\', '/', '.' });
                             string ID = SA[SA.Length - 2];

                             SubObjectTableL4["GOBNr" + ID.Substring(5)] = SubOb2;
                         }
                     }
                 }
                 );

            // Saves the full sets now in view (APgs and NewVisibleCells, not the diff leftovers)
            // so the next call diffs against them. The tables are stored too, because IntToTables
            // may have created them during this call.
            percentCompleted = 90;
            CurrentTask = "";
            SaveTables(habitatIndex, ref SubObjectTable, ref APgs, ref NewVisibleCells,
                                     ref SubObjectTableL3, ref APgsL3, ref NewVisibleCellsL3, 
                                     ref SubObjectTableL4, ref APgsL4, ref NewVisibleCellsL4);




            // Pushes the updated object into the window under the habitat's ID. Unknown is drawn
            // unfilled and eleven cases set filled drawing, while UnknownLines, Borders,
            // SmallChannels and SmallDrains keep their current fill mode.
            switch ((ObjectTableType)habitatIndex  ) {
                case ObjectTableType.Unknown:
                    GOb.SetFillModeRek(GOB3DFillMode.Unfilled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.unknown])
                        m_XuGL.ReplaceGeoObject3D(ObjUnknownID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjUnknownID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;
                case ObjectTableType.UnknownLines:
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.unknownLines])
                        m_XuGL.ReplaceGeoObject3D(ObjUnknownLinesID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjUnknownLinesID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;
                case ObjectTableType.Land:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    m_XuGL.ReplaceGeoObject3D(ObjLandID, GOb, XuWorldObjectType.WO_Default);
                    break;
                case ObjectTableType.Borders:
                    // Shown borders are also added to the border selection layer; the other branch
                    // clears that layer.
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.CoastBorder])
                    {
                        m_XuGL.ReplaceGeoObject3D(ObjBordersID, GOb, XuWorldObjectType.WO_Default);
                        BorderSelections.AddSelectionObject(ObjBorders);
                    }
                    else
                    {
                        m_XuGL.ReplaceGeoObject3D(ObjBordersID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                        BorderSelections.RemoveFullSelection(m_XuGL);
                    }
                    break;

                case ObjectTableType.LenticHabitats:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);

                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Lake])
                        m_XuGL.ReplaceGeoObject3D(ObjLakesID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjLakesID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.SmallRivers:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.RiverLine])
                        m_XuGL.ReplaceGeoObject3D(ObjSmallRiversID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjSmallRiversID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.BigRivers:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.RiverPolygons])
                        m_XuGL.ReplaceGeoObject3D(ObjLargeRiversID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjLargeRiversID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.Islands:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    m_XuGL.ReplaceGeoObject3D(ObjRiversLakeRiverIslandsID, GOb, XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.Reservoirs:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Reservoirs])
                        m_XuGL.ReplaceGeoObject3D(ObjReservoirsID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjReservoirsID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.SmallDitches:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Lines])
                        m_XuGL.ReplaceGeoObject3D(ObjSmallDitchesID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjSmallDitchesID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.BigDitches:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Polygons])
                        m_XuGL.ReplaceGeoObject3D(ObjBigDitchesID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjBigDitchesID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.SmallChannels:
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Lines])
                        m_XuGL.ReplaceGeoObject3D(ObjSmallChannelsID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjSmallChannelsID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.BigChannels:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Polygons])
                        m_XuGL.ReplaceGeoObject3D(ObjBigChannelsID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjBigChannelsID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.Wetlands:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Wetlands])
                        m_XuGL.ReplaceGeoObject3D(ObjWetlandsID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjWetlandsID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.SmallDrains:
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Lines])
                        m_XuGL.ReplaceGeoObject3D(ObjSmallDrainsID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjSmallDrainsID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;

                case ObjectTableType.BigDrains:
                    GOb.SetFillModeRek(GOB3DFillMode.Filled);
                    if (mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Polygons])
                        m_XuGL.ReplaceGeoObject3D(ObjBigDrainsID, GOb, XuWorldObjectType.WO_Default);
                    else
                        m_XuGL.ReplaceGeoObject3D(ObjBigDrainsID, new GeoObject3D(""), XuWorldObjectType.WO_Default);
                    break;
            }

            CurrentVisibleBigPolygons = APgs;
            CurrentVisibleCells = NewVisibleCells;

            CurrentVisibleBigPolygonsL3 = APgsL3;
            CurrentVisibleCellsL3 = NewVisibleCellsL3;

            CurrentVisibleBigPolygonsL4 = APgsL4;
            CurrentVisibleCellsL4 = NewVisibleCellsL4;
        }

        /// <summary>
        /// Chooses the detail levels for the view from LD to RU, resets habitat state when the
        /// level or visibility changed, updates all habitats in parallel and rebuilds the selection
        /// render passes. detailLevelValue is both the user's choice and an output: a fixed choice
        /// is rewritten to the level actually used, and an unreachable choice is reset to Auto.
        /// </summary>
        public void UpdateView(PointF LD, PointF RU, ref MapDetailLevel detailLevelValue,
                                   ToolStripProgressBar toolStripProgressBar1, ToolStripStatusLabel toolStripStatusLabelInfo,
                                   bool VisibleElementsChanged, bool interactive)
        {
            // With no level folders there is nothing to draw.
            if (nLODLevels == 0)
                return;

            // The progress controls are optional; null ones are skipped throughout.
            if (toolStripProgressBar1 != null)
                toolStripProgressBar1.Visible = true;

            // Lowest base level allowed by a fixed detail choice: Low gives 0, Medium 1, and High,
            // Highest and ForceHigh 2.
            int MinLOD = 0;
            switch (detailLevelValue) {
                case MapDetailLevel.Auto: MinLOD = 0; break;
                case MapDetailLevel.Low: MinLOD = 0; break;
                case MapDetailLevel.Medium: MinLOD = 1; break;
                case MapDetailLevel.High: MinLOD = 2; break;
                case MapDetailLevel.Highest: MinLOD = 2; break;
                case MapDetailLevel.ForceHigh: MinLOD = 2; break;
            }

            // The visible width in map units is the only input to the automatic level.
            float width = RU.X - LD.X;
            this._LODLevel = AllowedDetailLevel(width);

            // Clamps to the levels that exist: with two level folders, a result of 2 becomes 1.
            if (this._LODLevel >= nLODLevels)
                this._LODLevel = nLODLevels - 1;

            if (this._LODLevel < 0)
                this._LODLevel = 0;

            // A fixed choice replaces the width-based level unless that level is more than one
            // below the choice. High (MinLOD 2) with a width-based level of 0 satisfies 0+1 < 2,
            // so the choice resets to Auto and the level stays 0. With a width-based level of 1
            // the test fails and the level becomes 2. Medium with a width-based level of 2 sets it
            // down to 1.
            if (detailLevelValue != MapDetailLevel.Auto && detailLevelValue != MapDetailLevel.ForceHigh)
            {
                if (this._LODLevel + 1 < MinLOD)
                    detailLevelValue = MapDetailLevel.Auto; //Reset the value;
                else
                    this._LODLevel = MinLOD;
            }
            else
            {
                // ForceHigh always uses level 2, whatever the width.
                if (detailLevelValue == MapDetailLevel.ForceHigh)
                    this._LODLevel = 2;
            }

            // Extra layers 3 and 4 are only considered once the base level is 2. Highest and
            // ForceHigh request both. Auto requests level 3 below a width of 4 and level 4 below a
            // width of 1. Low, Medium and High never request them.
            bool AddL3 = false;
            bool AddL4 = false;
            if (this._LODLevel >= 2)
            {
                if (detailLevelValue == MapDetailLevel.ForceHigh || detailLevelValue == MapDetailLevel.Highest)
                {
                    AddL3 = true;
                    AddL4 = true;
                }
                else
                {
                    if (detailLevelValue == MapDetailLevel.Auto)
                    {
                        if (width < 4)
                            AddL3 = true;

                        if (width < 1)
                            AddL4 = true;
                    }
                }
            }

            // _LODLevel2 records the deepest level requested; UpdateHabitat may still skip a
            // requested level whose raster is missing.
            this._LODLevel2 = this._LODLevel;
            if (AddL3)
                this._LODLevel2 = 3;
            if (AddL4)
                this._LODLevel2 = 4;

            //Adapt the value of detaillevelValue
            if (detailLevelValue != MapDetailLevel.ForceHigh && detailLevelValue != MapDetailLevel.Auto)
            {
                // A fixed choice is rewritten to match the level used: levels 3 and 4 report
                // Highest, and any other level is cast from _LODLevel2 + 1, so level 0 becomes the
                // member with value 1 and level 2 the member with value 3.
                if (this._LODLevel2 >= 3)
                    detailLevelValue = MapDetailLevel.Highest;
                else
                    detailLevelValue = (MapDetailLevel)(this._LODLevel2 + 1);
            }

            // Prepares each habitat before the parallel update. Its sub-objects are cleared when
            // the base level changed, so pieces from another level do not remain. They are also
            // cleared when the habitat is hidden, and the continue then skips the rest of the
            // loop, leaving its tables as they were.
            for (int i = 0; i < Habitats.Length; i ++)
            {
                switch((ObjectTableType)i) {
                    // Land and Islands have no visibility flag here and are cleared only on a
                    // level change.
                    case ObjectTableType.Land:
                        if (this._LODLevel != LastLODLevel)
                        {
                            ObjLand.m_SubObjects.Clear();
                        }
                        break;

                    case ObjectTableType.Borders:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.CoastBorder])
                        {
                            ObjBorders.m_SubObjects.Clear();
                        }
                        
                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.CoastBorder]) continue;
                        break;

                    case ObjectTableType.LenticHabitats:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Lake])
                        {
                            ObjLenticHabitats.m_SubObjects.Clear();
                        }
                        
                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Lake]) continue;
                        break;

                    case ObjectTableType.Islands:
                        if (this._LODLevel != LastLODLevel)
                        {
                            ObjRiversLakesIslands.m_SubObjects.Clear();
                        }
                        break;

                    case ObjectTableType.BigRivers:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.RiverPolygons])
                        {
                            ObjLargeRivers.m_SubObjects.Clear();
                        }
                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.RiverPolygons]) continue;
                        break;

                    case ObjectTableType.SmallRivers:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.RiverLine])
                        {
                            ObjSmallRivers.m_SubObjects.Clear();
                        }
                    
                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.RiverLine]) continue;
                        break;

                    case ObjectTableType.Reservoirs:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Reservoirs])
                        {
                            ObjReservoirs.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Reservoirs]) continue;
                        break;
                    case ObjectTableType.SmallChannels:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Lines])
                        {
                            ObjSmallChannels.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Lines]) continue;
                        break;
                    case ObjectTableType.BigChannels:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Polygons])
                        {
                            ObjBigChannels.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Channels_Polygons]) continue;
                        break;

                    case ObjectTableType.SmallDitches:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Lines])
                        {
                            ObjSmallDitches.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Lines]) continue;
                        break;

                    case ObjectTableType.BigDitches:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Polygons])
                        {
                            ObjBigDitches.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Ditches_Polygons]) continue;
                        break;

                    case ObjectTableType.Wetlands:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Wetlands])
                        {
                            ObjWetlands.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Wetlands]) continue;
                        break;

                    case ObjectTableType.SmallDrains:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Lines])
                        {
                            ObjSmallDrains.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Lines]) continue;
                        break;

                    case ObjectTableType.BigDrains:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Polygons])
                        {
                            ObjBigDrains.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.Drains_Polygons]) continue;
                        break;

                    case ObjectTableType.Unknown:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.unknown])
                        {
                            ObjUnknown.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.unknown]) continue;
                        break;
                    case ObjectTableType.UnknownLines:
                        if (this._LODLevel != LastLODLevel || !mapProperties.ShowPolygonTypeArray[PolygonType.unknownLines])
                        {
                            ObjUnknownLines.m_SubObjects.Clear();
                        }

                        if (!mapProperties.ShowPolygonTypeArray[PolygonType.unknownLines]) continue;
                        break;
                }


                // When the level changed or the caller reports a visibility change, the visible
                // sets are emptied. UpdateHabitat then treats every affected cell and polygon as
                // new and loads it again. Old key entries stay in the tables until a reload
                // overwrites them.
                if ((this._LODLevel != LastLODLevel) | VisibleElementsChanged)
                {
                    Hashtable SubObjectTable = null;
                    HashSet<long> CurrentVisibleBigPolygons = null;
                    HashSet<string> CurrentVisibleCells = null;
                    Hashtable SubObjectTableL3 = null;
                    HashSet<long> CurrentVisibleBigPolygonsL3 = null;
                    HashSet<string> CurrentVisibleCellsL3 = null;
                    Hashtable SubObjectTableL4 = null;
                    HashSet<long> CurrentVisibleBigPolygonsL4 = null;
                    HashSet<string> CurrentVisibleCellsL4 = null;

                    // Goes through IntToTables and SaveTables because a slot may still be null;
                    // IntToTables then returns new empty objects, and SaveTables stores them.
                    IntToTables(i, ref SubObjectTable, ref CurrentVisibleBigPolygons, ref CurrentVisibleCells,
                                ref SubObjectTableL3, ref CurrentVisibleBigPolygonsL3, ref CurrentVisibleCellsL3,
                                ref SubObjectTableL4, ref CurrentVisibleBigPolygonsL4, ref CurrentVisibleCellsL4);
                    
                    CurrentVisibleCells.Clear();
                    CurrentVisibleBigPolygons.Clear();
                    CurrentVisibleCellsL3.Clear();
                    CurrentVisibleBigPolygonsL3.Clear();
                    CurrentVisibleCellsL4.Clear();
                    CurrentVisibleBigPolygonsL4.Clear();

                    SaveTables(i, ref SubObjectTable, ref CurrentVisibleBigPolygons, ref CurrentVisibleCells,
                               ref SubObjectTableL3, ref CurrentVisibleBigPolygonsL3, ref CurrentVisibleCellsL3,
                               ref SubObjectTableL4, ref CurrentVisibleBigPolygonsL4, ref CurrentVisibleCellsL4);
                }
            }

            // Recorded before the update so the next call can compare levels.
            LastLODLevel = this._LODLevel;

            // One progress value and one task label per habitat. Each task writes its own entries
            // through ref parameters, and the polling loop below reads them.
            int[] percentCompleted = new int[Habitats.Length];
            string[] currentTask = new string[Habitats.Length];

            List<Task> tt = new List<Task>();

            
            for (int i = 0; i < Habitats.Length; i++)
            {
                // Copies the loop variable so each lambda captures its own habitat index instead
                // of the shared i.
                int tempI = i;
                // One task is created and started per habitat. The ref arguments point into the
                // arrays above, so the UI thread sees progress while the tasks run.
                Task t = new Task(() => UpdateHabitat(tempI, LD, RU, AddL3, AddL4, ref percentCompleted[tempI], ref currentTask[tempI]));
                tt.Add(t);
                t.Start();
            }

            DateTime startTime = DateTime.Now;

            // Interactive callers keep the UI alive: the wait times out every 200 ms to update the
            // bar and status text and to pump messages with Application.DoEvents. Otherwise the
            // call blocks until all tasks finish. An exception thrown inside any task surfaces
            // from Task.WaitAll as an AggregateException.
            if (interactive)
            {
                while (!Task.WaitAll(tt.ToArray(), 200))
                {
                    try
                    {
                        // The bar value is the sum of the per-habitat percentages divided by
                        // Habitats.Length - 2, which is 14, and the label shows the first
                        // non-empty task text. Failures while updating these controls are ignored
                        // so that polling continues.
                        if (toolStripProgressBar1 != null) toolStripProgressBar1.Value = percentCompleted.Sum() / (Habitats.Length - 2);
                        if (toolStripStatusLabelInfo != null) toolStripStatusLabelInfo.Text = currentTask.FirstOrDefault(op => !string.IsNullOrEmpty(op));
                    }
                    catch { }
                    Application.DoEvents();
                }
            }
            else {
                Task.WaitAll(tt.ToArray());
            }
            TimeSpan TT = DateTime.Now - startTime;

            // Same rebuild as PrepareRender. It runs after all habitats are loaded, so the
            // selection layers are prepared against the updated habitat objects.
            m_XuGL.RenderPasses.Clear();
            if (MainProperties.UseOpenGLToPaintPresence)
            {
                PolygonSelectionList[PolygonType.SeaSelection].Prepare(m_XuGL, null);
                PolygonSelectionList[PolygonType.LandSelection].Prepare(m_XuGL, new[] { ObjLand }, new[] { ObjLargeRivers, ObjLenticHabitats, ObjSmallRivers, ObjReservoirs, ObjBigChannels, ObjBigDitches, ObjWetlands, ObjBigDrains, ObjSmallChannels, ObjSmallDitches, ObjSmallDrains }, new[] { ObjRiversLakesIslands });

                foreach (var freshwSelectionType in PolygonTypeUtils.GetFreshWaterSelectionPolyTypes())
                {
                    var freshwType = PolygonTypeUtils.GetHabitatTypeForSelectionType(freshwSelectionType);
                    if (MainProperties.ShowPolygonTypeArray[freshwType])
                        PolygonSelectionList[freshwSelectionType].Prepare(m_XuGL, new[] { GeoObject3DList[PolygonTypeUtils.GetHabitatTypeForSelectionType(freshwSelectionType)] },
                                                                          new[] { ObjRiversLakesIslands });
                }
            }
            // Border selections are prepared whether or not OpenGL presence painting is on.
            BorderSelections.Prepare(m_XuGL, null);

            // Hides the progress bar and reports Ready; errors from the controls are ignored.
            try
            {
                if (toolStripProgressBar1 != null) toolStripProgressBar1.Visible = false;
                if (toolStripStatusLabelInfo != null) toolStripStatusLabelInfo.Text = "Ready.";
            }
            catch { }
            Application.DoEvents();
        }

        /// <summary>
        /// Add a object upon an existing rastered Habitat check visibility
        /// </summary>
        /// <param name="Habitat"> Habitat where we want to add the object.</param>
        /// <param name="GObName"> Name of the GeoObject that we have to add. </param>
        /// <param name="LOD"> Level of details for the new object. </param>
        public void AddGOb(string Habitat, string GObName, int LOD)
        {
            if (Habitat == "LenticHabitats")
            {
                Console.WriteLine("Stop");
            }

            // Loads the GeoObject3D file GObName, colours it like its habitat and appends it to
            // that habitat's object. For LOD 2, 3 or 4 the new sub-object ID is also recorded in
            // that level's key table, so a later update can find it. Unlike UpdateGOb, it does not
            // call ReplaceObject, so the window is not updated here.
            GeoObject3D gob = new GeoObject3D("");
            gob = GeoObject3D.Load(GObName);

            // An unknown habitat name throws here, after the file is loaded but before any object
            // is changed.
            int H = DataTypeToInt(Habitat);

            Hashtable SubObjectTable = new Hashtable();
            HashSet<string> CurrentVisibleCells = new HashSet<string>();
            HashSet<long> CurrentVisibleBigPolygons = new HashSet<long>();

            Hashtable SubObjectTableL3 = new Hashtable();
            HashSet<string> CurrentVisibleCellsL3 = new HashSet<string>();
            HashSet<long> CurrentVisibleBigPolygonsL3 = new HashSet<long>();

            Hashtable SubObjectTableL4 = new Hashtable();
            HashSet<string> CurrentVisibleCellsL4 = new HashSet<string>();
            HashSet<long> CurrentVisibleBigPolygonsL4 = new HashSet<long>();

            // IntToTables replaces the objects created above with the stored tables when those
            // exist, so the keys written below go into the shared per-habitat state.
            IntToTables(H, ref SubObjectTable, ref CurrentVisibleBigPolygons, ref CurrentVisibleCells,
                        ref SubObjectTableL3, ref CurrentVisibleBigPolygonsL3, ref CurrentVisibleCellsL3,
                        ref SubObjectTableL4, ref CurrentVisibleBigPolygonsL4, ref CurrentVisibleCellsL4);

            GeoObject3D gob2 = GetObject(Habitat);
            JColor C2 = mapProperties.GetColor(StringToPolygonType(Habitat));

            gob.Color = C2;

            // Only a piece added to the Unknown habitat is switched to unfilled drawing.
            if (Habitat == "Unknown")
            {
                gob.SetFillModeRek(GOB3DFillMode.Unfilled);
            }
            long ID2 = gob2.addSubObject(gob);


            // For a GObName ending in GOBNr17.gob, the next-to-last piece after splitting on
            // slashes and dots is GOBNr17. Substring(5) gives 17, so the key is GOBNr17, the form
            // UpdateHabitat uses for big polygons. A piece shorter than five characters makes
            // Substring throw ArgumentOutOfRangeException.
            string[] SA = GObName.Split(new char[] { '\\', '/', '.' });
            string IVIS = SA[SA.Length - 2];

            // Only levels 2, 3 and 4 record the ID; for other LOD values the object is added
            // without a key.
            switch (LOD)
            {
                case 2: SubObjectTable["GOBNr" + IVIS.Substring(5)] = ID2; break;
                case 3: SubObjectTableL3["GOBNr" + IVIS.Substring(5)] = ID2; break;
                case 4: SubObjectTableL4["GOBNr" + IVIS.Substring(5)] = ID2; break;
            }
        }

        /// <summary>
        /// Update an already existing GeoObject from a rastered Habitat, or add it if it is not there yet
        /// </summary>
        /// <param name="Habitat"> Habitat where we want to add the object.</param>
        /// <param name="GObName"> Name of the GeoObject that we have to add. </param>
        /// <param name="LOD"> Level of details for the new object. </param>
        public void UpdateGOb(string Habitat, string GObName, int LOD)
        {
            if (Habitat == "LenticHabitats")
            {
                Console.WriteLine("Stop");
            }

            // Reloads GObName and either swaps it into the sub-object slot already recorded for it
            // at that level, or appends it and records the new ID. It then pushes the habitat
            // object to m_XuGL with ReplaceObject. LOD 0, 1 and 2 share the base-level table.
            int H = DataTypeToInt(Habitat);

            Hashtable SubObjectTable = new Hashtable();
            HashSet<string> CurrentVisibleCells = new HashSet<string>();
            HashSet<long> CurrentVisibleBigPolygons = new HashSet<long>();

            Hashtable SubObjectTableL3 = new Hashtable();
            HashSet<string> CurrentVisibleCellsL3 = new HashSet<string>();
            HashSet<long> CurrentVisibleBigPolygonsL3 = new HashSet<long>();

            Hashtable SubObjectTableL4 = new Hashtable();
            HashSet<string> CurrentVisibleCellsL4 = new HashSet<string>();
            HashSet<long> CurrentVisibleBigPolygonsL4 = new HashSet<long>();

            IntToTables(H, ref SubObjectTable, ref CurrentVisibleBigPolygons, ref CurrentVisibleCells,
                        ref SubObjectTableL3, ref CurrentVisibleBigPolygonsL3, ref CurrentVisibleCellsL3,
                        ref SubObjectTableL4, ref CurrentVisibleBigPolygonsL4, ref CurrentVisibleCellsL4);

            // The key is the whole next-to-last path piece, for example GOBNr17 for a path ending
            // in GOBNr17.gob. That is the same key AddGOb and UpdateHabitat build for that
            // polygon.
            string[] SA = GObName.Split(new char[] { '/', '\\', '.' });
            string IVIS = SA[SA.Length - 2];
            long ID2 = -1;

            // ID2 stays -1 when the key is missing or LOD is outside 0..4, which leads to the
            // append branch.
            switch (LOD)
            {
                case 0: 
                case 1: 
                case 2: if (SubObjectTable[IVIS] != null) ID2 = (long)SubObjectTable[IVIS]; break;
                case 3: if (SubObjectTableL3[IVIS] != null) ID2 = (long)SubObjectTableL3[IVIS]; break;
                case 4: if (SubObjectTableL4[IVIS] != null) ID2 = (long)SubObjectTableL4[IVIS]; break;
            }

            GeoObject3D gob = new GeoObject3D("");
            gob = GeoObject3D.Load(GObName);

            GeoObject3D gob2 = GetObject(Habitat);
            // Unlike AddGOb, the Unknown case switches the whole habitat object, not just the new
            // piece, to unfilled drawing.
            if (Habitat == "Unknown")
            {
                gob2.SetFillModeRek(GOB3DFillMode.Unfilled);
            }

            // Replacing by index keeps the sub-object ID, so the stored key stays valid.
            if (ID2 != -1)
            {
                gob2.m_SubObjects[ID2] = gob;
            }
            else
            {
                // The new ID comes directly from the sub-object collection; LOD values outside
                // 0..4 append the piece without recording its ID.
                ID2 = gob2.m_SubObjects.Add(gob);
                switch (LOD)
                {
                    case 0: 
                    case 1: 
                    case 2: SubObjectTable[IVIS] = ID2; break;
                    case 3: SubObjectTableL3[IVIS] = ID2; break;
                    case 4: SubObjectTableL4[IVIS] = ID2; break;
                }
            }

            // Pushes the habitat object back into the window under its registered ID.
            ReplaceObject(Habitat, gob2);
        }

        public void UpdateSelectionRectangleObjec(GeoObject3D Obj, PictureBox PB)
        {
            // Swaps the drawn selection rectangle, then repaints the PictureBox with the base map
            // and grid only; no operation overlays are drawn.
            this.m_XuGL.ReplaceGeoObject3D(this.ObSelectionRectangleObjectID, Obj, XuWorldObjectType.WO_Default);
            RenderPicture(PB, (MapMacroOperationList)null);
        }

        public void UpdateEditObject(GeoObject3D Obj, PictureBox PB)
        {
            // Same as UpdateSelectionRectangleObjec, for the object being edited.
            this.m_XuGL.ReplaceGeoObject3D(this.EditObjectID, Obj, XuWorldObjectType.WO_Default);
            RenderPicture(PB, (MapMacroOperationList)null);
        }

        /// <summary>
        /// Update a Habitat in the graphic object and make it visible
        /// </summary>
        /// <param name="Habitat"> Habitat where we want to add the object.</param>
        /// <param name="GOb"> GeoObject which will replace the previous object without removing current selections </param>
        public void ReplaceObject(string Habitat, GeoObject3D GOb)
        {
            if (Habitat == "LenticHabitats")
            {
                Console.WriteLine("Stop");
            }

            // Looks up the ID registered for the habitat name and hands GOb to the window in place
            // of the current object. Selection layers are separate objects and are left as they
            // are.
            long ID = -1;

            switch (Habitat)
            {
                case "Land": ID = this.ObjLandID; break;
                case "BigRivers": ID = this.ObjLargeRiversID; break;
                case "SmallRivers": ID = this.ObjSmallRiversID; break;
                case "LenticHabitats": ID = this.ObjLakesID; break;
                case "Islands": ID = this.ObjRiversLakeRiverIslandsID; break;
                case "Borders": ID = this.ObjBordersID; break;
                case "Reservoirs": ID = this.ObjReservoirsID; break;
                case "SmallChannels": ID = this.ObjSmallChannelsID; break;
                case "BigChannels": ID = this.ObjBigChannelsID; break;
                case "SmallDitches": ID = this.ObjSmallDitchesID; break;
                case "BigDitches": ID = this.ObjBigDitchesID; break;
                case "Wetlands": ID = this.ObjWetlandsID; break;
                case "SmallDrains": ID = this.ObjSmallDrainsID; break;
                case "BigDrains": ID = this.ObjBigDrainsID; break;
                case "Unknown": ID = this.ObjUnknownID; break;
                case "UnknownLines": ID = this.ObjUnknownLinesID; break;
                // Names other than the sixteen habitat names throw. The string switch is
                // case-sensitive, so land or LAND also throw.
                default: throw new Exception(Habitat + " not found in ReplaceObject");
            }

            m_XuGL.ReplaceGeoObject3D(ID, GOb, XuWorldObjectType.WO_Default);
        }

        /// <summary>
        /// Get GeoObject3d from a habitat of the structure
        /// </summary>
        /// <param name="Habitat"> Habitat we want to retreive </param>
        /// <returns> Returns a GeoObject3d for an existing habitat </returns>
        public GeoObject3D GetObject(string Habitat)
        {
            // Returns the habitat field itself, so callers edit the same object that UpdateHabitat
            // maintains.
            switch (Habitat)
            {
                case "Unknown": return ObjUnknown;
                case "UnknownLines": return ObjUnknownLines;
                case "Land": return ObjLand;
                case "Borders": return ObjBorders;
                case "LenticHabitats": return ObjLenticHabitats;
                case "SmallRivers": return ObjSmallRivers;
                case "BigRivers": return ObjLargeRivers;
                case "Islands": return ObjRiversLakesIslands;

                case "Reservoirs": return this.ObjReservoirs;
                case "SmallDitches": return this.ObjSmallDitches;
                case "BigDitches": return this.ObjBigDitches;
                case "SmallChannels": return this.ObjSmallChannels;
                case "BigChannels": return this.ObjBigChannels;
                case "Wetlands": return this.ObjWetlands;
                case "SmallDrains": return this.ObjSmallDrains;
                case "BigDrains": return this.ObjBigDrains;

                default: throw new Exception(Habitat + " not found in GetObject");

            }
        }

        public PolygonType StringToPolygonType(string Habitat)
        {
            // Maps a habitat folder name to the polygon type used for colours, Z values and
            // visibility flags.
            switch (Habitat)
            {
                case "Land": return PolygonType.Land;
                case "BigRivers": return PolygonType.RiverPolygons;
                case "SmallRivers": return PolygonType.RiverLine;
                case "LenticHabitats": return PolygonType.Lake;
                case "Islands": return PolygonType.RiverLakeIsland;
                case "Borders": return PolygonType.CoastBorder;
                case "Reservoirs": return PolygonType.Reservoirs;
                case "SmallChannels": return PolygonType.Channels_Lines;
                case "BigChannels": return PolygonType.Channels_Polygons;
                case "SmallDitches": return PolygonType.Ditches_Lines;
                case "BigDitches": return PolygonType.Ditches_Polygons;
                case "Wetlands": return PolygonType.Wetlands;
                case "SmallDrains": return PolygonType.Drains_Lines;
                case "BigDrains": return PolygonType.Drains_Polygons;
                case "Unknown": return PolygonType.unknown;
                case "UnknownLines": return PolygonType.unknownLines;
                default: throw new Exception(Habitat + " not found in StringToPolygonType");

            }
        }

        private string IntToDataType(int i)
        {
            // Inverse of DataTypeToInt; both follow the order of Habitats.
            switch (i)
            {
                case 0: return "Unknown";
                case 1: return "UnknownLines";
                case 2: return "Land";
                case 3: return "Borders";
                case 4: return "LenticHabitats";
                case 5: return "SmallRivers";
                case 6: return "BigRivers";
                case 7: return "Islands";

                case 8: return "Reservoirs";
                case 9: return "SmallDitches";
                case 10: return "BigDitches";
                case 11: return "SmallChannels";
                case 12: return "BigChannels";
                case 13: return "Wetlands";
                case 14: return "SmallDrains";
                case 15: return "BigDrains";

                default: throw new Exception(i + " not found in IntToDataTyp");
            }
        }

        public int DataTypeToInt(string i)
        {
            // Turns a habitat name into its position in Habitats, which selects the LODRasters
            // column and the per-habitat tables.
            switch (i)
            {
                case "Unknown": return 0;
                case "UnknownLines": return 1;
                case "Land": return 2;
                case "Borders": return 3;
                case "LenticHabitats": return 4;
                case "SmallRivers": return 5;
                case "BigRivers": return 6;
                case "Islands": return 7;

                case "Reservoirs": return 8;
                case "SmallDitches": return 9;
                case "BigDitches": return 10;
                case "SmallChannels": return 11;
                case "BigChannels": return 12;
                case "Wetlands": return 13;
                case "SmallDrains": return 14;
                case "BigDrains": return 15;

                default: throw new Exception(i + " not found in DataTypeToInt");
            }
        }

        public GeoObject3D IntToGeoObj(int i)
        {
            // Turns an index into the habitat object, in the same order as Habitats and the
            // LODRasters columns.
            switch (i)
            {
                case 0: return ObjUnknown;
                case 1: return ObjUnknownLines;
                case 2: return ObjLand;
                case 3: return ObjBorders;
                case 4: return ObjLenticHabitats;
                case 5: return ObjSmallRivers;
                case 6: return ObjLargeRivers;
                case 7: return ObjRiversLakesIslands;

                case 8: return this.ObjReservoirs;
                case 9: return this.ObjSmallDitches;
                case 10: return this.ObjBigDitches;
                case 11: return this.ObjSmallChannels;
                case 12: return this.ObjBigChannels;
                case 13: return this.ObjWetlands;
                case 14: return this.ObjSmallDrains;
                case 15: return this.ObjBigDrains;
                default: throw new Exception(i + " not found in IntToGeoObj");
            }
        }

        public void IntToTables(int i, ref Hashtable SubObjectTable, ref HashSet<long> CurrentVisibleBigPolygons, ref HashSet<string> CurrentVisibleCells,
                                ref Hashtable SubObjectTableL3, ref HashSet<long> CurrentVisibleBigPolygonsL3, ref HashSet<string> CurrentVisibleCellsL3,
                                ref Hashtable SubObjectTableL4, ref HashSet<long> CurrentVisibleBigPolygonsL4, ref HashSet<string> CurrentVisibleCellsL4)
        {
            // Hands out the nine stored per-habitat objects for index i and substitutes new empty
            // ones for null slots. Substitutes are not stored here; callers must pass them to
            // SaveTables to keep them.
            SubObjectTable = this.SubObjectTables[i];

            if (SubObjectTable == null)
                SubObjectTable = new Hashtable();

            CurrentVisibleBigPolygons = this.CurrentVisibleBigPolygonsHashSets[i];

            if (CurrentVisibleBigPolygons == null)
                CurrentVisibleBigPolygons = new HashSet<long>();

            CurrentVisibleCells = this.CurrentVisibleCellsHashSets[i];

            if (CurrentVisibleCells == null)
                CurrentVisibleCells = new HashSet<string>();

            SubObjectTableL3 = this.SubObjectTablesL3[i];

            if (SubObjectTableL3 == null)
                SubObjectTableL3 = new Hashtable();

            CurrentVisibleBigPolygonsL3 = this.CurrentVisibleBigPolygonsHashSetsL3[i];

            if (CurrentVisibleBigPolygonsL3 == null)
                CurrentVisibleBigPolygonsL3 = new HashSet<long>();

            CurrentVisibleCellsL3 = this.CurrentVisibleCellsHashSetsL3[i];

            if (CurrentVisibleCellsL3 == null)
                CurrentVisibleCellsL3 = new HashSet<string>();

            SubObjectTableL4 = this.SubObjectTablesL4[i];

            if (SubObjectTableL4 == null)
                SubObjectTableL4 = new Hashtable();

            CurrentVisibleBigPolygonsL4 = this.CurrentVisibleBigPolygonsHashSetsL4[i];

            if (CurrentVisibleBigPolygonsL4 == null)
                CurrentVisibleBigPolygonsL4 = new HashSet<long>();

            CurrentVisibleCellsL4 = this.CurrentVisibleCellsHashSetsL4[i];

            if (CurrentVisibleCellsL4 == null)
                CurrentVisibleCellsL4 = new HashSet<string>();
        }

        void SaveTables(int i, ref Hashtable SubObjectTable, ref HashSet<long> CurrentVisibleBigPolygons, ref HashSet<string> CurrentVisibleCells,
                        ref Hashtable SubObjectTableL3, ref HashSet<long> CurrentVisibleBigPolygonsL3, ref HashSet<string> CurrentVisibleCellsL3,
                        ref Hashtable SubObjectTableL4, ref HashSet<long> CurrentVisibleBigPolygonsL4, ref HashSet<string> CurrentVisibleCellsL4)
        {
            // Stores the nine objects back into slot i, replacing whatever was there.
            // UpdateHabitat relies on this to make its new visible sets the current ones.
            this.SubObjectTables[i] = SubObjectTable;
            this.CurrentVisibleBigPolygonsHashSets[i] = CurrentVisibleBigPolygons;
            this.CurrentVisibleCellsHashSets[i] = CurrentVisibleCells;
            this.SubObjectTablesL3[i] = SubObjectTableL3;
            this.CurrentVisibleBigPolygonsHashSetsL3[i] = CurrentVisibleBigPolygonsL3;
            this.CurrentVisibleCellsHashSetsL3[i] = CurrentVisibleCellsL3;
            this.SubObjectTablesL4[i] = SubObjectTableL4;
            this.CurrentVisibleBigPolygonsHashSetsL4[i] = CurrentVisibleBigPolygonsL4;
            this.CurrentVisibleCellsHashSetsL4[i] = CurrentVisibleCellsL4;
        }

        /// <summary>
        /// Prepares the render passes of all selection layers.
        /// </summary>
        public void PrepareRender()
        {
            // Rebuilds every render pass from the selection layers in this order: sea, land, each
            // fresh-water layer whose habitat is shown, and then the border selections. Without
            // OpenGL presence painting, only the border layer gets passes.
            m_XuGL.RenderPasses.Clear();
            if (MainProperties.UseOpenGLToPaintPresence)
            {
                PolygonSelectionList[PolygonType.SeaSelection].Prepare(m_XuGL, null);
                // Land selections are prepared with ObjLand, then the eleven water habitat
                // objects, then the island object.
                PolygonSelectionList[PolygonType.LandSelection].Prepare(m_XuGL, new[] { ObjLand }, new[] { ObjLargeRivers, ObjLenticHabitats, ObjSmallRivers, ObjReservoirs, ObjBigChannels, ObjBigDitches, ObjWetlands, ObjBigDrains, ObjSmallChannels, ObjSmallDitches, ObjSmallDrains }, new[] { ObjRiversLakesIslands });

                // A fresh-water layer is prepared against its own habitat object and the islands.
                // While that habitat is hidden the layer is skipped, so its selections get no pass
                // after the Clear above.
                foreach (var freshwSelectionType in PolygonTypeUtils.GetFreshWaterSelectionPolyTypes())
                {
                    var freshwType = PolygonTypeUtils.GetHabitatTypeForSelectionType(freshwSelectionType);
                    if(MainProperties.ShowPolygonTypeArray[freshwType])
                        PolygonSelectionList[freshwSelectionType].Prepare(m_XuGL, new[] { GeoObject3DList[freshwType] },
                                                                          new[] { ObjRiversLakesIslands });
                }                
            }
            BorderSelections.Prepare(m_XuGL, null);
        }

        public long AddSeaSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            // Adds one tessellated object to the sea layer and returns its ID in that layer. With
            // PrepareRender false, the passes are left for a later PrepareRender call.
            var retlng = PolygonSelectionList[PolygonType.SeaSelection].AddSelectionObject(GOb3D);
            if (PrepareRender)
                PolygonSelectionList[PolygonType.SeaSelection].Prepare(m_XuGL, null);
            return retlng;
        }

        public long AddFreshWaterSelection(PolygonType freshwaterselection, GeoObject3D GOb3D, bool PrepareRender)
        {
            // Shared by all the fresh-water Add...Selection helpers. With PrepareRender true, only
            // this layer and the borders are prepared again, not the whole pass list. A selection
            // type missing from PolygonSelectionList throws KeyNotFoundException.
            var retlng = PolygonSelectionList[freshwaterselection].AddSelectionObject(GOb3D);
            if (PrepareRender) {
                PolygonSelectionList[freshwaterselection].Prepare(m_XuGL, new[] { GeoObject3DList[PolygonTypeUtils.GetHabitatTypeForSelectionType(freshwaterselection)] },
                                                                  new[] { ObjRiversLakesIslands });                
                BorderSelections.Prepare(m_XuGL, null);
            }             
            return retlng;
        }

        public long AddLargeRiverSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.LargeRiverSelection, GOb3D, PrepareRender);
        }

        public long AddSmallRiverSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.SmallRiverSelection, GOb3D, PrepareRender);
        }

        public long AddLandSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            // Same as the sea case, except the layer is prepared with the land, water and island
            // objects, followed by the borders.
            var retlng = PolygonSelectionList[PolygonType.LandSelection].AddSelectionObject(GOb3D);
            if (PrepareRender) {
                PolygonSelectionList[PolygonType.LandSelection].Prepare(m_XuGL, new[] { ObjLand }, new[] { ObjLargeRivers, ObjLenticHabitats, ObjSmallRivers, ObjReservoirs, ObjBigChannels, ObjBigDitches, ObjWetlands, ObjBigDrains, ObjSmallChannels, ObjSmallDitches, ObjSmallDrains }, new[] { ObjRiversLakesIslands });
                BorderSelections.Prepare(m_XuGL, null);
            }
            return retlng;
        }

        public long AddLakeSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.LakeSelection, GOb3D, PrepareRender);
        }

        public long AddBigChannelSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.Channels_PolygonsSelection, GOb3D, PrepareRender);
        }

        public long AddBigDitchesSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.Ditches_PolygonsSelection, GOb3D, PrepareRender);
        }

        public long AddBigDrainsSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.Drains_PolygonsSelection, GOb3D, PrepareRender);
        }

        public long AddSmallChannelSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.Channels_LinesSelection, GOb3D, PrepareRender);
        }

        public long AddSmallDitchesSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.Ditches_LinesSelection, GOb3D, PrepareRender);
        }

        public long AddSmallDrainsSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.Drains_LinesSelection, GOb3D, PrepareRender);
        }

        public long AddReservoirsSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.ReservoirsSelection, GOb3D, PrepareRender);
        }

        public long AddWetlandsSelection(GeoObject3D GOb3D, bool PrepareRender)
        {
            return AddFreshWaterSelection(PolygonType.WetlandsSelection, GOb3D, PrepareRender);
        }

        public void ClearSelectionObjects()
        {
            // Empties every selection layer and drops all render passes. BorderSelections is not
            // in PolygonSelectionList and keeps its contents.
            foreach (var selVal in PolygonSelectionList.Values)
                selVal.RemoveFullSelection(m_XuGL);

            m_XuGL.RenderPasses.Clear();
        }

        public PolygonSelection GetPolygonSelectionList(OperationType fillType)
        {
            // Maps a fill operation type to its selection polygon type and returns that layer; a
            // type with no layer throws KeyNotFoundException.
            var t = PolygonTypeUtils.GetPolygonSelectionForOperation(fillType);
            return PolygonSelectionList[t];
        }
        

        #region PerformOperationList methods
        public MapMacroOperationList PerformOperationList(MapMacroOperationList LoadOpList, bool paintOnlySelections, bool PrepareRender, ref bool recheckSamples, MapMacroOperationList.CheckSamplesProgress pmethod)
        {
            // Replays a saved operation list and returns a new list holding the results.
            // recheckSamples works as a toggle: true on entry runs the sample check and stores its
            // result, while false on entry skips the check and comes back true, so the next call
            // will check.
            if (recheckSamples)
                recheckSamples = LoadOpList.CheckSamplesIfNeeded(MainProperties, pmethod);
            else
                recheckSamples = true;
            MapMacroOperationList l = new MapMacroOperationList();
            l.Description = LoadOpList.Description;
            foreach (MapOperationReg mop in LoadOpList.getList())
            {
                // With paintOnlySelections, only fills accepted by IsNotNullFillOperation and
                // Restore operations are replayed; every other operation is left out of the
                // returned list.
                if(!paintOnlySelections || (paintOnlySelections && (OperationTypeUtils.IsNotNullFillOperation(mop) || mop.OperationType == OperationType.Restore)))
                {
                    var tmpmop = PerformOperationRegister(mop, l, PrepareRender);
                    // One operation that cannot be replayed aborts the whole replay with null.
                    // Selections already added by earlier operations stay in their layers.
                    if (tmpmop == null)
                    { return null; }
                    l.AddOp(tmpmop);
                }
            }
            // The result carries over the source's MapModified flag.
            l.ResetMapModifiedFlag(LoadOpList.MapModified);
            return l;
        }

        public CustomizableMapMacroOpList PerformOperationList(CustomizableMapMacroOpList LoadOpList, bool paintOnlySelections, bool PrepareRender, ref bool recheckSamples, MapMacroOperationList.CheckSamplesProgress pmethod)
        {
            if (recheckSamples)
                recheckSamples = LoadOpList.CheckSamplesIfNeeded(MainProperties, pmethod);
            else
                recheckSamples = true;
            
            // Customizable lists also carry over their properties, name and ID, and at the end
            // their RasteredMapDataRecord.
            CustomizableMapMacroOpList l = new CustomizableMapMacroOpList(LoadOpList.MapProperties);
            l.CustomProperties = LoadOpList.CustomProperties;
            l.Name = LoadOpList.Name;
            l.ID = LoadOpList.ID;            
            foreach (MapOperationReg mop in LoadOpList.getList())
            {
                if (!paintOnlySelections || (paintOnlySelections && (OperationTypeUtils.IsNotNullFillOperation(mop) || mop.OperationType == OperationType.Restore)))
                {
                    var tmpmop = PerformOperationRegister(mop, l, PrepareRender);
                    if (tmpmop == null)                    
                        return null;
                    l.AddOp(tmpmop);
                }
            }

            l.ResetMapModifiedFlag(LoadOpList.MapModified);

            l.RasteredMapDataRecord = LoadOpList.RasteredMapDataRecord;
            return l;
        }

        public CustomizableMapMacroOpCollection PerformOperationList(CustomizableMapMacroOpCollection LoadOpList, bool paintOnlySelections, bool PrepareRender,
                                                                     ref bool recheckSamples, MapMacroOperationList.CheckSamplesProgress pmethod)
        {
            // Each list is replaced in place by its replayed copy and becomes null if its replay
            // fails. The recheckSamples flag is passed from one list to the next in order.
            for (int ind = 0; ind < LoadOpList.Count(); ind++)
            {
                LoadOpList[ind] = PerformOperationList(LoadOpList[ind], paintOnlySelections, PrepareRender, ref recheckSamples, pmethod);
            }
            return LoadOpList;
        }

        public void LoadSelections(MapMacroOperationList LoadOpList)
        {

            // Redraws stored fill polygons into the selection layers without creating new
            // registers. The returned IDs are discarded, and no render passes are prepared.
            foreach (MapOperationReg mop in LoadOpList.getList())
            {
                if (OperationTypeUtils.IsNotNullFillOperation(mop))
                {
                    FillSelectionPolygon(mop.ExPolygonList, mop.OperationType);
                }
            }
        }
        #endregion

        public MapOperationReg FillConsolidatedSelection(MapOperationReg Op, bool PrepareRender)
        {
            // Rebuilds the drawing objects of an already consolidated fill from its stored
            // ExPolygonList, replaces Op.PolygonSelection with the new IDs and marks the operation
            // consolidated.
            Op.PolygonSelection = new List<long>();
            if (this.mapProperties.UseOpenGLToPaintPresence)
            {
                var polySelect = PolygonTypeUtils.GetPolygonSelectionForOperation(Op.OperationType);
                var zVal = MainProperties.GetZValue(polySelect);
                var IFactor = MainProperties.IFactorGradesToInt;

                // Skips polygons with fewer than three distinct outer points, and later also those
                // found too small after cleaning.
                foreach (var ep in Op.ExPolygonList.Where(op => op.outer.Distinct().Count() > 2))
                {
                    // Keeps the UI responsive during long replays.
                    Application.DoEvents();
                    ep.Clean();                    
                    if (GeometryUtils.CheckAreaIsTooSmall(ep))
                        continue;
                    var newGObList = ConvertPolyToGeo3d(ep, zVal, MainProperties.GetColor(polySelect));
                    // A polygon may produce several objects when tessellation had to split it;
                    // each object gets its own ID.
                    foreach (var newGOb in newGObList)
                    {
                        var id = GetPolygonSelectionList(Op.OperationType).AddSelectionObject(newGOb);
                        Op.PolygonSelection.Add(id);
                    }
                }
                // PrepareRender rebuilds all passes once, after every polygon has been added.
                if (PrepareRender)
                    this.PrepareRender(); 
            }
            else
            {
                // Without OpenGL presence painting, the selection list holds a single -1.
                Op.PolygonSelection.Add(-1);
            }
            Op.Consolidated = true;
            return Op;
        }

        public static bool CheckValidPolygon(ExPolygonF expoly)
        {
            // Tests whether a polygon would tessellate. It returns false when the area is too
            // small or the tessellation task throws; the resulting object is discarded.
            if (GeometryUtils.CheckAreaIsTooSmall(expoly)) return false;
            float ZVal = 1;
            JPolygon poly = expoly.ToJPolygon(ZVal);
            GPolygon GP = new GPolygon("Selection", poly, new JColor(0, 0, 0));
            List<GeoObject3D> GbList = new List<GeoObject3D>();
            try
            {
                var gpgob = new GPolygonToGOb3DTask(GP);
                var GOb3D = gpgob.Run();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public MapOperationReg TryPerformFillOperation(MapOperationReg Op, bool PrepareRender, out bool errors)
        {
            // Works like FillConsolidatedSelection but tolerates failures. A polygon whose
            // conversion throws is dropped and errors is set, while the other polygons are kept.
            Op.PolygonSelection = new List<long>();
            errors = false;
            List<ExPolygonF> ExPolyList = new List<ExPolygonF>();
            // Without OpenGL presence painting nothing is converted, and ExPolygonList is left
            // untouched.
            if (!this.mapProperties.UseOpenGLToPaintPresence)
            {
                Op.PolygonSelection.Add(-1);
                Op.Consolidated = true;
                return Op;
            }
            var polySelect = PolygonTypeUtils.GetPolygonSelectionForOperation(Op.OperationType);
            var zVal = MainProperties.GetZValue(polySelect);
            var IFactor = MainProperties.IFactorGradesToInt;
            foreach (var ep in Op.ExPolygonList.Where(op => op.outer.Distinct().Count() > 2))
            {
                try
                {                    
                    ep.Clean();                    
                    if (GeometryUtils.CheckAreaIsTooSmall(ep))
                        continue;

                    var newGObList = ConvertPolyToGeo3d(ep, zVal, MainProperties.GetColor(polySelect));
                    foreach (var newGOb in newGObList)
                    {
                        var id = GetPolygonSelectionList(Op.OperationType).AddSelectionObject(newGOb);
                        Op.PolygonSelection.Add(id);
                        // Adds one entry per created object, so PolygonSelection and ExPolygonList
                        // stay the same length and index i in one matches index i in the other.
                        ExPolyList.Add(ep);
                    }
                }
                catch
                {
                    errors = true;
                }
            }
            // Afterwards ExPolygonList holds only the polygons that produced objects.
            Op.ExPolygonList = ExPolyList;
            Op.Consolidated = true;
            if (PrepareRender)
                this.PrepareRender();
            return Op;
        }


        public static List<GeoObject3D> ConvertPolyToGeo3dTry1(ExPolygonF expoly, GPolygon GPg, float ZVal, JColor color)
        {
            // First conversion attempt: tessellate the prepared GPolygon as one object. If that
            // throws, Clipping.TrySimplifyPolygon splits the polygon and each part that is not too
            // small is tessellated. Exceptions from the fallback propagate to ConvertPolyToGeo3d,
            // which then tries ConvertPolyToGeo3dTry2.
            List<GeoObject3D> ret = new List<GeoObject3D>();
            try                
            {
                if (!GPg.PolygonIsOk(false, false, true, false))
                    Console.Write("");
                var gpgob = new GPolygonToGOb3DTask(GPg);
                var GOb3D = gpgob.Run();
                // Run returns null when the task times out; the member access here then throws
                // NullReferenceException, which also leads into the catch.
                if (GOb3D.m_Name == "Error" || GOb3D.GetVertexList().Count == 0)
                    Console.Write("");
                GOb3D.Color = color;
                ret.Add(GOb3D);
            }
            catch
            {
                // Fallback parts are tessellated without their own catch, so one failing part ends
                // this attempt.
                var simplePolyList = Clipping.TrySimplifyPolygon(expoly);
                foreach (var ep in simplePolyList)
                {
                    if (!GeometryUtils.CheckAreaIsTooSmall(ep))
                    {
                        var newjPoly = ep.ToJPolygon(ZVal);
                        GPg = new GPolygon("Selection", newjPoly, color);
                        var gpgob = new GPolygonToGOb3DTask(GPg);
                        var GOb3D = gpgob.Run();
                        GOb3D.Color = color;
                        ret.Add(GOb3D);
                    }
                }
            }
            return ret;
        }

        public static GeoObject3D ConvertPolyToGeo3dTry2(ExPolygonF expoly, GPolygon GPg, float ZVal, JColor color, String OGR2OGRPath)
        {
            // Tries one stage after another to get a single object: plain tessellation, then
            // simplification with tolerance 0.2, then 0.5, then Clipping.TrySimplifyPolygon. Each
            // stage starts again from expoly.DeepCopy(), not from the previous stage's result. A
            // stage fails, and control passes to the next, when simplification gives more than one
            // polygon or none, or when tessellation throws. A result that is too small after
            // simplification returns null.
            JPolygon jpoly;
            GeoObject3D ret;
            try
            {
                var gpgob = new GPolygonToGOb3DTask(GPg);
                ret = gpgob.Run();
                ret.Color = color;
            }
            catch
            {
                try
                {
                    double tolerance = 0.2;
                    var newExpoly = expoly.DeepCopy();
                    var simplePolyList = GeometryUtils.SimplifyPolygon(newExpoly, tolerance, OGR2OGRPath);
                    // More than one polygon means the shape could not be reduced to one simple
                    // polygon; the throw moves on to the next stage.
                    if (simplePolyList.Count > 1)
                        throw new MapPaintException("Invalid selection. Check if it is a valid simple polygon without cross-lines");
                    newExpoly = simplePolyList[0];

                    if (GeometryUtils.CheckAreaIsTooSmall(newExpoly)) return null;
                    jpoly = newExpoly.ToJPolygon(ZVal);
                    GPg = new GPolygon("Selection", jpoly, color);
                    var gpgob = new GPolygonToGOb3DTask(GPg);
                    ret = gpgob.Run();
                    ret.Color = color;
                }
                catch
                {
                    try
                    {
                        double tolerance = 0.5;
                        var newExpoly = expoly.DeepCopy();
                        var simplePolyList = GeometryUtils.SimplifyPolygon(newExpoly, tolerance, OGR2OGRPath);
                        if (simplePolyList.Count > 1)
                            throw new MapPaintException("Invalid selection. Check if it is a valid simple polygon without cross-lines");
                        newExpoly = simplePolyList[0];

                        if (GeometryUtils.CheckAreaIsTooSmall(newExpoly)) return null;
                        jpoly = newExpoly.ToJPolygon(ZVal);
                        GPg = new GPolygon("Selection", jpoly, color);
                        var gpgob = new GPolygonToGOb3DTask(GPg);
                        ret = gpgob.Run();
                        ret.Color = color;
                    }
                    catch
                    {
                        try
                        {
                            var newExpoly = expoly.DeepCopy();
                            var simplePolyList = Clipping.TrySimplifyPolygon(newExpoly);
                            if (simplePolyList.Count > 1)
                                throw new MapPaintException("Selection is not valid. Check if it is a valid simple polygon without cross-lines");
                            newExpoly = simplePolyList[0];

                            if (GeometryUtils.CheckAreaIsTooSmall(newExpoly)) return null;

                            jpoly = newExpoly.ToJPolygon(ZVal);
                            GPg = new GPolygon("Selection", jpoly, color);

                            var gpgob = new GPolygonToGOb3DTask(GPg);
                            ret = gpgob.Run();

                            ret.Color = color;
                        }
                        catch
                        {
                            // Thrown only after all four stages have failed.
                            throw new MapPaintException("Invalid selection. Check if it is a valid simple polygon without cross-lines");
                        }
                    }
                }
            }
            return ret;
        }                

        private List<GeoObject3D> ConvertPolyToGeo3d(ExPolygonF expoly, float ZVal, JColor color)
        {
            // Turns one fill polygon into drawing objects at height ZVal. A polygon with fewer
            // than three outer points after cleaning, or one that is too small, gives an empty
            // list. ConvertPolyToGeo3dTry1 runs first; if it throws, ConvertPolyToGeo3dTry2
            // supplies one object, and the list then holds a null when Try2 found the simplified
            // shape too small. A MapPaintException from Try2 propagates to the caller.
            expoly.Clean();
            if (expoly.outer == null || expoly.outer.Count < 3)
                return new List<GeoObject3D>();
            if (GeometryUtils.CheckAreaIsTooSmall(expoly)) 
                return new List<GeoObject3D>();
            JPolygon jpoly = expoly.ToJPolygon(ZVal);
            GPolygon GP = new GPolygon("Selection", jpoly, color);
            List<GeoObject3D> GbList = null;
            try
            {
                GbList = ConvertPolyToGeo3dTry1(expoly, GP, ZVal, color);
            }
            catch
            {
                var GOb3D = ConvertPolyToGeo3dTry2(expoly, GP, ZVal, color, mapProperties.OGR2OGRPath);
                GbList = new List<GeoObject3D>();
                GbList.Add(GOb3D);
            }
        
            return GbList;
        }

        public MapOperationReg PerformConsolidatedOperation(MapOperationReg Op, MapMacroOperationList operationList,
                                bool PrepareRender)
        {
            // Replays an operation that was consolidated before, rebuilding only what needs
            // drawing objects.
            MapOperationReg opReg = null;
            switch (Op.OperationType)
            {
                case OperationType.FillSea:
                case OperationType.FillLand:
                case OperationType.FillSmallRiver:
                case OperationType.FillLargeRiver:
                case OperationType.FillLake:
                case OperationType.FillReservoirs:
                case OperationType.FillChannels_Lines:
                case OperationType.FillChannels_Polygons:
                case OperationType.FillDitches_Lines:
                case OperationType.FillDitches_Polygons:
                case OperationType.FillWetlands:
                case OperationType.FillDrains_Lines:
                case OperationType.FillDrains_Polygons:
                    // Fills rebuild their selection objects from the stored polygons.
                    opReg = FillConsolidatedSelection(Op, PrepareRender);
                    break;
                case OperationType.Arrow:
                    // An arrow comes back as a new register built from its points; it is drawn
                    // later by AddArrowsToMap.
                    opReg = PaintArrow(Op.UserSeleccion, PrepareRender);
                    break;
                case OperationType.Text:
                    opReg = Op;
                    break;
                case OperationType.Point:
                    opReg = Op;
                    break;
                case OperationType.AddSample:
                    // Sample operations are returned as they are; the cast throws
                    // InvalidCastException if the register is not a MapFillSampleOperation.
                    var op = (MapOperationReg)Op;
                    opReg = (MapFillSampleOperation)op;
                    break;
                default:
                    // Other types, such as Restore and the delete operations, throw here when they
                    // are marked consolidated.
                    throw new MapPaintException("Consolidated operation type not supported in PerformConsolidatedOperation");
            }
            // Every result leaving here is marked consolidated, so the next replay takes this path
            // again.
            opReg.Consolidated = true;
            return opReg;
        }

        public MapOperationReg PerformOperationRegister(MapOperationReg Op, MapMacroOperationList operationList,
                                                        bool PrepareRender)
        {
            // Consolidated operations take the rebuild path; all others are performed again from
            // the user's original selection points.
            if (Op.Consolidated)
                return PerformConsolidatedOperation(Op, operationList, PrepareRender);
            switch (Op.OperationType)
            {
                case OperationType.FillSea:
                case OperationType.FillLand:
                case OperationType.FillSmallRiver:
                case OperationType.FillLargeRiver:
                case OperationType.FillLake:
                case OperationType.FillReservoirs:
                case OperationType.FillChannels_Lines:
                case OperationType.FillChannels_Polygons:
                case OperationType.FillDitches_Lines:
                case OperationType.FillDitches_Polygons:
                case OperationType.FillWetlands:
                case OperationType.FillDrains_Lines:
                case OperationType.FillDrains_Polygons:
                    var polySelect = PolygonTypeUtils.GetPolygonSelectionForOperation(Op.OperationType);
                    // A fill from user points returns null for fewer than three distinct points,
                    // which aborts PerformOperationList.
                    return FillSelectionPoly(Op.UserSeleccion, polySelect, PrepareRender);
                case OperationType.Restore:
                    // Restore cuts the selection area out of earlier fills in the same list and
                    // returns a new Restore register.
                    return RestoreSelection(Op.UserSeleccion, operationList);
                case OperationType.Arrow:
                    return PaintArrow(Op.UserSeleccion, PrepareRender);                                        
                case OperationType.Text:
                    // This operation has already been performed while saving it to operation list
                    return Op;
                case OperationType.Point:
                    // This operation has already been performed while saving it to operation list
                    return Op;
                case OperationType.DeleteObjects:
                    return DeleteObjectsIn(Op.UserSeleccion, operationList);
                case OperationType.DeleteSamples:
                    // The two sample flags travel in Op.Text, where the public DeleteSamplesIn
                    // wrote them.
                    return DeleteSamplesIn(Op.UserSeleccion, operationList, Op.Text);
                case OperationType.AddSample:
                    var op = (MapOperationReg)Op;
                    return (MapFillSampleOperation)op;
                case OperationType.FillFromData:
                    // the area comes from the map's own data, not from a selection to paint: it stays in the list
                    return Op;
            }

            // Operation types without a case return null, which aborts a replay.
            return null;
        }

        public MapOperationReg FillSelection(PolygonType selectionType, List<PointF> Selection, bool PrepareRender) {
            // Public entry for filling a user-drawn polygon; it reorders the parameters for
            // FillSelectionPoly.
            return FillSelectionPoly(Selection, selectionType, PrepareRender);
        }

		#region Selection fill methods

		private MapOperationReg FillSelectionPoly(List<PointF> Selection, PolygonType polygonType, 
                                        bool PrepareRender)
        {
            // Builds a fill register from raw selection points; fewer than three distinct points
            // give null, not an exception.
            if(Selection.Distinct().Count() < 3)
                return null;
            // A non-selection type throws a plain Exception here, outside the try block below, so
            // it is not turned into a MapPaintException.
            if (!PolygonTypeUtils.GetSelectionPolyTypes().Contains(polygonType))
                throw new Exception("FillSelectionPoly error: polygonType is not a selection polygon");
            var expolygonList = new List<ExPolygonF>();
            expolygonList.Add(new ExPolygonF(Selection));
            MapOperationReg opReg = null;
            // Without OpenGL presence painting, the register stores the polygon with ID -1 and
            // nothing is drawn yet; the GDI presence painters draw it later from ExPolygonList.
            if (!this.mapProperties.UseOpenGLToPaintPresence)
            {                
                opReg = new MapOperationReg(Selection,
                                            PolygonTypeUtils.GetOperationForPolygonSelection(polygonType), -1, expolygonList);
                return opReg;
            }
            var zVal = MainProperties.GetZValue(polygonType);
            try
            {                
                // A too-small area throws inside the try, so the caller sees the same
                // MapPaintException as for a shape that cannot be tessellated.
                if (GeometryUtils.CheckAreaIsTooSmall(Selection)) throw new Exception();

                var newGObList = ConvertPolyToGeo3d(new ExPolygonF(Selection), zVal, MainProperties.GetColor(polygonType));
                List<long> indList = new List<long>();
                foreach (var newGOb in newGObList)
                {
                    long newId;
                    // Each object goes to its layer through the matching Add...Selection helper.
                    // With PrepareRender true, each object prepares its layer again, so a split
                    // polygon prepares the layer once per part.
                    switch (polygonType)
                    {
                        case PolygonType.SeaSelection:
                            newId = AddSeaSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.SmallRiverSelection:
                            newId = AddSmallRiverSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.LargeRiverSelection:
                            newId = AddLargeRiverSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.LandSelection:
                            newId = AddLandSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.LakeSelection:
                            newId = AddLakeSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.Channels_LinesSelection:
                            newId = AddSmallChannelSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.Channels_PolygonsSelection:
                            newId = AddBigChannelSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.Ditches_LinesSelection:
                            newId = AddSmallDitchesSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.Ditches_PolygonsSelection:
                            newId = AddBigDitchesSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.Drains_LinesSelection:
                            newId = AddSmallDrainsSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.Drains_PolygonsSelection:
                            newId = AddBigDrainsSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.ReservoirsSelection:
                            newId = AddReservoirsSelection(newGOb, PrepareRender);
                            break;
                        case PolygonType.WetlandsSelection:
                            newId = AddWetlandsSelection(newGOb, PrepareRender);
                            break;
                        default:
                            throw new Exception("FillSelectionPoly polygonType not supported");
                    }
                    indList.Add(newId);
                }
                opReg = new MapOperationReg(Selection,
                                            PolygonTypeUtils.GetOperationForPolygonSelection(polygonType), indList, expolygonList);
            }
            catch
            {
                // Any failure above, including an unsupported polygon type, becomes this one
                // exception.
                throw new MapPaintException("Selection is not valid. Check if it is a valid simple polygon without cross-lines and with a minimal size");
            }
            return opReg;
        }

		#endregion

        public MapOperationReg PaintArrow(List<PointF> Selection, bool PrepareRender)
        {
            // Only records the arrow's points as an Arrow register with ID -1; AddArrowsToMap
            // draws the arrow on the bitmap.
            MapOperationReg MapOp = new MapOperationReg(Selection, OperationType.Arrow, -1, null);

            return MapOp;
        }

		#region Restore methods

        private MapOperationReg RestoreOp(MapOperationReg op, List<ExPolygonF> SelectionPoints, long IFactor2)
        {
            // Cuts the selection area out of one fill operation. If the bounding rectangles do not
            // meet, the operation is returned unchanged and its drawing objects stay.
            if (!CoordsRectangle.From(SelectionPoints, CoordsRectangleRound.None).
                     IntersectsWith(CoordsRectangle.From(op.ExPolygonList, CoordsRectangleRound.None)))            
                    {
                        return op;
                    }

            // Both sides are converted with IFactor2 into ExPolygon form for the clipping
            // routines, and converted back with the same factor at the end.
            var newExpolyList1 = ExPolygonF.ExPolygonFListToExpolygonList(SelectionPoints, IFactor2);
            var newExpolyList2 = ExPolygonF.ExPolygonFListToExpolygonList(op.ExPolygonList, IFactor2);
            // remainingList starts with all stored polygons, and each one is swapped for its
            // clipped pieces below.
            var remainingList = new List<ExPolygon>(newExpolyList2);

            List<long> newIndexList = new List<long>();
            // All old drawing objects of the operation are removed first; the surviving pieces get
            // new ones.
            if (this.mapProperties.UseOpenGLToPaintPresence)
            {
                GetPolygonSelectionList(op.OperationType).RemoveSelection(op.PolygonSelection);
            }

            foreach (var exp in newExpolyList2)
            {
                var tmp = new List<ExPolygon>();

                // Difference of one stored polygon minus every selection polygon. A stored polygon
                // lying wholly inside the selection gives no output and disappears; one that is
                // half covered leaves its uncovered half.
                List<ExPolygon> output = Clipping.GetDifference(exp, newExpolyList1);
                remainingList.Remove(exp);
                if (output.Count == 0)
                    continue;

                remainingList.AddRange(output);

                if (this.mapProperties.UseOpenGLToPaintPresence)
                {
                    foreach (var newExp in output)
                    {
                        var ZVal = MainProperties.GetZValue(op.OperationType);
                        var newjPoly = ExPolygonUtils.ExPolygonToJPolygon(newExp, IFactor2, ZVal);
                        var GP = new GPolygon("Selection", newjPoly, MainProperties.GetColor(op.OperationType));
                        var gpgob = new GPolygonToGOb3DTask(GP);
                        var GOb3D = gpgob.Run();
                        // A piece whose tessellation timed out gets no drawing object but stays in
                        // ExPolygonList.
                        if (GOb3D == null) continue;
                        GOb3D.Color = MainProperties.GetColor(op.OperationType);
                        newIndexList.Add(GetPolygonSelectionList(op.OperationType).AddSelectionObject(GOb3D));
                    }
                }
                else
                {
                    // Without OpenGL drawing, each stored polygon with remaining area gets one -1,
                    // however many pieces it was cut into.
                    newIndexList.Add(-1);
                }
            }
            // op is changed in place and also returned; RestoreSelection ignores the returned
            // value.
            op.PolygonSelection = newIndexList;
            op.ExPolygonList = ExPolygonF.ExPolygonListToExPolygonFList(remainingList, IFactor2);
            
            return op;
        }

        public MapOperationReg IntersectOp(List<ExPolygonF> SelectionPoints, MapMacroOperationList operationList)
        {            
            // Keeps only the part of each fill that lies inside SelectionPoints, changing the
            // operations in place. It returns a Restore-type register holding the selection.
            foreach (MapOperationReg op in operationList.getList().Where(op => OperationTypeUtils.IsNotNullFillOperation(op)))
            {
                IntersectOp(op, SelectionPoints,  MainProperties.IFactorGradesToInt);                
            }
            var Op = new MapOperationReg();
            Op.OperationType = OperationType.Restore;
            Op.ExPolygonList = SelectionPoints;
            return Op;
        }

        private MapOperationReg IntersectOp(MapOperationReg op, List<ExPolygonF> SelectionPoints, long IFactor2)
        {
            // Unlike RestoreOp, there is no bounding-box shortcut: every fill is rebuilt, and one
            // lying wholly outside the selection ends with no polygons and no drawing objects.
            var newExpolyList1 = ExPolygonF.ExPolygonFListToExpolygonList(SelectionPoints, IFactor2);   
            var newExpolyList2 = ExPolygonF.ExPolygonFListToExpolygonList(op.ExPolygonList, IFactor2);
            var remainingList = new List<ExPolygon>();
            List<long> newIndexList = new List<long>();
            
            if (this.mapProperties.UseOpenGLToPaintPresence)
            {
                GetPolygonSelectionList(op.OperationType).RemoveSelection(op.PolygonSelection);
            }

            var tmp = new List<ExPolygon>();

            // Intersects all stored polygons of the operation with the selection in a single call.
            List<ExPolygon> output = Clipping.GetIntersectionConservingHoles(newExpolyList2, newExpolyList1);
            if (output != null && output.Count > 0)
            {
                remainingList.AddRange(output);

                if (this.mapProperties.UseOpenGLToPaintPresence)
                {
                    foreach (var newExp in output)
                    {
                        var ZVal = MainProperties.GetZValue(op.OperationType);
                        var newjPoly = ExPolygonUtils.ExPolygonToJPolygon(newExp, IFactor2, ZVal);
                        var GP = new GPolygon("Selection", newjPoly, MainProperties.GetColor(op.OperationType));
                        var gpgob = new GPolygonToGOb3DTask(GP);
                        var GOb3D = gpgob.Run();
                        if (GOb3D == null) continue;
                        GOb3D.Color = MainProperties.GetColor(op.OperationType);
                        newIndexList.Add(GetPolygonSelectionList(op.OperationType).AddSelectionObject(GOb3D));
                    }
                }
                else
                {
                    // Without OpenGL drawing, PolygonSelection gets one -1 when any area remains
                    // and stays empty otherwise.
                    newIndexList.Add(-1);
                }
            }
            op.PolygonSelection = newIndexList;
            op.ExPolygonList = ExPolygonF.ExPolygonListToExPolygonFList(remainingList, IFactor2);

            return op;
        }

        public MapOperationReg RestoreSelection(List<PointF> SelectionPoints, CustomizableMapMacroOpCollection operationListSet)
        {
            // Applies the restore to each list in the collection and returns the register from the
            // last list, or null for an empty collection.
            MapOperationReg ops = null;
            foreach (CustomizableMapMacroOpList ops2 in operationListSet)
            {
                ops = RestoreSelection(SelectionPoints, ops2);
            }
            return ops;
        }

        public MapOperationReg RestoreSelection(List<PointF> SelectionPoints, MapMacroOperationList operationList)
        {
            // Wraps the points as a single ExPolygonF.
            var expolySelect = new ExPolygonF(SelectionPoints);
            return RestoreSelection(expolySelect, operationList);            
        }

        public MapOperationReg RestoreSelection(ExPolygonF SelectionPoints, MapMacroOperationList operationList)
        {
            var expolySelect = new List<ExPolygonF>();
            expolySelect.Add(SelectionPoints);
            return RestoreSelection(expolySelect, operationList);
        }

        public MapOperationReg RestoreSelection(List<ExPolygonF> SelectionPoints, MapMacroOperationList operationList)
        {
            // Every fill accepted by IsNotNullFillOperation is cut, whatever its habitat type.
            foreach (MapOperationReg op in operationList.getList().Where(op => OperationTypeUtils.IsNotNullFillOperation(op)))
            {
                RestoreOp(op, SelectionPoints, MainProperties.IFactorGradesToInt);
            }
            // The returned Restore register stores the selection so that a replay can repeat the
            // cut.
            var op2 = new MapOperationReg();
            op2.OperationType = OperationType.Restore;
            op2.ExPolygonList = SelectionPoints;
            return op2;
        }        
        #endregion

        #region Delete methods
        public MapOperationReg DeleteObjectsIn(List<PointF> SelectionPoints, CustomizableMapMacroOpCollection operationListSet)
        {
            // Applies the deletion to each list and returns one DeleteObjects register for the
            // whole collection.
            foreach (CustomizableMapMacroOpList ops2 in operationListSet)
            {
                DeleteObjectsIn(SelectionPoints, ops2);
            }
            return new MapOperationReg(SelectionPoints, OperationType.DeleteObjects);
        }

        public MapOperationReg DeleteObjectsIn(List<PointF> SelectionPoints, MapMacroOperationList operationList)
        {
            // Point and Text operations are marked deleted when any of their points lies inside
            // the selection polygon; nothing is removed from the list.
            foreach (var op in operationList.getList().Where(op => (!op.Deleted) && (op.OperationType == OperationType.Point || op.OperationType == OperationType.Text)))
            {
                int i = 0;
                foreach(var P in op.UserSeleccion)
                {
                    if (GeometryUtils.PointIsInPolygon(P, SelectionPoints))
                    {
                        op.Deleted = true;                        
                    }
                    i++;
                }
            }

            // An arrow is marked deleted only when both end points lie inside the selection.
            foreach (var op in operationList.getList().Where(op => op.OperationType == OperationType.Arrow))
            {
                if (GeometryUtils.PointIsInPolygon(op.UserSeleccion[0], SelectionPoints) && GeometryUtils.PointIsInPolygon(op.UserSeleccion[1], SelectionPoints))
                {
                    op.Deleted = true;                  
                }
            }

            // Returned as a DeleteObjects register so that a replay repeats the deletion.
            var Op = new MapOperationReg(SelectionPoints, OperationType.DeleteObjects);
            return Op;
        }

        private MapOperationReg DeleteSamplesIn(List<PointF> SelectionPoints, MapMacroOperationList operationList, string flags)
        {
            // Decodes the flags kept in a register's Text: the first character covers valid
            // samples and the second invalid ones, with 1 meaning delete. "10" deletes only valid
            // samples, and a missing or one-character string deletes both kinds.
            bool DeleteValidSamples = true;
            bool DeleteInValidSamples = true;
            if (!string.IsNullOrEmpty(flags) && flags.Length >= 2)
            {
                DeleteValidSamples = flags[0] == '1';
                DeleteInValidSamples = flags[1] == '1';
            }
            return DeleteSamplesIn(SelectionPoints, operationList, DeleteValidSamples, DeleteInValidSamples);
        }

        public MapOperationReg DeleteSamplesIn(List<PointF> SelectionPoints, MapMacroOperationList operationList, bool DeleteValidSamples, bool DeleteInValidSamples)
        {
            // The bounding rectangle serves as a quick pre-check before the exact point-in-polygon
            // test.
            var rect = CoordsRectangle.From(SelectionPoints, CoordsRectangleRound.None);
            // Only AddSample registers not yet deleted are considered, each cast to
            // MapFillSampleOperation.
            var samplesToDelete = from op in operationList.getList()
                                  where op.OperationType == OperationType.AddSample && !(op as MapFillSampleOperation).Deleted
                                  select op as MapFillSampleOperation;
            foreach (var op in samplesToDelete)
            {
                if ((op.IsValid && DeleteValidSamples) || (!op.IsValid && DeleteInValidSamples))
                {
                    if (rect.Contains(op.PointSampleF))
                    {
                        if (GeometryUtils.PointIsInPolygon(op.PointSampleF, SelectionPoints))
                        {
                            op.Deleted = true;
                        }
                    }
                }
            }
            // The flags are encoded into Text so a replay through PerformOperationRegister repeats
            // the same choice; deleting valid samples only gives "10".
            var retop = new MapOperationReg(SelectionPoints, OperationType.DeleteSamples);
            //Stores the DeleteValidSamples and DeleteInValidSamples flags
            retop.Text = (DeleteValidSamples ? "1" : "0");
            retop.Text += (DeleteInValidSamples ? "1" : "0");            
            return retop;
        }

        public void DeleteAllSamples(MapMacroOperationList operationList, bool DeleteValidSamples, bool DeleteInValidSamples)
        {
            // Marks every matching sample deleted, wherever it lies, and records no register.
            var samplesToDelete = from op in operationList.getList()
                                  where op.OperationType == OperationType.AddSample && !(op as MapFillSampleOperation).Deleted
                                  select op as MapFillSampleOperation;
            foreach (var op in samplesToDelete)
            {
                if ((op.IsValid && DeleteValidSamples) || (!op.IsValid && DeleteInValidSamples))
                {
                        op.Deleted = true;
                }
            }
        }
        #endregion
        #endregion

        #region Rendering methods

        public IEnumerable<long> FillSelectionPolygon(IEnumerable<ExPolygonF> ExPolygonList, OperationType FillOperationType)
        {
            // Draws stored fill polygons into the layer for FillOperationType and returns the new
            // IDs. It returns null when the list is null or OpenGL presence painting is off.
            if (ExPolygonList != null && this.mapProperties.UseOpenGLToPaintPresence)
            {                
                var zVal = MainProperties.GetZValue(FillOperationType);
                List<long> newIndexList = new List<long>();
                // Skips polygons with fewer than three distinct outer points.
                foreach (var polyf in ExPolygonList.Where(op => op.outer.Distinct().Count() > 2))
                {                                       
                    polyf.Clean();
                    var newGObList = ConvertPolyToGeo3d(polyf, zVal, MainProperties.GetColor(FillOperationType));
                    if (newGObList == null)
                        continue;
                    foreach (var newGOb in newGObList)
                    {
                        var newid = GetPolygonSelectionList(FillOperationType).AddSelectionObject(newGOb);
                        newIndexList.Add(newid);
                    }
                }
                return newIndexList;
            }
            return null;
        }

        public XurxoGLWindow XuGL
        {
            // Render window shared with callers; GetCurrentMapBounds and the painters read its
            // clipping planes through this property.
            get { return m_XuGL; }
        }

        private void Render()
        {
            // Pumps pending UI messages first, then renders, with up to two attempts and a 200 ms
            // pause after each failure.
            Application.DoEvents();
            int intentos = 2;
            while (intentos > 0)
            {
                try
                {
                    m_XuGL.Render();
                    intentos = 0;
                }
                catch
                {
                    if (intentos == 0) throw;
                    Thread.Sleep(200);
                    intentos--;
                }
            }
        }

        /// <summary>
        /// Draws the current map in the user interface
        /// </summary>
        /// <param name="ImageView"> PictureBox to draw the map in  </param>
        public Bitmap RenderBaseMap(PictureBox ImageView)
        {
            // Renders the scene and puts the framebuffer bitmap into the PictureBox. The returned
            // bitmap is the same object the PictureBox now holds.
            Render();
            ImageView.Image = XuGL.GetFramebufferAsBitmap();
            Bitmap mapbitmap = (Bitmap)ImageView.Image;
            return mapbitmap;
        }

        public void RenderPicture(PictureBox ImageView, MapMacroOperationList operationList)
        {
            // Draws the base map first, then the overlays of one operation list onto it.
            RenderBaseMap(ImageView);
            RenderMapOperationListOnImage(ImageView, operationList);
        }

        public void RenderMapOperationListOnImage(PictureBox ImageView, MapMacroOperationList operationList)
        {                        
            // Overlay order is presence areas, samples, place marks, arrows, text and finally the
            // grid, each drawn over the earlier ones. A null list still gets the grid.
            Bitmap mapbitmap = (Bitmap)ImageView.Image;
            Graphics g = System.Drawing.Graphics.FromImage(mapbitmap);
            if (operationList != null)
            {
                // Presence painting may return a new bitmap, so a new Graphics is taken on
                // whatever bitmap comes back.
                mapbitmap = AddPresenceAreas(mapbitmap, operationList);
                g = System.Drawing.Graphics.FromImage(mapbitmap);
                AddSamplesToMap(g, operationList);
                System.Windows.Forms.Application.DoEvents();
                AddPlaceMarksToMap(g, operationList);
                System.Windows.Forms.Application.DoEvents();
                AddArrowsToMap(g, operationList);
                System.Windows.Forms.Application.DoEvents();
                AddTextToMap(g, operationList);
                System.Windows.Forms.Application.DoEvents();
            }
            bool MinutesGridDeactivated;
            PaintGrid(g, mapProperties.GridPaintOptions, out MinutesGridDeactivated);
            // Puts the final bitmap, which may be a new one, back into the PictureBox.
            ImageView.Image = (Image)mapbitmap;
        }

        public void RenderPicture(PictureBox ImageView, CustomizableMapMacroOpCollection operationListColection)
        {
            RenderBaseMap(ImageView);
            RenderMapOperationListOnImage(ImageView, operationListColection);
        }

        public void RenderMapOperationListOnImage(PictureBox ImageView, CustomizableMapMacroOpCollection operationListColection)
        {
            // The customizable collection can only be drawn with GDI presence painting; in OpenGL
            // mode this throws.
            if (this.mapProperties.UseOpenGLToPaintPresence)
                throw new Exception("Error: MapPaint.RenderPicture cannot use CustomizableMapMacroOpCollection under OpenGL mode");
            Bitmap mapbitmap = (Bitmap)ImageView.Image;
            Graphics g = System.Drawing.Graphics.FromImage(mapbitmap);
            // Only visible lists are drawn. Samples use each list's own colours, while marks,
            // arrows and text come from the lists merged into one.
            var CheckedOperations = operationListColection.GetVisibleCollection();
            if (CheckedOperations != null && CheckedOperations.Count > 0)
            {
                mapbitmap = AddPresenceAreas(mapbitmap, CheckedOperations);
                g = System.Drawing.Graphics.FromImage(mapbitmap);
                AddSamplesToMap(g, CheckedOperations);
                System.Windows.Forms.Application.DoEvents();
                AddPlaceMarksToMap(g, CheckedOperations.GetAsSingleMapOPList());
                System.Windows.Forms.Application.DoEvents();
                AddArrowsToMap(g, CheckedOperations.GetAsSingleMapOPList());
                System.Windows.Forms.Application.DoEvents();
                AddTextToMap(g, CheckedOperations.GetAsSingleMapOPList());
                System.Windows.Forms.Application.DoEvents();
            }
            bool MinutesGridDeactivated;
            PaintGrid(g, mapProperties.GridPaintOptions, out MinutesGridDeactivated);
            ImageView.Image = (Image)mapbitmap;
        }

        private GroupedSelectionsByHabList GroupSelectionsByHabitat(MapMacroOperationList operationList)
        {
            // Collects, per selection polygon type, the fill polygons whose bounding rectangle
            // meets the current view; off-screen polygons are left out. A type with fills but
            // nothing on screen gets an empty list, which AddPresenceAreas skips.
            var mapBounds = GetCurrentMapBounds();
            var ret = new GroupedSelectionsByHabList();
            List<MapOperationReg> ops = new List<MapOperationReg>();
            foreach (MapOperationReg op in operationList.getList())
            {
                if(OperationTypeUtils.IsNotNullFillOperation(op))
                {
                    ops.Add(op);
                }
            }            
            
            var UserSelectionsPoly = new List<ExPolygonF>();

            foreach (MapOperationReg op in ops)
            {
                var polySelect = PolygonTypeUtils.GetPolygonSelectionForOperation(op.OperationType);
                if (!ret.ContainsKey(polySelect))
                {
                    ret.Add(polySelect, new List<ExPolygonF>());
                }
                    
                ret[polySelect].AddRange(
                    op.ExPolygonList.Where(ep => CoordsRectangle.From(ep, CoordsRectangleRound.None).IntersectsWith(mapBounds))                    
                    );                
            }
            
            return ret;
        }

        private List<CustomGroupedSelectionsByHabList> GroupCustomSelectionsByHabitat(CustomizableMapMacroOpCollection operationListColection)
        {
            // One entry per list in the collection, in collection order, each with its own
            // colours.
            List<CustomGroupedSelectionsByHabList> retList = new List<CustomGroupedSelectionsByHabList>();
            foreach(CustomizableMapMacroOpList operationList in operationListColection)
            {
                var groupedSelections = GroupSelectionsByHabitat(operationList);
                CustomGroupedSelectionsByHabList customGrpSelByHab = new CustomGroupedSelectionsByHabList();
                customGrpSelByHab.GroupedSelections = groupedSelections;
                customGrpSelByHab.CustomProperties = operationList.CustomProperties;
                retList.Add(customGrpSelByHab);
            }
            return retList;
           
        }        

        private Bitmap AddPresenceAreas(Bitmap mapbitmap, MapMacroOperationList operationList)
        {
            if (this.mapProperties.UseOpenGLToPaintPresence) //open Gl takes care of it
                return mapbitmap;
                
            // Default presence colours come from the properties, keyed by selection polygon type.
            return AddPresenceAreas(mapbitmap, operationList, this.mapProperties.ColorArrayPolygonType);
        }

        private Bitmap AddPresenceAreas(Bitmap mapbitmap, MapMacroOperationList operationList, Dictionary<PolygonType, Color> ColorDict)
        {
            if (this.mapProperties.UseOpenGLToPaintPresence) //open Gl takes care of it
                return mapbitmap;

            // Each selection type is painted in turn onto a fresh copy of the current bitmap.
            var groupedPolys = GroupSelectionsByHabitat(operationList);
            foreach (var selectionType in groupedPolys.Keys)
            {
                System.Windows.Forms.Application.DoEvents();
                if (groupedPolys[selectionType].Count == 0)
                    continue;
                // Builds the template from this type's visible polygons; both its outline and its
                // fill use the type's colour.
                var presence = new PresenceTemplate(groupedPolys[selectionType], 0);
                presence.AssociatedHabitats.Add(selectionType);
                presence.LineSelectionColor = ColorDict[selectionType];
                presence.FillBrush = new System.Drawing.SolidBrush(ColorDict[selectionType]);

                // The template is drawn on a copy, so mapbitmap still holds the map without the
                // fill.
                var tmpmap = new Bitmap(mapbitmap);

                Graphics gtmp = Graphics.FromImage(tmpmap);

                presence.AddPresenceTemplate(gtmp, this, this.xuUserControl1);

                // Masks the template to the habitat. Pixels of the habitat's own colour in the
                // original map become transparent, and drawing that map over the copy covers the
                // template everywhere else. A lake fill drawn red over a map whose lakes are blue
                // therefore shows red only where the blue lake pixels were.
                var tmpmapforHabitatTypes = mapbitmap;
                foreach (var ph in presence.AssociatedHabitats)
                {
                    var habitatType = PolygonTypeUtils.GetHabitatTypeForSelectionType(ph);
                    var habcolor = mapProperties.ColorArrayPolygonType[habitatType];
                    // MakeTransparent changes mapbitmap itself, which is replaced by tmpmap right
                    // after.
                    tmpmapforHabitatTypes.MakeTransparent(habcolor);
                }
                gtmp.DrawImage(tmpmapforHabitatTypes, new Point(0, 0));
                // The masked result becomes the base for the next selection type.
                mapbitmap = tmpmap;
            }
            return mapbitmap;
        }

        private Bitmap AddPresenceAreas(Bitmap mapbitmap, CustomizableMapMacroOpCollection operationListColection)
        {
            if (this.mapProperties.UseOpenGLToPaintPresence) //open Gl takes care of it
                return mapbitmap;

            var customSelections = GroupCustomSelectionsByHabitat(operationListColection);

            // Loops over every selection type, so fills of the same type from different lists are
            // painted together and masked once.
            foreach(var sel in PolygonTypeUtils.GetSelectionPolyTypes())
            {
                System.Windows.Forms.Application.DoEvents();

                var tmpPresencesList = new List<PresenceTemplate>();
                foreach (var customSel in customSelections)
                {
                    if (customSel.GroupedSelections.ContainsKey(sel))
                    {
                        var presence2 = new PresenceTemplate(customSel.GroupedSelections[sel], 0);
                        presence2.AssociatedHabitats.Add(sel);
                        presence2.LineSelectionColor = customSel.CustomProperties.PresenceColors[sel].LineColor;
                        presence2.FillBrush = customSel.CustomProperties.PresenceColors[sel].FillBrush;
                        tmpPresencesList.Add(presence2);                        
                    }
                }
                if (tmpPresencesList.Count > 0)
                {
                    // Same copy-and-mask step as in the single-list version, with every list's
                    // template for this type drawn before the mask.
                    var tmpmap = new Bitmap(mapbitmap);

                    Graphics gtmp = Graphics.FromImage(tmpmap);
                    tmpPresencesList.ForEach(presenceTemplate => presenceTemplate.AddPresenceTemplate(gtmp, this, this.xuUserControl1));
                    var tmpmapforHabitatTypes = mapbitmap;
                    var habitatType = PolygonTypeUtils.GetHabitatTypeForSelectionType(sel);
                    var habcolor = mapProperties.ColorArrayPolygonType[habitatType];
                    tmpmapforHabitatTypes.MakeTransparent(habcolor);
                    gtmp.DrawImage(tmpmapforHabitatTypes, new Point(0, 0));

                    mapbitmap = tmpmap;
                }
            }
            return mapbitmap;
        }

		#region Grid and selection Text methods
        // MinutesGridDeactivated indicates is minutes grid was too small to be painted
        private void PaintGrid(Graphics G, MapGridPaintOptions ops, out bool MinutesGridDeactivated)
        {
            // Draws the minutes grid and then the degrees grid over the visible area. A null
            // options object, or all four paint flags off, draws nothing. PaintScale without
            // PaintGrid draws only a short tick from the left or bottom edge, one hundredth of the
            // view's extent long, instead of a full line.
            MinutesGridDeactivated = false;
            if (ops == null)
                return;
            if (!ops.DegreesGridOptions.PaintGrid && !ops.MinutesGridOptions.PaintGrid && !ops.DegreesGridOptions.PaintScale && !ops.MinutesGridOptions.PaintScale)
                return;
            CoordsRectangle MapArea = new CoordsRectangle(XuGL.OrthogonalLeftClippingPlane, XuGL.OrthogonalRightClippingPlane,
                                                          XuGL.OrthogonalUpClippingPlane, XuGL.OrthogonalDownClippingPlane);

            //Paint minutes grid
            if(ops.MinutesGridOptions.PaintGrid || ops.MinutesGridOptions.PaintScale)
            {
                double Z = MapArea.Width > MapArea.Height ? MapArea.Height : MapArea.Width;

                // Number of minute lines across the view: a view 2 units wide with a 5-minute step
                // gives 2*60/5 = 24.
                int nGridLines = (int)(MapArea.Width * 60 / ops.MinutesGridOptions.Step);
                MinutesGridDeactivated = true;
                // Minutes are drawn only when each line gets more than ten pixels, so the 24 lines
                // above need a control wider than 240 pixels. Otherwise MinutesGridDeactivated
                // stays true, and AddGridAndScale also leaves out minute labels.
                if (nGridLines*10 < xuUserControl1.Width) //if not too many lines to paint
                {
                    MinutesGridDeactivated = false;
                    Pen gridpen = new Pen(ops.MinutesGridOptions.LineColor, ops.MinutesGridOptions.LineWidth);

                    int maxLat, minLat, minLon, maxLon;
                    // The visible edges are converted to linear minutes by CoordsUtils, then
                    // clamped to 0..10800 for latitude and 0..21600 for longitude.
                    minLat = (int)Math.Max(Math.Ceiling((double)CoordsUtils.CoordToLinearMinute(MapArea.Down, CoordType.Latitude)), 0);
                    minLon = (int)Math.Max(Math.Ceiling((double)CoordsUtils.CoordToLinearMinute(MapArea.Left, CoordType.Longitude)), 0);
                    maxLat = (int)Math.Min(Math.Floor((double)CoordsUtils.CoordToLinearMinute(MapArea.Up, CoordType.Latitude)), 10800);
                    maxLon = (int)Math.Min(Math.Floor((double)CoordsUtils.CoordToLinearMinute(MapArea.Right, CoordType.Longitude)), 10800 * 2);

                    // In C# the remainder takes the sign of the dividend, so offset is zero or
                    // negative here and the first line falls on a multiple of the step. For
                    // example, minLat 7 with step 5 gives -7 % 5 = -2 and a first line at 5.
                    int offset = (-minLat) % ops.MinutesGridOptions.Step; //offset to make line coincide with any line main grid line
                    for (int iLat = minLat + offset; iLat <= maxLat; iLat += ops.MinutesGridOptions.Step)
                    {
                        // Converts back from linear minutes to a map coordinate before projecting
                        // to screen pixels.
                        float realLat = CoordsUtils.LinearMinuteToCoordF(iLat, CoordType.Latitude);
                        Point p1, p2;
                        // Each line starts at the left edge of the view, clipped to -180.
                        p1 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                        new PointF((float)Math.Max(MapArea.Left, -180), realLat), MainProperties.ShowCoordsForPixelMode);
                        PointF dest;
                        if (ops.MinutesGridOptions.PaintGrid)
                        {
                            dest = new PointF((float)Math.Min(MapArea.Right, 180), realLat);
                        }
                        else
                        {
                            // The tick is 1% of the view width long.
                            double prop = ((MapArea.Right - MapArea.Left) / 100);
                            double iLong = MapArea.Left + prop;
                            dest = new PointF((float)iLong, realLat);
                        }
                        p2 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                        dest, MainProperties.ShowCoordsForPixelMode);
                        G.DrawLine(gridpen, p1, p2);
                    }

                    offset = (-minLon) % ops.MinutesGridOptions.Step; //offset to make line coincide with any line main grid line
                    for (int iLong = minLon + offset; iLong <= maxLon; iLong += ops.MinutesGridOptions.Step)
                    {
                        float realLong = CoordsUtils.LinearMinuteToCoordF(iLong, CoordType.Longitude);
                        Point p1, p2;
                        p1 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                        new PointF(realLong, (float)Math.Max(MapArea.Down, -90)), MainProperties.ShowCoordsForPixelMode);
                        PointF dest;
                        if (ops.MinutesGridOptions.PaintGrid)
                        {
                            dest = new PointF(realLong, (float)Math.Min(MapArea.Up, 90));
                        }
                        else
                        {
                            double prop = ((MapArea.Up - MapArea.Down) / 100);
                            double iLat = MapArea.Down + prop;
                            dest = new PointF(realLong, (float)iLat);
                        }
                        p2 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                        dest, MainProperties.ShowCoordsForPixelMode);
                        G.DrawLine(gridpen, p1, p2);
                    }
                }
            }

            //Paint degrees grids
            if (ops.DegreesGridOptions.PaintGrid || ops.DegreesGridOptions.PaintScale)
            {
                int maxLat, minLat, minLon, maxLon;
                // Whole degrees inside the view, clamped to the globe's range.
                minLat = (int)Math.Max(Math.Ceiling(MapArea.Down), -90);
                minLon = (int)Math.Max(Math.Ceiling(MapArea.Left), -180);
                maxLat = (int)Math.Min(Math.Floor(MapArea.Up), 90);
                maxLon = (int)Math.Min(Math.Floor(MapArea.Right), 180);


                Pen gridpen = new Pen(ops.DegreesGridOptions.LineColor, ops.DegreesGridOptions.LineWidth);

                // Degrees can be negative, so the offset can push the start up as well as down:
                // minLat -7 with step 5 gives 7 % 5 = 2 and a first line at -5, while minLat 7
                // gives a first line at 5.
                int offset = (-minLat) % ops.DegreesGridOptions.Step; //offset to make line coincide with any line main grid line
                for (int iLat = minLat + offset; iLat <= maxLat; iLat += ops.DegreesGridOptions.Step)
                {
                    Point p1, p2;
                    p1 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                    new PointF((float)Math.Max(MapArea.Left, -180), iLat), MainProperties.ShowCoordsForPixelMode);
                    PointF dest;
                    if (ops.DegreesGridOptions.PaintGrid)
                    {
                        dest = new PointF((float)Math.Min(MapArea.Right, 180), iLat);
                    }
                    else
                    {
                        double prop = ((MapArea.Right - MapArea.Left) / 100);
                        double iLong = MapArea.Left + prop;
                        dest = new PointF((float)iLong, (float)iLat);
                    }
                        p2 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                        dest, MainProperties.ShowCoordsForPixelMode);
                    G.DrawLine(gridpen, p1, p2);
                }

                offset = (-minLon) % ops.DegreesGridOptions.Step; //offset to make line coincide with any line main grid line
                for (int iLon = minLon + offset; iLon <= maxLon; iLon += ops.DegreesGridOptions.Step)
                {
                    Point p1, p2;
                    p1 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                    new PointF(iLon, (float)Math.Max(MapArea.Down, -90)), MainProperties.ShowCoordsForPixelMode);
                    PointF dest;
                    if (ops.DegreesGridOptions.PaintGrid)
                    {
                        dest = new PointF(iLon, (float)Math.Min(MapArea.Up, 90));
                    }
                    else
                    {
                        double prop = ((MapArea.Up - MapArea.Down) / 100);
                        double iLat = MapArea.Down + prop;
                        dest = new PointF(iLon, (float)iLat);
                    }
                    p2 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                        dest, MainProperties.ShowCoordsForPixelMode);
                    G.DrawLine(gridpen, p1, p2);
                }
            }
        }

        public static Font ScaleFont(Font font, int ImageWidth)
        {
            // New font of the same family, sized for an image ImageWidth pixels wide; the style is
            // not carried over.
            return new Font(font.FontFamily, ScaleFontSize(font, ImageWidth));
        }

        public static float ScaleFontSize(Font font, Bitmap mapImage)
        {
            return ScaleFontSize(font, mapImage.Width);
        }

        public static float ScaleFontSize(Font font, int ImageWidth)
        {
            return ScaleFontSize(font.Size, ImageWidth);
        }

        /// <summary>
        /// Font sizes are set for an image 2048 pixels wide, so a 10-point font on a 1024-pixel
        /// image becomes 10 * 1024/2048 = 5.
        /// </summary>
        public static float ScaleFontSize(float fontSize, int ImageWidth)
        {
            //Scale font to image resolution
            float nscale = (float)(fontSize * (ImageWidth / 2048.0));
            return nscale;
        }

        public Bitmap AddGridAndScale(Bitmap mapImage, MapGridPaintOptions ops, out bool MinutesGridDeactivated, out SizeF margen)
        {
            // Returns a new bitmap: the map framed inside a white margin wide enough for
            // coordinate labels, with the grid on the map and degree and minute labels in the left
            // and bottom margins. PaintGrid also draws the grid into the input image itself.
            CoordsRectangle MapArea = new CoordsRectangle(XuGL.OrthogonalLeftClippingPlane, XuGL.OrthogonalRightClippingPlane,
                                                          XuGL.OrthogonalUpClippingPlane, XuGL.OrthogonalDownClippingPlane);	
            Graphics G = System.Drawing.Graphics.FromImage(mapImage);
            PaintGrid(G, ops, out MinutesGridDeactivated);
            //Scale font to image resolution
            Font f = ops.DegreesGridOptions.ScaleFont;
            // The margin is sized with the larger of the degrees font and, when minute labels are
            // on, the minutes font.
            if (ops.MinutesGridOptions.PaintScale && ops.MinutesGridOptions.ScaleFont.Size > f.Size) 
                f = ops.MinutesGridOptions.ScaleFont;
            var nScale = ScaleFontSize(f, mapImage);
            f = new Font(f.FontFamily, nScale);
            // The margin fits the widest expected label, " -360° ", in the scaled font, and is
            // added on both sides of each axis.
            margen = G.MeasureString(" -360° ", f);

            Bitmap ret = new Bitmap((int)(mapImage.Width + margen.Width * 2), (int)(mapImage.Height + margen.Height * 2));
            G = Graphics.FromImage(ret);
            SolidBrush whiteBrush = new SolidBrush(Color.White);
            G.FillRectangle(whiteBrush, 0, 0, ret.Width, ret.Height); //to fill the head space with white color for antialiasing
            // The map is drawn offset by one margin in each direction, and pixel positions from
            // ConvertMapCoords2ScreenCoords are shifted by the same margin below.
            G.DrawImage(mapImage, (int)margen.Width, margen.Height, mapImage.Width, mapImage.Height);

            //Paint degrees scale
            int maxLat, minLat, minLon, maxLon;
            minLat = (int)Math.Max(Math.Ceiling(MapArea.Down), -90);
            minLon = (int)Math.Max(Math.Ceiling(MapArea.Left), -180);
            maxLat = (int)Math.Min(Math.Floor(MapArea.Up), 90);
            maxLon = (int)Math.Min(Math.Floor(MapArea.Right), 180);

            
            // The frame corners are the visible area clamped to the globe, so a view reaching past
            // -180..180 or -90..90 is framed only around the part of the map that exists.
            Point UpLeftPixel = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                           new PointF((float)Math.Max(MapArea.Left, -180), (float)Math.Min(MapArea.Up, 90)),  MainProperties.ShowCoordsForPixelMode);
            Point BottomRightPixel = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                           new PointF((float)Math.Min(MapArea.Right, 180), (float)Math.Max(MapArea.Down, -90)),  MainProperties.ShowCoordsForPixelMode);

            UpLeftPixel.X = (int)(UpLeftPixel.X + margen.Width);
            BottomRightPixel.X = (int)(BottomRightPixel.X + margen.Width);
            UpLeftPixel.Y = (int)(UpLeftPixel.Y + margen.Height);
            BottomRightPixel.Y = (int)(BottomRightPixel.Y + margen.Height);

            G.DrawRectangle(new Pen(Brushes.Black), UpLeftPixel.X, UpLeftPixel.Y, (BottomRightPixel.X - UpLeftPixel.X), (BottomRightPixel.Y - UpLeftPixel.Y));            

            int offset = 0; //offset to make line coincide with any line main grid line
            Brush b1 = new SolidBrush(ops.DegreesGridOptions.ScaleColor);
            // Degree values already labelled, used to keep minute labels off the same lines.
            List<double> paintedLats = new List<double>();
            List<double> paintedLons = new List<double>();            
            nScale = ScaleFontSize(ops.DegreesGridOptions.ScaleFont, mapImage);
            f = new Font(ops.DegreesGridOptions.ScaleFont.FontFamily,nScale);
            
            if (ops.DegreesGridOptions.PaintScale)
            {
                offset = (-minLat) % ops.DegreesGridOptions.Step;
                for (int iLat = minLat + offset; iLat <= maxLat; iLat += ops.DegreesGridOptions.Step)
                {
                    Point p = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                         new PointF((float)Math.Max(MapArea.Left, -180), iLat), MainProperties.ShowCoordsForPixelMode);

                    // Latitude labels sit in the left margin, right-aligned against the map edge
                    // and moved down by half a margin height.
                    p.Y = p.Y + (int)(margen.Height) / 2;
                    string number = iLat.ToString() + "°";
                    p.X = (int)(p.X + margen.Width) - (int)G.MeasureString(number, f).Width;
                    G.DrawString(number, f, b1, p);
                    paintedLats.Add(iLat);
                }

                offset = (-minLon) % ops.DegreesGridOptions.Step; //offset to make line coincide with any line main grid line
                for (int iLon = minLon + offset; iLon <= maxLon; iLon += ops.DegreesGridOptions.Step)
                {
                    Point p = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                         new PointF(iLon, (float)Math.Max(MapArea.Down, -90)), MainProperties.ShowCoordsForPixelMode);
                    // Longitude labels sit below the map, two pixels into the bottom margin and
                    // centred on their line.
                    p.Y = p.Y + (int)(margen.Height) + 2;
                    string number = iLon.ToString() + "°";
                    p.X = p.X + (int)(margen.Width) - (int)G.MeasureString(number, f).Width / 2;
                    G.DrawString(number, f, b1, p);
                    paintedLons.Add(iLon);
                }
            }

            if (ops.MinutesGridOptions.PaintScale)
            {
                // Minute labels follow the minutes grid and are skipped when that grid was too
                // dense to draw.
                if (!MinutesGridDeactivated)
                {
                    nScale = ScaleFontSize(ops.MinutesGridOptions.ScaleFont, mapImage);
                    f = new Font(f.FontFamily, nScale);
                    b1 = new SolidBrush(ops.MinutesGridOptions.ScaleColor);
                    minLat = (int)Math.Max(Math.Ceiling((double)CoordsUtils.CoordToLinearMinute(MapArea.Down, CoordType.Latitude)), 0);
                    minLon = (int)Math.Max(Math.Ceiling((double)CoordsUtils.CoordToLinearMinute(MapArea.Left, CoordType.Longitude)), 0);
                    maxLat = (int)Math.Min(Math.Floor((double)CoordsUtils.CoordToLinearMinute(MapArea.Up, CoordType.Latitude)), 10800);
                    maxLon = (int)Math.Min(Math.Floor((double)CoordsUtils.CoordToLinearMinute(MapArea.Right, CoordType.Longitude)), 21600);

                    offset = (0 - minLat) % ops.MinutesGridOptions.Step; //offset to make line coincide with any line main grid line
                    for (int iLat = minLat + offset; iLat <= maxLat; iLat += ops.MinutesGridOptions.Step)
                    {
                        float realLat = CoordsUtils.LinearMinuteToCoordF(iLat, CoordType.Latitude);
                        // Skips lines already labelled in degrees and the first line of the loop.
                        // A minute line at exactly 30 degrees rounds to 30, is found in
                        // paintedLats and gets no minute label.
                        if (!paintedLats.Contains(Math.Round(realLat, 2)) && !(iLat == minLat + offset))
                        {

                            Point p = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                                 new PointF((float)Math.Max(MapArea.Left, -180), realLat), MainProperties.ShowCoordsForPixelMode);

                            // The label shows only the minutes within the degree: linear minute
                            // 1835 gives 1835 % 60 = 35'.
                            int minutes = (iLat) % 60;
                            string number = minutes.ToString() + "'";
                            p.Y = p.Y + (int)(margen.Height) / 2;
                            p.X = p.X + (int)(margen.Width) - (int)G.MeasureString(number, f).Width;
                            G.DrawString(number, f, b1, p);
                        }

                    }

                    offset = (0 - minLon) % ops.MinutesGridOptions.Step; //offset to make line coincide with any line main grid line
                    for (int iLon = minLon + offset; iLon <= maxLon; iLon += ops.MinutesGridOptions.Step)
                    {
                        float realLon = CoordsUtils.LinearMinuteToCoordF(iLon, CoordType.Longitude);

                        if (!paintedLons.Contains(Math.Round(realLon, 2)) && !(iLon == minLon + offset))
                        {
                            Point p = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                                 new PointF(realLon, (float)Math.Max(MapArea.Down, -90)), MainProperties.ShowCoordsForPixelMode);
                            int minutes = (iLon) % 60;

                            p.Y = p.Y + (int)(margen.Height) + 2;
                            string number = minutes.ToString() + "'";
                            p.X = p.X + (int)(margen.Width) - (int)G.MeasureString(number, f).Width / 2;
                            G.DrawString(number, f, b1, p);
                        }
                    }
                }
            }
            return ret;
        }

        public void AddArrowsToMap(Graphics g, IEnumerable<MapOperationReg> arrows)
        {
            // Draws each arrow from its first point to its second, with a triangular cap at the
            // second, when either end lies in the view; any further points in UserSeleccion are
            // ignored.
            CoordsRectangle MapArea = new CoordsRectangle(XuGL.OrthogonalLeftClippingPlane, XuGL.OrthogonalRightClippingPlane,
                                                          XuGL.OrthogonalUpClippingPlane, XuGL.OrthogonalDownClippingPlane);            
            foreach (MapOperationReg op in arrows)
            {
                PointF pF = op.UserSeleccion[0];
                PointF pF2 = op.UserSeleccion[1];
                
                if (MapArea.Contains(pF) || MapArea.Contains(pF2))
                {
                    Point tmp = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                    pF, MainProperties.ShowCoordsForPixelMode);
                    Point tmp2 = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                    pF2, MainProperties.ShowCoordsForPixelMode);                    

                    GraphicsPath capPath = new GraphicsPath();
                    // Builds a triangular cap with its tip at the end of the line.
                    capPath.AddPolygon(new Point[] { new Point(0, 0),  new Point( -3, -3), new Point( 3, -3) }); 
                    CustomLineCap capArrow = new CustomLineCap(capPath, null);
                    capArrow.SetStrokeCaps(LineCap.Round, LineCap.Round);
                    
                    // The arrow colour comes from the properties, and the pen is 4 pixels wide.
                    Pen p = new Pen(mapProperties.ColorArrayPolygonType[PolygonType.Arrow]);
                    p.CustomEndCap = capArrow;
                    p.Width = 4;
                    g.DrawLine(p, tmp, tmp2);
                }
            }
        }

        public void AddArrowsToMap(Graphics g, MapMacroOperationList operationList)
        {
            // Nothing is drawn when arrows are hidden, and deleted arrows are left out.
            if (!MainProperties.ShowPolygonTypeArray[PolygonType.Arrow]) return;
            var arrows = from arrow in operationList.getList()
                         where OperationType.Arrow == arrow.OperationType && !arrow.Deleted
                         select arrow;

            AddArrowsToMap(g, arrows);            
        }

        public void AddPlaceMarksToMap(Graphics g, IEnumerable<MapOperationReg> placemarks)
        {
            // The marker image is read on every call from the resource ModestRLib.placeMark.png in
            // the assembly containing this type.
            Image img = Image.FromStream(
                            Assembly.GetAssembly(this.GetType()).GetManifestResourceStream("ModestRLib.placeMark.png"));
            CoordsRectangle MapArea = new CoordsRectangle(XuGL.OrthogonalLeftClippingPlane, XuGL.OrthogonalRightClippingPlane,
                                                          XuGL.OrthogonalUpClippingPlane, XuGL.OrthogonalDownClippingPlane);

            foreach (MapOperationReg op  in placemarks)
            {
                foreach (PointF pF in op.UserSeleccion)
                {
                    if (MapArea.Contains(pF))
                    {
                        // Pixels of exactly the OldColor colour are swapped for the operation's
                        // colour, so one image serves every marker colour.
                        var imgParams = new ImageAttributes();
                        var colorMap = new ColorMap[1];
                        colorMap[0] = new ColorMap();
                        colorMap[0].OldColor = Color.FromArgb(55, 200, 55);
                        colorMap[0].NewColor = Color.FromArgb(op.Color);
                        imgParams.SetRemapTable(colorMap);

                        float realSize = 4500000f / xuUserControl1.Width; //approx real size in pixels
                        Point tmp = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                        pF, MainProperties.ShowCoordsForPixelMode);
                        // The marker shrinks as the control widens. With a 900-pixel control
                        // realSize is 4500000/900 = 5000, so a 32-pixel image at Size 1000 is
                        // drawn 32*1000/5000 = 6 pixels wide.
                        int width = (int)(img.Width * op.Size / realSize), height = (int)(img.Height * op.Size / realSize);

                        // The image is drawn with its bottom centre on the point.
                        g.DrawImage(
                           img,
                           new Rectangle(tmp.X - width / 2, tmp.Y - height, width, height),
                           0, 0, img.Width, img.Height,
                           GraphicsUnit.Pixel, imgParams);
                    }

                }
            }
        }

        public void AddPlaceMarksToMap(Graphics g, MapMacroOperationList operationList)
        {
            // Nothing is drawn when points are hidden, and deleted marks are left out.
            if (!MainProperties.ShowPolygonTypeArray[PolygonType.Point]) return;
            var placemarks = from placemark in operationList.getList()
                             where OperationType.Point == placemark.OperationType && !placemark.Deleted
                             select placemark;

            AddPlaceMarksToMap(g, placemarks);
        }

        public void AddTextToMap(Graphics g, IEnumerable<MapTextAddReg> textOps)
        {
            CoordsRectangle MapArea = new CoordsRectangle(XuGL.OrthogonalLeftClippingPlane, XuGL.OrthogonalRightClippingPlane,
                                                          XuGL.OrthogonalUpClippingPlane, XuGL.OrthogonalDownClippingPlane);

            foreach (MapTextAddReg op in textOps)
            {
                // Text with no anchor point is skipped; only the first point is used.
                if (op.UserSeleccion != null && op.UserSeleccion.Count > 0)
                {
                    PointF pF = op.UserSeleccion[0];
                    if (MapArea.Contains(pF))
                    {
                        float realSize = 1100f / xuUserControl1.Width; //approx real size in pixels
                        PointF tmpF = (PointF)GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                        pF, MainProperties.ShowCoordsForPixelMode);
                        Brush b1 = new SolidBrush(Color.FromArgb(255, Color.FromArgb(op.Color)));
                        // The font size is op.Size divided by realSize, which is 1100 over the
                        // control width: at 1100 pixels the size equals op.Size, and at 550 pixels
                        // it is half of it.
                        Font f = new Font(op.FontSettings.FontFamily, op.Size / realSize, op.FontSettings.Style);
                        SizeF size = g.MeasureString(op.Text, f);
                        // The text is drawn above the anchor, with its bottom edge at the point.
                        tmpF.Y = tmpF.Y - size.Height;
                        g.DrawString(op.Text, f, b1, tmpF);
                    }
                }
            }
        }

        public void AddTextToMap(Graphics g, MapMacroOperationList operationList)
        {
            // Nothing is drawn when text is hidden, and deleted text is left out.
            if (!MainProperties.ShowPolygonTypeArray[PolygonType.Text]) return;
            var textOps = from textOp in operationList.getList()
                             where OperationType.Text == textOp.OperationType && !textOp.Deleted
                             select textOp as MapTextAddReg;

            AddTextToMap(g, textOps);
        }
        #endregion

		#region Samples methods

        private int GetSamplesTransparency()
        {
            // Converts the percentage in the properties to an alpha value.
            return ColorUtils.GetAlphaTransparencyFromPercent(MainProperties.SamplesTransparency);
        }

        public float MapSampleSize(int SampleMarkerSize)
        {
            // Radius in pixels for a marker size: with a 1300-pixel control realSize is 26000/1300
            // = 20, so size 100 gives a radius of 5.
            float realSize = 26000f / this.xuUserControl1.Width; //approx real size in pixels
            float ret = SampleMarkerSize / realSize; //converting MapOp marker size to final sample marker size
            return ret;
        }

        private void AddSamplesToMap(Graphics g, IEnumerable<MapFillSampleOperation> samples, int transparency, Color Fillcolor)
        {
            //The Pen color will be   a 15% darker than Fillcolor
            float difFactor = 0.85f;
            Color Pencolor = Color.FromArgb(Fillcolor.A, (int)(Fillcolor.R * difFactor), (int)(Fillcolor.G * difFactor), (int)(Fillcolor.B * difFactor));
            
            // The fill uses the given alpha; the outline keeps the fill colour's own alpha.
            Brush b1 = new SolidBrush(Color.FromArgb(transparency, Fillcolor));
            Pen p1 = new Pen(Pencolor);

            CoordsRectangle MapArea = new CoordsRectangle(XuGL.OrthogonalLeftClippingPlane, XuGL.OrthogonalRightClippingPlane,
                                                          XuGL.OrthogonalUpClippingPlane, XuGL.OrthogonalDownClippingPlane);
            
            foreach (MapFillSampleOperation op in samples)
            {
                if (MapArea.Contains(op.PointSampleF))
                {                    
                    Point tmpF = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL,
                                                                            op.PointSampleF, MainProperties.ShowCoordsForPixelMode);                    
                    float markerSize = MapSampleSize(op.MarkerSize);
                    // FillPie over 0 to 360 degrees fills the whole circle of radius markerSize
                    // centred on the point.
                    g.FillPie(b1, tmpF.X - markerSize, tmpF.Y - markerSize, markerSize * 2, markerSize * 2, 0, 360);
                    g.DrawEllipse(p1, tmpF.X - markerSize, tmpF.Y - markerSize, markerSize * 2, markerSize * 2);
                }
            }
        }
        
        public void AddSamplesToMap(Graphics g, IEnumerable<MapFillSampleOperation> samplesList, Color ColorCorrectSample, Color ColorManuallyCorrectSample, Color ColorErrorSample, Color ColorManuallyIncorrectSample, int SamplesTransparency)
        {
            // A null list draws nothing. Four groups are drawn with their own colours, valid
            // samples before invalid ones, and each group only when its kind is shown.
            if (samplesList == null)
                return;
            
            if (MainProperties.ShowValidSamples)
            {
                var op = from x in samplesList
                         where !x.Deleted && x.IsValid && !x.ManuallySet
                         select x;
                AddSamplesToMap(g, op, SamplesTransparency, ColorCorrectSample);

                var op2 = from x in samplesList
                          where x.OperationType == OperationType.AddSample && !x.Deleted && x.IsValid && x.ManuallySet
                          select x;
                AddSamplesToMap(g, op2, SamplesTransparency, ColorManuallyCorrectSample);

            }

            if (MainProperties.ShowInvalidSamples)
            {
                var op = from x in samplesList
                         where !x.Deleted && !x.IsValid && !x.ManuallySet
                         select x;
                AddSamplesToMap(g, op, SamplesTransparency, ColorErrorSample);

                var op2 = from x in samplesList
                          where !x.Deleted && !x.IsValid && x.ManuallySet
                          select x;
                AddSamplesToMap(g, op2, SamplesTransparency, ColorManuallyIncorrectSample);

            }
        }

        public void AddSamplesToMap(Graphics g, MapMacroOperationList operationList)
        {
            // Returns early when the list has no samples or both sample kinds are hidden.
            if (!operationList.ContainsSamples(false) || (!MainProperties.ShowValidSamples && !MainProperties.ShowInvalidSamples))
                return;

            var samplesList = from sample in operationList.getList()
                              where OperationType.AddSample == sample.OperationType
                              select sample as MapFillSampleOperation;

            AddSamplesToMap(g, samplesList, MainProperties.ColorCorrectSample, MainProperties.ColorManuallyCorrectSample, MainProperties.ColorErrorSample, MainProperties.ColorManuallyIncorrectSample, GetSamplesTransparency());
        }

        private void AddSamplesToMap(Graphics g, CustomizableMapMacroOpCollection operationListSet)
        {
            if (!operationListSet.ContainsSamples(false) || (!MainProperties.ShowValidSamples && !MainProperties.ShowInvalidSamples))
                return;
            // Each visible list is drawn with the colours and transparency from its own
            // properties.
            foreach (var operationList in operationListSet.Where(m => m.Visible))
            {
                var samplesList = from sample in operationList.getList()
                                  where OperationType.AddSample == sample.OperationType
                                  select sample as MapFillSampleOperation;

                AddSamplesToMap(g, samplesList, operationList.CustomProperties.ColorCorrectSample, operationList.CustomProperties.ColorManuallyCorrectSample, operationList.CustomProperties.ColorErrorSample, operationList.CustomProperties.ColorManuallyIncorrectSample, operationList.CustomProperties.GetSampleAlphaTransparency());
            }
        }

        public void AddSamplesToMap(Graphics g, IEnumerable<MapFillSampleOperation> samplesList)
        {
            AddSamplesToMap(g, samplesList, MainProperties.ColorCorrectSample, MainProperties.ColorManuallyCorrectSample, MainProperties.ColorErrorSample, MainProperties.ColorManuallyIncorrectSample, GetSamplesTransparency());            
        }

        public void MarkSampleIntoMap(Graphics g, MapFillSampleOperation sample, int OverSampletransparency, Color OversampleFillcolor, int Markerstransparency, Color MarkersFillcolor)
        {
            //Add the outbound circle
            Brush b1 = new SolidBrush(Color.FromArgb(OverSampletransparency, OversampleFillcolor));
            // Highlights one sample with a circle 10% larger than its marker, outlined by a
            // 3-pixel pen, and four 10-pixel squares just outside the corners of the square
            // inscribed in the marker circle.
            Pen p2 = new Pen(Color.FromArgb(OverSampletransparency, OversampleFillcolor), 3);
            Point tmp = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, XuGL, sample.PointSampleF, MainProperties.ShowCoordsForPixelMode);
            float realSize = MapSampleSize(sample.MarkerSize) * 1.1f;
            g.FillPie(b1, tmp.X - realSize, tmp.Y - realSize, realSize * 2, realSize * 2, 0, 360);
            g.DrawEllipse(p2, tmp.X - realSize, tmp.Y - realSize, realSize * 2, realSize * 2);

            //Add the internal circle
            int w1 = 10;
            // cos 45° times the radius is half the side of that inscribed square: a radius of 20
            // pixels gives about 14.1.
            realSize = MapSampleSize(sample.MarkerSize) * (float)(Math.Cos(Math.PI / 4));
            b1 = new SolidBrush(Color.FromArgb(Markerstransparency, MarkersFillcolor));
            // Each square extends outward from its corner, so the four squares frame the marker
            // without covering it.
            g.FillRectangle(b1, tmp.X - realSize - w1, tmp.Y - realSize - w1, w1, w1);
            g.FillRectangle(b1, tmp.X - realSize - w1, tmp.Y + realSize, w1, w1);
            g.FillRectangle(b1, tmp.X + realSize, tmp.Y - realSize - w1, w1, w1);
            g.FillRectangle(b1, tmp.X + realSize, tmp.Y + realSize, w1, w1);
        }
        #endregion
        #endregion

        #endregion


        #region GPolygonToGOb3DTask private Class
        /// <summary>
        /// Runs polygon tessellation on a separate thread with a time limit scaled to the number of
        /// points, so a shape that does not finish can be abandoned.
        /// </summary>
        private class GPolygonToGOb3DTask
        {
            GPolygon GPg;
            GeoObject3D GOb3D;
            /// <summary>
            /// Set by the worker when it finishes, whether it succeeded or failed.
            /// </summary>
            AutoResetEvent taskEnded;
            /// <summary>
            /// Set by the worker when tessellation threw.
            /// </summary>
            bool failed;

            public GPolygonToGOb3DTask(GPolygon GPg)
            {
                this.GPg = GPg;               
            }

            public GeoObject3D Run()
            {
                failed = false;
                taskEnded = new AutoResetEvent(false);                
                Thread runT = new Thread(runTask);
                runT.Start();
                // The wait in milliseconds is the point count times the wait factor: 500 points
                // with a factor of 80 allow 40 seconds.
                int waitpt = GPg.AllPoints.Length * getWaitFactor();
                bool success = false;
                do
                {
                    // On the first timeout in the process, both the factor and the current wait
                    // are tripled and the wait repeats. The factor and the flag are static, so
                    // every later timeout in any instance aborts the worker and returns null.
                    if (!taskEnded.WaitOne(waitpt))
                    {
                        if (primerFallo)
                        {
                            waitfactor *= 3;
                            waitpt *= 3;
                            primerFallo = false;
                        }
                        else
                        {
                            success = true;
                            runT.Abort();
                            return null;
                        }
                    }
                    else
                    {
                        success = true;
                    }
                } while (!success);
                // A worker that threw makes Run throw, which lets callers catch it and try simpler
                // shapes.
                if (failed)
                    throw new Exception("Cannot tesselate shape");
                return GOb3D;
            }


            private void runTask()
            {
                try
                {
                    // Tessellates with the odd winding rule; the remaining flags are passed
                    // straight to ToGeoObject3D_2.
                    GOb3D = GPg.ToGeoObject3D_2(WindingRule.Odd, true, true, false, false);
                    taskEnded.Set();
                }
                catch
                {
                    failed = true;
                    taskEnded.Set();
                }
            }
            /// <summary>
            /// Cached for the whole process; -1 means the factor has not been computed yet.
            /// </summary>
            static private int waitfactor = -1;
            /// <summary>
            /// True until the first timeout anywhere in the process.
            /// </summary>
            static private bool primerFallo = true;
            static private int getWaitFactor()
            {
                // Computed once: 180000 divided by GlobalVarClass.CPUClockSpeed, kept within
                // 80..500, or 100 when the speed is -1. A speed of 3000 gives 60, which is raised
                // to 80; a speed of 200 gives 900, which is lowered to 500.
                if (waitfactor > 0)
                    return waitfactor;
                long CPUClockSpeed = GlobalVarClass.CPUClockSpeed;
                if (CPUClockSpeed != -1)
                {
                    waitfactor = (int)(180000 / CPUClockSpeed);
                    waitfactor = Math.Max(waitfactor, 80);
                    waitfactor = Math.Min(waitfactor, 500);
                }
                else
                {
                    waitfactor = 100;
                }
                return waitfactor;
            }
        }
        #endregion
    }

	#endregion

	#endregion
}
