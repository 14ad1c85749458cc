/*
 * Converts habitat selection polygons and sample points into a sparse matrix of occupied
 * one-minute cells, kept per selection type, and sums the habitat area those cells hold according
 * to the areas cache. Polygons are grouped by selection type and painted tile by tile into red
 * bitmaps, either through the shared GL raster window or with GDI+ paths. Each bitmap row is then
 * scanned into runs of red cells whose minute holds the matching habitat, and afterwards the
 * polygon outlines are traced cell by cell so that edge cells are also counted. Samples are added
 * after the polygons, auto-validated ones before manually validated ones, and a cell already
 * occupied for a selection type never adds its area twice. RasterizeMap picks the GL or GDI+ path
 * and falls back to GDI+ when the GL run fails. A caller-owned cancel flag is polled throughout;
 * once it is set, work stops early and whatever was already added stays in the outputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using ModestRLib.Geometry;
using System.Threading.Tasks;
using System.Threading;
using ModestRLib;
using System.Runtime.InteropServices;



namespace TorleNo
{
    /// <summary>
    /// Holds the operation list, the map properties and the areas cache used by the rasterization
    /// runs. The two whole-map runs reset the error message and the cancel state before they start.
    /// </summary>
    public class GDIRasterizer
    {
        /// <summary>
        /// One pixel per minute of arc. Sixty pixels span a degree, so every bitmap pixel maps to
        /// exactly one matrix cell, and the row scan relies on this when it adds pixel x and y to
        /// the minute offsets.
        /// </summary>
        private const int PixelsPerDegree = 60;
        /// <summary>
        /// Upper bound on the tile side in degrees. The constructor cuts it to 15 in a 32-bit
        /// process. Example: 60 degrees at 60 px is 3600 px per side, while 15 degrees is 900 px.
        /// </summary>
        private int MaxDegreesWidth = 60;
        /// <summary>
        /// Tile side in use. OptimizeDegreesWidth sets it in the GL paths; the GDI+ paths read
        /// whatever value it last held, which is 60 on a new instance.
        /// </summary>
        private int degreesWidth = 60;
        /// <summary>
        /// Static, so every instance shares it. It is only reached through getgLRasterWindow.
        /// </summary>
        private static GLRasterWindow interngLRasterWindow = null;
        /// <summary>
        /// Returns the shared GL window. A new one is built from mapProperties.OGR2OGRPath when
        /// none exists or when the caller runs on a thread other than the window's owner.
        /// mapProperties must already be set, which the public constructors do.
        /// </summary>
        private GLRasterWindow getgLRasterWindow()
        {
            // esto se hace para evitar una asignación en un thread diferente al anterior
            // puedo asegurarme de si el thread que pregunta es diferente al que hizo la asignación
            // y en ese caso forzar la reasignación
            if ((interngLRasterWindow == null) || (interngLRasterWindow.OwnerThread != Thread.CurrentThread))
                interngLRasterWindow = new GLRasterWindow(mapProperties.OGR2OGRPath);
            return interngLRasterWindow;

        }




        /// <summary>
        /// Source of the selection operations, the samples and the vertex count. It is null after
        /// the constructor without it: the sample steps then return at once, but the whole-map runs
        /// and GroupSelectionsByHabitat read it directly.
        /// </summary>
        private MapMacroOperationList mapMacroOperations = null;
        private MapProperties mapProperties = null;
        /// <summary>
        /// Per-minute habitat area lookup. The constructor obtains it from AreasDBCache and the
        /// finalizer gives it back.
        /// </summary>
        private AreasDBCache areasDBCache = null;
        /// <summary>
        /// Fill colour for painted polygons, and also the exact RGB value the row scan treats as
        /// presence. Any other pixel value counts as absent.
        /// </summary>
        Color PresenceColor = Color.Red;
        Color PresenceColor2 = Color.Green;

        Color PresenceColorIntersect = Color.Gray;
        



        /// <summary>
        /// Caller-owned cancel flag. Nearly every loop here polls its Cancel property and returns
        /// early when it is set.
        /// </summary>
        private TaskUtils.ExternCancelation ExternCancelProcess;

        /// <summary>
        /// Message of the last exception caught by a whole-map run. It is reset to empty at the
        /// start of each run.
        /// </summary>
        private String Errmessage;
        /// <summary>
        /// Volatile because AddPolygonToRaster and AddPerimeterToRaster may set it from
        /// Parallel.ForEach workers.
        /// </summary>
        private volatile bool _Canceled = false;

        /// <summary>
        /// Common start of both public constructors. It runs before their bodies, so it reads the
        /// mapProperties argument directly; the field is not assigned yet.
        /// </summary>
        private GDIRasterizer(MapProperties mapProperties)
        {
            // In a 32-bit process, tiles are limited to 15 degrees a side.
            if (!Environment.Is64BitProcess)
                MaxDegreesWidth = 15;
            // Paired with ReleaseAreasDBCache in the finalizer, which makes one release per
            // constructed instance.
            areasDBCache = AreasDBCache.GetAreasDBCache(mapProperties);
        }


        /// <summary>
        /// Constructor for whole-map runs that read selections and samples from the operation list.
        /// </summary>
        public GDIRasterizer(MapMacroOperationList mapMacroOperations, MapProperties mapProperties, ref TaskUtils.ExternCancelation ExternCancelProcess)
            : this(mapProperties) // this... begin by calling private constructor GDIRasterizer(MapProperties mapProperties) !!
        {
            this.mapMacroOperations = mapMacroOperations;
            this.mapProperties = mapProperties;
            this.ExternCancelProcess = ExternCancelProcess;
        }

        /// <summary>
        /// Without an operation list, only the methods that take polygons as arguments have what
        /// they need. The sample steps return immediately because mapMacroOperations is null.
        /// </summary>
        public GDIRasterizer(MapProperties mapProperties, ref TaskUtils.ExternCancelation ExternCancelProcess)
            : this(mapProperties) // this... begin by calling private constructor GDIRasterizer(MapProperties mapProperties) !!
        {
            mapMacroOperations = null;
            this.mapProperties = mapProperties;
            this.ExternCancelProcess = ExternCancelProcess;
        }



        /// <summary>
        /// Runs on the finalizer thread when the garbage collector reclaims the instance, giving
        /// back the cache obtained in the constructor.
        /// </summary>
        ~GDIRasterizer()
        {
            AreasDBCache.ReleaseAreasDBCache();
        }

        /// <summary>
        /// Empty after a successful whole-map run; otherwise holds the message of the exception
        /// that ended the run.
        /// </summary>
        public string ErrMessage
        {
            get { return Errmessage; }
        }


        /// <summary>
        /// True when a whole-map run or a polygon trace stopped because the external flag was set.
        /// </summary>
        public bool Canceled
        {
            get { return _Canceled; }
        }


        /// <summary>
        /// Picks the tile side in degrees so that a tile fits both the polygon bounds and the
        /// viewport limit. Example: bounds of 100 by 40 degrees in a 64-bit process give
        /// ceil(100)=100, which is capped to 60; 60*60=3600 is within 4096, so the result is 60.
        /// With a 2048 limit the result would be 2048/60=34.
        /// </summary>
        private int OptimizeDegreesWidth(CoordsRectangle mapBounds)
        {
            int MaxDimension = 4096;
            int result;
            try
            {
                // The larger of the two reported viewport dimensions becomes the pixel limit for a
                // tile side.
                int[] MaxDims = GeometryUtils.GetMaxViewPortDimensions();
                MaxDimension = Math.Max(MaxDims[0], MaxDims[1]);
            }
            catch
            { } // nothing, let MaxDimension = 4096;

            // Uses the larger side of the bounds, rounded up to whole degrees.
            result = (int)Math.Ceiling(mapBounds.Width > mapBounds.Height ? mapBounds.Width : mapBounds.Height);
            if (result> MaxDegreesWidth)
            {
                degreesWidth= MaxDegreesWidth;
            }                
            else
            {
                degreesWidth= result;
            }                


            // Shrinks the tile when its pixel size would exceed the viewport limit. Integer
            // division rounds down, so the tile always fits.
            if ((degreesWidth* PixelsPerDegree) > MaxDimension)
                degreesWidth = MaxDimension / PixelsPerDegree;

            return degreesWidth;
        }


        /// <summary>
        /// Convenience overload that discards the area totals and the fast-mode flag.
        /// </summary>
        public bool RasterizeMap(PictureBox pictureBox, out RasteredMapSparseMatrix rasteredMapSparseMatrix, bool useFastModeIfNeeded)
        {
            Dictionary<PolygonType, double> OccupiedAreas;
            bool fastModeUsed;
            return RasterizeMap(pictureBox, out rasteredMapSparseMatrix, out OccupiedAreas, useFastModeIfNeeded, out fastModeUsed);
        }


        /// <summary>
        /// Chooses the rasterization path. With useFastModeIfNeeded false, only the GL path runs
        /// and there is no fallback. Otherwise, below the vertex threshold the GL path is tried
        /// first and the GDI+ path runs when GL returns false without a cancel or when it throws;
        /// at or above the threshold the GDI+ path runs directly. fastModeUsed reports whether the
        /// GDI+ path produced the outputs.
        /// </summary>
        public bool RasterizeMap(PictureBox pictureBox, out RasteredMapSparseMatrix rasteredMapSparseMatrix, out Dictionary<PolygonType, double> OccupiedAreas, bool useFastModeIfNeeded, out bool fastModeUsed)
        {
            fastModeUsed = false;
            rasteredMapSparseMatrix = null;
            OccupiedAreas = null;

            if (!useFastModeIfNeeded)
            {
                return OPENGLRasterizeMap(pictureBox, out rasteredMapSparseMatrix, out OccupiedAreas);
            }

            // Reads mapMacroOperations, so this branch needs the constructor that takes an
            // operation list.
            int totalpoints = mapMacroOperations.TotalVertices;

            if (totalpoints < 2000000)
            {
                try
                {
                    bool result = OPENGLRasterizeMap(pictureBox, out rasteredMapSparseMatrix, out OccupiedAreas);
                    // A canceled GL run returns false without retrying. Only a failure that is not
                    // a cancel falls back to the GDI+ path, which starts again with fresh outputs.
                    if (!_Canceled && !result)
                    {
                        fastModeUsed = true;
                        result = FASTRasterizeMap(pictureBox, out rasteredMapSparseMatrix, out OccupiedAreas);
                    }
                    return result;
                }
                catch
                {
                    // Exceptions that escape the GL path also fall back to GDI+.
                    fastModeUsed = true;
                    return FASTRasterizeMap(pictureBox, out rasteredMapSparseMatrix, out OccupiedAreas);
                }
            }
            else
            {
                fastModeUsed = true;
                return FASTRasterizeMap(pictureBox, out rasteredMapSparseMatrix, out OccupiedAreas);
            }
        }



        /// <summary>
        /// Whole-map run through the GL window: selections first, then samples. It returns false on
        /// cancel or on any exception, storing the exception message, and the out parameters keep
        /// whatever was added before the stop.
        /// </summary>
        public bool OPENGLRasterizeMap(PictureBox pictureBox, out RasteredMapSparseMatrix rasteredMapSparseMatrix, out Dictionary<PolygonType, double> OccupiedAreas)
        {
            // Resets the state so that Canceled and ErrMessage describe this run only.
            _Canceled = false;
            Errmessage = "";
            rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
            OccupiedAreas = new Dictionary<PolygonType, double>();

            try
            {
                try
                {
                    rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
                    OccupiedAreas = new Dictionary<PolygonType, double>();

                    // Selections are rasterized before samples, so a sample only adds cells and
                    // area that the polygons have not already claimed.
                    if (mapMacroOperations.ContainsSelectionData())
                    {
                        RasterizeMapAreas(pictureBox, ref rasteredMapSparseMatrix, ref OccupiedAreas);
                    }

                    // Cancel check between the selection phase and the sample phase. A cancel
                    // inside the selection phase returns early there and is caught here.
                    if (ExternCancelProcess.Cancel)
                    {
                        _Canceled = true;
                        return false;
                    }

                    if (mapMacroOperations.ContainsSamples(false))
                    {
                        mapMacroOperations.CheckSamplesIfNeeded(mapProperties, null);

                        Bitmap BM = null;
                        try
                        {
                            // When the picture box image is missing or cannot be used as a Bitmap,
                            // BM is null and the samples are still added but not drawn.
                            if (pictureBox != null) BM = (Bitmap)pictureBox.Image;
                        }
                        catch
                        {
                            BM = null;
                        }

                        AddMapSamplesToSparseMatrix(BM, ref rasteredMapSparseMatrix, ref OccupiedAreas);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions include the one RasterizePolygonsByHabitats throws when the GL
                    // window cannot paint; returning false here is what lets RasterizeMap fall
                    // back.
                    Errmessage = e.Message;
                    return false;
                }
            }
            finally
            {
            }


            return true;
        }








        /// <summary>
        /// Same sequence as OPENGLRasterizeMap, but the selections are painted with GDI+ into
        /// in-memory bitmaps and the GL window is not touched.
        /// </summary>
        public bool FASTRasterizeMap(PictureBox pictureBox, out RasteredMapSparseMatrix rasteredMapSparseMatrix, out Dictionary<PolygonType, double> OccupiedAreas)
        {
            _Canceled = false;
            Errmessage = "";
            rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
            OccupiedAreas = new Dictionary<PolygonType, double>();

            try
            {
                try
                {
                    rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
                    OccupiedAreas = new Dictionary<PolygonType, double>();

                    if (mapMacroOperations.ContainsSelectionData())
                    {
                        FASTRasterizeMapAreas(pictureBox, ref rasteredMapSparseMatrix, ref OccupiedAreas);
                    }
                    if (ExternCancelProcess.Cancel)
                    {
                        _Canceled = true;
                        return false;
                    }

                    if (mapMacroOperations.ContainsSamples(false))
                    {
                        mapMacroOperations.CheckSamplesIfNeeded(mapProperties, null);
                        Bitmap BM = null;
                        try
                        {
                            if (pictureBox != null) BM = (Bitmap)pictureBox.Image;
                        }
                        catch
                        {
                            BM = null;
                        }
                        AddMapSamplesToSparseMatrix(BM, ref rasteredMapSparseMatrix, ref OccupiedAreas);
                    }
                }
                catch (Exception e)
                {
                    Errmessage = e.Message;
                    return false;
                }
            }
            finally
            {
            }

            return true;
        }

        /// <summary>
        /// Auto-validated samples go first. Manually validated ones then add only the cells and
        /// selection types not yet occupied, because both steps check occupancy before adding.
        /// </summary>
        private void AddMapSamplesToSparseMatrix(Bitmap BM, ref RasteredMapSparseMatrix MatrizOcupacion, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            try
            {
                AddAutoValidatedSamples(BM, ref MatrizOcupacion, ref OccupiedAreas);

                AddManuallyValidatedSamples(BM, ref MatrizOcupacion, ref OccupiedAreas);
            }
            finally
            { } // nothing
        }

        /// <summary>
        /// Adds the minute cell of each auto-validated sample (valid, not deleted and not manually
        /// set) for every selected habitat type that the cache lists at that minute. Types absent
        /// from the cache at that minute add nothing.
        /// </summary>
        private void AddAutoValidatedSamples(Bitmap BM, ref RasteredMapSparseMatrix MatrizOcupacion, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            if (mapMacroOperations == null) return;

            IEnumerable<MapFillSampleOperation> samplesManualOp = mapMacroOperations.getList().Where(op => (op.OperationType == OperationType.AddSample) && !(op as MapFillSampleOperation).Deleted && (op as MapFillSampleOperation).IsValid && !((op as MapFillSampleOperation).ManuallySet)).Select(op => (op as MapFillSampleOperation));

            foreach (MapFillSampleOperation mapSampleOp in samplesManualOp)
            {
                PointF ptSample = mapSampleOp.PointSampleF;
                // Sample coordinates become linear minute indices, which are narrowed to short for
                // the matrix calls.
                int LongMinute = CoordsUtils.CoordToLinearMinute(ptSample.X, CoordType.Longitude);
                int LatMinute = CoordsUtils.CoordToLinearMinute(ptSample.Y, CoordType.Latitude);
                short LatMin = (short)LatMinute;
                short LongMin = (short)LongMinute;

                // The cache is keyed by habitat type, while the samples hold selection types, so
                // each type is mapped with GetHabitatTypeForSelectionType before lookup.
                Dictionary<PolygonType, double> SelectedHabs = areasDBCache.AreasInMinute(LongMinute, LatMinute); // any polys selected/valid?

                // Draws a 20 px green disc on the picture at the sample's minute.
                if (BM != null)
                {
                    Graphics g = Graphics.FromImage(BM);
                    // X scales longitude minutes over 360*60 columns, and Y flips latitude so that
                    // higher minutes are nearer the top. Example: for a 2160x1080 bitmap,
                    // LongMinute 10800 and LatMinute 5400 give X=1080 and Y=540.
                    float XPosition = (float)LongMinute * BM.Width / (360f * PixelsPerDegree);
                    float YPosition = (float)(10800f - LatMinute) * BM.Height / 10800f;
                    g.FillEllipse(Brushes.Green, (int)XPosition - 10, (int)YPosition - 10, 20, 20);
                }

                foreach (PolygonType Habitat in mapSampleOp.SelectedHabitatTypes)
                {

                    // any polys selected/valid?
                    PolygonType HabEncontrado = PolygonTypeUtils.GetHabitatTypeForSelectionType(Habitat);
                    if (SelectedHabs.ContainsKey(HabEncontrado))
                    {

                        // Occupancy is keyed by selection type, so a cell adds its area at most
                        // once per type even when several samples or a polygon cover it.
                        if (!MatrizOcupacion.PointIsOccupiedL(LatMin, LongMin, Habitat))
                        {
                            MatrizOcupacion.AddOccupiedRangeL(LatMin, LongMin, LongMin, Habitat);
                            if (!OccupiedAreas.ContainsKey(Habitat)) OccupiedAreas.Add(Habitat, 0);
                            // The area is read under the habitat key but accumulated under the
                            // selection-type key.
                            OccupiedAreas[Habitat] += SelectedHabs[HabEncontrado];
                        }
                    }

                } // for selectionHabitats
            } // samples for
        }


        /// <summary>
        /// Adds the minute cell of each valid, non-deleted, manually set sample. If none of the
        /// sample's ValidHabitatTypes occur at that minute, every selection type present there is
        /// used instead; otherwise ValidHabitatTypes are used as they stand. Example: valid {A,B}
        /// with the minute holding only C uses {C}; valid {A,B} with the minute holding A and C
        /// uses {A,B}.
        /// </summary>
        public void AddManuallyValidatedSamples(Bitmap BM, ref RasteredMapSparseMatrix MatrizOcupacion, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            if (mapMacroOperations == null) return;

            IEnumerable<MapFillSampleOperation> samplesManualOp = mapMacroOperations.getList().Where(op => (op.OperationType == OperationType.AddSample) && !(op as MapFillSampleOperation).Deleted && (op as MapFillSampleOperation).IsValid && ((op as MapFillSampleOperation).ManuallySet)).Select(op => (op as MapFillSampleOperation));

            foreach (MapFillSampleOperation mapSampleOp in samplesManualOp)
            {
                PointF ptSample = mapSampleOp.PointSampleF;
                int LongMinute = CoordsUtils.CoordToLinearMinute(ptSample.X, CoordType.Longitude);
                int LatMinute = CoordsUtils.CoordToLinearMinute(ptSample.Y, CoordType.Latitude);
                short LatMin = (short)LatMinute;
                short LongMin = (short)LongMinute;

                HashSet<PolygonType> SelectedHabitatsAndValids = new HashSet<PolygonType>();
                Dictionary<PolygonType, double> SelectedHabs = areasDBCache.AreasInMinute(LongMinute, LatMinute);
                // any of the selected habitat was found in Db under this minute?
                HashSet<PolygonType> habitatsInArea = new HashSet<PolygonType>(
                                                      SelectedHabs.Keys.ToList().
                                                      Select(op => PolygonTypeUtils.GetSelectionTypeForHabitatType(op)));

                // Counts how many of the sample's valid types the cache shows at this minute; zero
                // switches to the types found in the cache.
                if (mapSampleOp.ValidHabitatTypes.Count(op => habitatsInArea.Contains(op)) == 0) // any selected on db? use them ALL...
                {
                    SelectedHabitatsAndValids.UnionWith(habitatsInArea);
                }
                else
                {
                    SelectedHabitatsAndValids.UnionWith(mapSampleOp.ValidHabitatTypes);
                }


                // LETS DRAW....
                foreach (PolygonType Habitat in SelectedHabitatsAndValids)
                {
                    // Drawing sits inside the habitat loop, so a sample is painted once per chosen
                    // type, and not at all when the chosen set is empty.
                    if (BM != null)
                    { // validhabitat can be not found... paint sample


                        Graphics g = Graphics.FromImage(BM);
                        float XPosition = (float)LongMinute * BM.Width / (360f * PixelsPerDegree);
                        float YPosition = (float)(10800f - LatMinute) * BM.Height / 10800f;
                        g.FillEllipse(Brushes.Green, (int)XPosition - 10, (int)YPosition - 10, 20, 20);
                    }

                    // The cell is marked even when the chosen type is absent from the cache at
                    // this minute; area is added only when the cache lists it.
                    if (!MatrizOcupacion.PointIsOccupiedL(LatMin, LongMin, Habitat))
                    {
                        MatrizOcupacion.AddOccupiedRangeL(LatMin, LongMin, LongMin, Habitat);
                        if (!OccupiedAreas.ContainsKey(Habitat)) OccupiedAreas.Add(Habitat, 0);
                        PolygonType HabEncontrado = PolygonTypeUtils.GetHabitatTypeForSelectionType(Habitat);
                        if (SelectedHabs.ContainsKey(HabEncontrado))
                            OccupiedAreas[Habitat] += SelectedHabs[HabEncontrado];
                    }

                } // for selectionHabitats
            } // samples for
        }


        /// <summary>
        /// Traces the outer ring and then each hole ring into the matrix. This runs after the
        /// bitmap fill so that every cell crossed by a boundary is counted, even when the pixel
        /// fill missed it. A null or empty outer ring adds nothing.
        /// </summary>
        private void AddPolygonToRaster(ref RasteredMapSparseMatrix MatrizOcupacionRef,
            ExPolygonF Polygon, HashSet<PolygonType> selectionbyHabitat,
             ref Dictionary<PolygonType, double> OccupiedAreasRef)
        {
            if ((Polygon == null) || (Polygon.outer == null) || (Polygon.outer.Count == 0))
                return;

            List<PointF> firstHole = Polygon.outer;
            AddPerimeterToRaster(ref MatrizOcupacionRef, firstHole, selectionbyHabitat, ref OccupiedAreasRef);


            if ((Polygon.holes == null) || (Polygon.holes.Count == 0))
                return;

            foreach (List<PointF> otherHole in Polygon.holes)
            {
                // Cancel is checked between holes as well as inside each ring.
                if (ExternCancelProcess.Cancel)
                {
                    _Canceled = true;
                    return;
                }

                // Null or empty holes are skipped because AddPerimeterToRaster indexes the first
                // point.
                if ((otherHole != null) && (otherHole.Count > 0))
                    AddPerimeterToRaster(ref MatrizOcupacionRef, otherHole, selectionbyHabitat, ref OccupiedAreasRef);
            } // loops
        } // method

        /// <summary>
        /// Walks the ring as consecutive segments and then closes it from the first point to the
        /// last. The list must hold at least one point; a single point yields only the closing
        /// segment, which is one cell.
        /// </summary>
        private void AddPerimeterToRaster(ref RasteredMapSparseMatrix MatrizOcupacionRef,
            List<PointF> listPuntos, HashSet<PolygonType> selectionbyHabitat, ref Dictionary<PolygonType, double> OccupiedAreasRef)
        {
            if (listPuntos == null) return;
            PointF Punto = listPuntos[0];
            PointF PuntoAct = listPuntos[0];
            for (int j = 1; j < listPuntos.Count; j++)
            {
                PuntoAct = listPuntos[j];

                AddSegmentToRaster(ref MatrizOcupacionRef, Punto, PuntoAct, selectionbyHabitat, ref OccupiedAreasRef);
                Punto = PuntoAct;

                // Returning on cancel here also skips the closing segment.
                if (ExternCancelProcess.Cancel)
                {
                    _Canceled = true;
                    return;
                }
            }

            //Last line to First point....as first==last is not granted over arcmap inputs....


            AddSegmentToRaster(ref MatrizOcupacionRef, listPuntos[0], listPuntos.Last(), selectionbyHabitat, ref OccupiedAreasRef);
        }


        /// <summary>
        /// Marks every minute cell the segment P1-P2 passes through. Equal cells, a single column
        /// and a single row are handled exactly by integer loops; any other slope is sampled along
        /// x.
        /// </summary>
        private void AddSegmentToRaster(ref RasteredMapSparseMatrix MatrizOcupacionRef,
            PointF P1, PointF P2, HashSet<PolygonType> selectionbyHabitat, ref Dictionary<PolygonType, double> OccupiedAreasRef)
        {
            Point P1Min = new Point((int)CoordsUtils.CoordToLinearMinute(P1.X, CoordType.Longitude), (int)CoordsUtils.CoordToLinearMinute(P1.Y, CoordType.Latitude));
            Point P2Min = new Point((int)CoordsUtils.CoordToLinearMinute(P2.X, CoordType.Longitude), (int)CoordsUtils.CoordToLinearMinute(P2.Y, CoordType.Latitude));

            // Both ends in the same cell mark just that cell.
            if (P1Min == P2Min)
            {
                AddPointToRaster(ref MatrizOcupacionRef, P1Min, selectionbyHabitat, ref OccupiedAreasRef);
                return;
            }

            // Same longitude minute: every latitude minute between the ends is marked, inclusive.
            if (P1Min.X == P2Min.X) // vertical
            {
                for (int y = Math.Min(P1Min.Y, P2Min.Y); y <= Math.Max(P1Min.Y, P2Min.Y); y++)
                {
                    AddPointToRaster(ref MatrizOcupacionRef, new Point(P1Min.X, y), selectionbyHabitat, ref OccupiedAreasRef);
                }
                return;
            }

            // Same latitude minute: every longitude minute between the ends is marked, inclusive.
            if (P1Min.Y == P2Min.Y) // horizontal
            {
                for (int x = Math.Min(P1Min.X, P2Min.X); x <= Math.Max(P1Min.X, P2Min.X); x++)
                {
                    AddPointToRaster(ref MatrizOcupacionRef, new Point(x, P1Min.Y), selectionbyHabitat, ref OccupiedAreasRef);
                }
                return;
            }

            // the other cases
            double m = (double)(P2.Y - P1.Y) / (double)(P2.X - P1.X);

            // Reaching this point means the longitude minutes differ, so P2.X differs from P1.X
            // and the slope is finite. The step in x aims for y to advance 1/1200 degree, clamped
            // to between 1/12000 and 1/1200 degree. Example: m=0.5 gives 1/600, clamped to 1/1200;
            // m=20 gives 1/24000, raised to 1/12000.
            double XIncrement = Math.Abs((1.0 / 1200.0) / m);
            XIncrement = Math.Min(XIncrement, (1.0 / 1200.0));
            XIncrement = Math.Max(XIncrement, (1.0 / 12000.0));

            // Intercept of the line y = m*x + B through P2.
            double B = P2.Y - P2.X * m;

            // Walks from the smaller x to the larger; the y bounds filter rounding overshoot
            // below.
            double x0 = Math.Min(P1.X, P2.X);
            double maxX = Math.Max(P1.X, P2.X);
            double miny = Math.Min(P1.Y, P2.Y);
            double maxy = Math.Max(P1.Y, P2.Y);
            // for adding only two different values at array, avoiding as much as possible to add the same index-pair twice.
            Point PuntoAnteriorMin = new Point(-1, -1);
            // The initial (-1,-1) is outside the range AddPointToRaster accepts, so it never
            // blocks the first real cell.
            while (x0 <= maxX)
            {
                // Points whose computed y falls outside the segment's y range, through floating
                // error, are skipped.
                double y0 = x0 * m + B;
                //correction by double/float problems
                if ((y0 >= miny) && (y0 <= maxy))
                {
                    Point PuntoMin = new Point((int)CoordsUtils.CoordToLinearMinute(x0, CoordType.Longitude),
                        (int)CoordsUtils.CoordToLinearMinute(y0, CoordType.Latitude));
                    // Only consecutive repeats are skipped. A cell reached again later is passed
                    // in once more and stopped by the occupancy check.
                    if (PuntoMin != PuntoAnteriorMin)
                    {
                        AddPointToRaster(ref MatrizOcupacionRef, PuntoMin, selectionbyHabitat, ref OccupiedAreasRef);
                        PuntoAnteriorMin = PuntoMin;
                    }
                }

                x0 += XIncrement;
            }
        }


        /// <summary>
        /// Marks one minute cell for every selection type whose habitat the cache lists at that
        /// minute, adding that area once. Cells outside the grid are ignored.
        /// </summary>
        private void AddPointToRaster(ref RasteredMapSparseMatrix MatrizOcupacion,
            Point P1Min, HashSet<PolygonType> selectionbyHabitat, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            int LongMinute = P1Min.X;
            int LatMinute = P1Min.Y;

            short LatMin = (short)LatMinute;
            short LongMin = (short)LongMinute;

            // The grid has 10800 latitude rows (180*60) and 21600 longitude columns (360*60),
            // matching 60 cells per degree.
            if (LatMin < 0 || LatMin >= 10800) return;
            if (LongMin < 0 || LongMin >= 21600) return;

            Dictionary<PolygonType, double> SelectedHabs = areasDBCache.AreasInMinute(LongMinute, LatMinute); // any polys selected/valid?

            // any of the selected habitat was found in Db under this minute?
            foreach (PolygonType Habitat in selectionbyHabitat)
            {
                PolygonType HabEncontrado = PolygonTypeUtils.GetHabitatTypeForSelectionType(Habitat);
                if (SelectedHabs.ContainsKey(HabEncontrado))
                {
                    // Called from Parallel.ForEach workers. Holding the matrix lock makes the
                    // check-then-add atomic and also serialises the OccupiedAreas update.
                    lock (MatrizOcupacion)
                    {
                        if (!MatrizOcupacion.PointIsOccupiedL(LatMin, LongMin, Habitat))
                        {
                            MatrizOcupacion.AddOccupiedRangeL(LatMin, LongMin, LongMin, Habitat);
                            if (!OccupiedAreas.ContainsKey(Habitat)) OccupiedAreas.Add(Habitat, 0);
                            OccupiedAreas[Habitat] += SelectedHabs[HabEncontrado];
                        }
                    }
                } // if key
            } // for
        }


        /// <summary>
        /// Traces the outline of every polygon in every group into the matrix, one group at a time,
        /// with the polygons of a group processed in parallel.
        /// </summary>
        private void AddAreasPerimeters(GroupedSelectionsList SelectionsByHabitat, ref RasteredMapSparseMatrix MatrizOcupacionRef,
                               ref Dictionary<PolygonType, double> OccupiedAreasRef)
        {
            // Copied into locals because a lambda cannot capture ref parameters.
            RasteredMapSparseMatrix MatrizOcupacion = MatrizOcupacionRef;
            Dictionary<PolygonType, double> OccupiedAreas = OccupiedAreasRef;
            // Enumerates the keys and indexes with the same set instances, which the
            // reference-equality keys of GroupedSelectionsList require.
            using (Dictionary<HashSet<PolygonType>, List<ExPolygonF>>.KeyCollection.Enumerator ItHabitat = SelectionsByHabitat.Keys.GetEnumerator())
            {
                while (ItHabitat.MoveNext())
                {
                    HashSet<PolygonType> selectionbyHabitat = ItHabitat.Current;
                    if (ExternCancelProcess.Cancel)
                    {
                        _Canceled = true;
                        return;
                    }

                    List<ExPolygonF> PolygonList = SelectionsByHabitat[selectionbyHabitat];
                    // The cleaned list may be null or empty, which skips the group.
                    PolygonList = ExPolygonF.CleanPolygonList(PolygonList);

                    if ((PolygonList == null) || (PolygonList.Count == 0)) continue;

                    // Workers share the matrix and dictionary; AddPointToRaster's lock serialises
                    // their writes.
                    Parallel.ForEach(PolygonList, polygon =>
                    {
                        AddPolygonToRaster(ref MatrizOcupacion, polygon,
                                           selectionbyHabitat, ref OccupiedAreas);
                    });
                }
            }
        } // b end

        /// <summary>
        /// Rasterizes the grouped selections through the GL path, then gives every valid habitat a
        /// key in OccupiedAreas, with 0 when it covers nothing.
        /// </summary>
        private void RasterizeMapAreas(PictureBox pictureBox, ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            try
            {
                // Null outputs are replaced rather than rejected.
                if (rasteredMapSparseMatrix == null) rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
                if (OccupiedAreas == null) OccupiedAreas = new Dictionary<PolygonType, double>();

                GroupedSelectionsList SelectionsByHabitat = GroupSelectionsByHabitat();
                RasterizePolygonsByHabitats(pictureBox, SelectionsByHabitat, ref rasteredMapSparseMatrix, ref OccupiedAreas);

                // Keys already present keep their accumulated area; only missing ones are added at
                // 0.
                foreach (PolygonType habitatInSelections in mapMacroOperations.GetValidHabitats(false))
                    if (!OccupiedAreas.ContainsKey(habitatInSelections)) OccupiedAreas.Add(habitatInSelections, 0);


            }
            finally
            {
            }
        }



        /// <summary>
        /// GDI+ counterpart of RasterizeMapAreas, with the same zero-filling of valid habitats.
        /// </summary>
        private void FASTRasterizeMapAreas(PictureBox pictureBox, ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            try
            {
                if (rasteredMapSparseMatrix == null) rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
                if (OccupiedAreas == null) OccupiedAreas = new Dictionary<PolygonType, double>();

                GroupedSelectionsList SelectionsByHabitat = GroupSelectionsByHabitat();

                FASTRasterizePolygonsByHabitats(pictureBox, SelectionsByHabitat, ref rasteredMapSparseMatrix, ref OccupiedAreas);

                foreach (PolygonType habitatInSelections in mapMacroOperations.GetValidHabitats(false))
                    if (!OccupiedAreas.ContainsKey(habitatInSelections)) OccupiedAreas.Add(habitatInSelections, 0);


            }
            finally
            {
            }
        }

        /// <summary>
        /// Rasterizes one polygon list through the GL window against every selection polygon type,
        /// tile by tile, then traces the outlines. Areas are added to any totals already in
        /// OccupiedAreas.
        /// </summary>
        public void RasterizePolygons(PictureBox pictureBox, List<ExPolygonF> PolygonList, ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            // Serialises calls on this instance so that tile runs do not interleave on the window
            // and on degreesWidth.
            lock (this)
            {

                try
                {
                    if (OccupiedAreas == null) OccupiedAreas = new Dictionary<PolygonType, double>();

                    // All selection types are checked per cell, so the cache decides which of them
                    // each red cell counts for.
                    HashSet<PolygonType> selectionbyHabitat = PolygonTypeUtils.GetSelectionPolyTypes();

                    GLRasterWindow gLRasterWindow = getgLRasterWindow();
                    if (rasteredMapSparseMatrix == null) rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
                    // Drops objects loaded by a previous run before the new polygons are filled
                    // in.
                    gLRasterWindow.ClearSelectionObjects();
                    if (ExternCancelProcess.Cancel) return;
                    // Bounds taken from the polygons and rounded to whole degrees, so tiles start
                    // on degree lines.
                    CoordsRectangle mapBounds = CoordsRectangle.From(PolygonList,
                        CoordsRectangleRound.None);
                    mapBounds.RoundToDegree();

                    PolygonList = ExPolygonF.CleanPolygonList(PolygonList);
                    if ((PolygonList == null) || (PolygonList.Count == 0))
                        return;


                    // Zero width or height means there is nothing to tile.
                    if ((mapBounds.Width == 0) || (mapBounds.Height == 0))
                        return; //empty bounds

                    mapBounds.ApplyConstraints();
                    // Tile size is fitted to these bounds and to the viewport before the loops
                    // read it.
                    degreesWidth = OptimizeDegreesWidth(mapBounds);

                    // Polygons are loaded into the window once; each tile then only selects a
                    // region and renders it.
                    gLRasterWindow.FillSelectionPolygons(PolygonList, PresenceColor);

                    // Steps in whole tiles from the lower-left corner. Example: Left 0 and Right
                    // 40 with degreesWidth 15 give columns at 0, 15 and 30, the last reaching past
                    // Right before constraints are applied.
                    for (int l = (int)mapBounds.Left; l < (int)mapBounds.Right; l += degreesWidth)
                    {
                        // DoEvents keeps the form responsive and lets a cancel click set the flag
                        // between tiles.
                        Application.DoEvents();
                        if (ExternCancelProcess.Cancel) return;
                        for (int d = (int)mapBounds.Down; d < (int)mapBounds.Up; d += degreesWidth)
                        {
                            Application.DoEvents();
                            CoordsRectangle subMapBounds = new CoordsRectangle(l, l + degreesWidth, d + degreesWidth, d);
                            subMapBounds.ApplyConstraints();

                            if (ExternCancelProcess.Cancel) return;
                            gLRasterWindow.SelectRegion((float)subMapBounds.Left, (float)subMapBounds.Right,
                                (float)subMapBounds.Up, (float)subMapBounds.Down, PixelsPerDegree);
                            Bitmap image = gLRasterWindow.RenderPicture();
                            // The tile's lower-left minute becomes the offset that turns pixel
                            // positions into matrix cells.
                            ZoneInMinuteCells subMapCells = subMapBounds.ToZoneInMinuteCells();
                            Dictionary<PolygonType, double> UAreas;
                            RasterizeMapPortionToSparseMatrix(image, rasteredMapSparseMatrix, subMapCells.MinuteLeft, subMapCells.MinuteDown, selectionbyHabitat, out UAreas);

                            if (ExternCancelProcess.Cancel) return;

                            // Adds the tile's per-type areas into the running totals.
                            foreach (PolygonType Habi in UAreas.Keys)
                            {
                                if (!OccupiedAreas.ContainsKey(Habi)) OccupiedAreas.Add(Habi, 0);
                                OccupiedAreas[Habi] += UAreas[Habi];
                            }

                            // Each tile replaces the picture, so the last tile rendered stays on
                            // screen.
                            if (pictureBox != null)
                            {
                                pictureBox.Image = image;
                                pictureBox.Invalidate();
                                pictureBox.Refresh();

                            }
                            Application.DoEvents();
                        } // for intern
                    } // for external

                    // Locals for the lambda; the outline pass then adds the edge cells the fill
                    // missed.
                    RasteredMapSparseMatrix MatrizOPtr = rasteredMapSparseMatrix;
                    Dictionary<PolygonType, double> OccupiedAreasPtr = OccupiedAreas;
                    Parallel.ForEach(PolygonList, polygon =>
                    {
                        AddPolygonToRaster(ref MatrizOPtr, polygon, selectionbyHabitat, ref OccupiedAreasPtr);
                    });
                }
                finally
                {
                }
            }
        }


        /// <summary>
        /// GDI+ counterpart of RasterizePolygons. It takes no lock and does not call
        /// OptimizeDegreesWidth, so tiles use the degreesWidth value left by an earlier GL run, or
        /// 60 on a new instance.
        /// </summary>
        public void FASTRasterizePolygons(PictureBox pictureBox, List<ExPolygonF> PolygonList, ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            try
            {
                if (OccupiedAreas == null) OccupiedAreas = new Dictionary<PolygonType, double>();

                HashSet<PolygonType> selectionbyHabitat = PolygonTypeUtils.GetSelectionPolyTypes();


                if (rasteredMapSparseMatrix == null) rasteredMapSparseMatrix = new RasteredMapSparseMatrix();

                if (ExternCancelProcess.Cancel) return;
                // An empty list returns before any bounds are computed.
                if ((PolygonList == null) || (PolygonList.Count == 0)) return;
                CoordsRectangle mapBounds = CoordsRectangle.From(PolygonList, CoordsRectangleRound.None);
                mapBounds.RoundToDegree() ;

                if ((mapBounds.Width == 0) || (mapBounds.Height == 0))
                    return; //empty bounds

                mapBounds.ApplyConstraints();





                for (int l = (int)mapBounds.Left; l < (int)mapBounds.Right; l += degreesWidth)
                {
                    if (ExternCancelProcess.Cancel) return;
                    for (int d = (int)mapBounds.Down; d < (int)mapBounds.Up; d += degreesWidth)
                    {
                        if (ExternCancelProcess.Cancel) return;
                        // A fresh brush per tile, disposed after the paths are filled.
                        Brush brushFill = new SolidBrush(PresenceColor);

                        CoordsRectangle subMapBounds = new CoordsRectangle(l, l + degreesWidth, d + degreesWidth, d);
                        subMapBounds.ApplyConstraints();
                        // Clips the tile to the constrained bounds. Example: degreesWidth 60 with
                        // a constrained width of 30 gives 30, and so a 1800 px bitmap.
                        int ancho = (int)(degreesWidth>subMapBounds.Width ? subMapBounds.Width : degreesWidth);
                        int alto = (int)(degreesWidth > subMapBounds.Height ? subMapBounds.Height : degreesWidth);

                        // Sixty pixels per degree keeps one pixel per minute cell.
                        Image image = new Bitmap(ancho* PixelsPerDegree, alto*PixelsPerDegree);


                        Graphics gImage = Graphics.FromImage(image);
                        // Paths are built in this tile's pixel space with pixel-start mode, so the
                        // tile's left and top map coordinates fall on pixel 0.
                        List<GraphicsPath> gPolys = TransformPolysForView(PolygonList, subMapBounds, image.Size,
                            CoordForPixelPositionFormat.ShowCoordOfPixelStart);
                        if (ExternCancelProcess.Cancel) return;
                        foreach (GraphicsPath gPoly in gPolys)
                        {
                            // Each path is disposed right after it is filled.
                            gImage.FillPath(brushFill, gPoly);
                            gPoly.Dispose();
                        }
                        gImage.Dispose();
                        brushFill.Dispose();
                        ZoneInMinuteCells subMapCells = subMapBounds.ToZoneInMinuteCells();
                        Dictionary<PolygonType, double> UAreas;
                        // Bitmap's default 32bpp ARGB format is one the row scan accepts.
                        RasterizeMapPortionToSparseMatrix((Bitmap)image, rasteredMapSparseMatrix,
                            subMapCells.MinuteLeft, subMapCells.MinuteDown, selectionbyHabitat, out UAreas);


                        if (ExternCancelProcess.Cancel) return;
                        foreach (PolygonType Habi in UAreas.Keys)
                        {
                            if (!OccupiedAreas.ContainsKey(Habi)) OccupiedAreas.Add(Habi, 0);
                            OccupiedAreas[Habi] += UAreas[Habi];
                        }

                        // The picture box takes the image for display; when there is no box, the
                        // image is disposed here.
                        if (pictureBox != null)
                        {
                            pictureBox.Image = image;
                            pictureBox.Invalidate();
                            pictureBox.Refresh();
                            Application.DoEvents();
                        }
                        else image.Dispose();
                        Application.DoEvents();
                    }
                }


                Dictionary<PolygonType, double> OccupiedAreasPtr = OccupiedAreas;
                RasteredMapSparseMatrix MatrizOPtr = rasteredMapSparseMatrix;
                // Outline pass, as in RasterizePolygons.
                Parallel.ForEach(PolygonList, polygon =>
                {
                    AddPolygonToRaster(ref MatrizOPtr, polygon, selectionbyHabitat, ref OccupiedAreasPtr);
                });
            }
            finally
            {
            }
        }

        /// <summary>
        /// Rasterizes a single polygon list as one group keyed by validHabitats, through the GL
        /// path.
        /// </summary>
        public void NOUSADORasterizePolygonsByHabitats(PictureBox pictureBox,
                         HashSet<PolygonType> validHabitats, List<ExPolygonF> SelectionsByHabitat,
                         ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            NOUSADOInternRasterizePolygonsByHabitats(pictureBox, validHabitats, SelectionsByHabitat, ref rasteredMapSparseMatrix, ref OccupiedAreas, false);
        }

        /// <summary>
        /// Same as the previous method, but through the GDI+ path.
        /// </summary>
        public void NOUSADOFASTRasterizePolygonsByHabitats(PictureBox pictureBox,
                         HashSet<PolygonType> validHabitats, List<ExPolygonF> SelectionsByHabitat,
                         ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            NOUSADOInternRasterizePolygonsByHabitats(pictureBox, validHabitats, SelectionsByHabitat, ref rasteredMapSparseMatrix, ref OccupiedAreas, true);
        }

        /// <summary>
        /// Wraps the list as one group and dispatches on useFAST.
        /// </summary>
        private void NOUSADOInternRasterizePolygonsByHabitats(PictureBox pictureBox,
                         HashSet<PolygonType> validHabitats, List<ExPolygonF> SelectionsByHabitat,
                         ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas, bool useFAST)
        {
            try
            {
                GroupedSelectionsList SelectionsByHab = new GroupedSelectionsList();
                SelectionsByHab.Add(validHabitats, SelectionsByHabitat);


                if (useFAST)
                {
                    FASTRasterizePolygonsByHabitats(pictureBox, SelectionsByHab, ref rasteredMapSparseMatrix, ref OccupiedAreas);
                }
                else
                {
                    RasterizePolygonsByHabitats(pictureBox, SelectionsByHab, ref rasteredMapSparseMatrix, ref OccupiedAreas);
                }


            }
            finally
            {
            }
        }

        /// <summary>
        /// For each group, loads the cleaned polygons into the GL window, fits the tile size to
        /// their bounds, and renders and scans every tile; then it traces the outlines of all
        /// groups. Groups are painted separately, so a red cell counts only for the selection types
        /// of the group that painted it.
        /// </summary>
        private void RasterizePolygonsByHabitats(PictureBox pictureBox, GroupedSelectionsList SelectionsByHabitat, ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            lock (this)
            {

                try
                {
                    GLRasterWindow gLRasterWindow = getgLRasterWindow();

                    if (rasteredMapSparseMatrix == null) rasteredMapSparseMatrix = new RasteredMapSparseMatrix();

                    if (OccupiedAreas == null) OccupiedAreas = new Dictionary<PolygonType, double>();

                    foreach (HashSet<PolygonType> selectionbyHabitat in SelectionsByHabitat.Keys)
                    {
                        // The window is cleared per group so that one group's polygons never
                        // appear in another's tiles.
                        gLRasterWindow.ClearSelectionObjects();

                        if (ExternCancelProcess.Cancel) return;
                        List<ExPolygonF> PolygonList = SelectionsByHabitat[selectionbyHabitat];
                        PolygonList = ExPolygonF.CleanPolygonList(PolygonList);
                        if ((PolygonList == null) || (PolygonList.Count == 0))
                            continue;
                        CoordsRectangle mapBounds = CoordsRectangle.From(PolygonList,
                            CoordsRectangleRound.None); // actually this is the selection bounds, not the map bounds...
                        mapBounds.RoundToDegree();

                        if ((mapBounds.Width == 0) || (mapBounds.Height == 0))
                            continue; //empty bounds


                        mapBounds.ApplyConstraints();
                        degreesWidth = OptimizeDegreesWidth(mapBounds);

                        IEnumerable<long> paintedSelections;
                        // A paint failure throws, which OPENGLRasterizeMap turns into false and
                        // RasterizeMap into a GDI+ retry.
                        if (!gLRasterWindow.FillSelectionPolygons(PolygonList, PresenceColor, 600000, out paintedSelections))
                        {
                            throw new Exception("Error RasterizePolygonsByHabitats: Cannot paint map selections");
                        }

                        // Same tiling as RasterizePolygons, with degreesWidth fitted to this
                        // group.
                        for (int x = (int)mapBounds.Left; x < (int)mapBounds.Right; x += degreesWidth)
                        {
                            if (ExternCancelProcess.Cancel) return;
                            for (int y = (int)mapBounds.Down; y < (int)mapBounds.Up; y += degreesWidth)
                            {
                                Application.DoEvents();
                                CoordsRectangle subMapBounds = new CoordsRectangle(x, x + degreesWidth, y + degreesWidth, y);
                                subMapBounds.ApplyConstraints();

                                if (ExternCancelProcess.Cancel) return;
                                gLRasterWindow.SelectRegion((float)subMapBounds.Left, (float)subMapBounds.Right,
                                    (float)subMapBounds.Up, (float)subMapBounds.Down, PixelsPerDegree);
                                Bitmap image = gLRasterWindow.RenderPicture();
                                ZoneInMinuteCells subMapCells = subMapBounds.ToZoneInMinuteCells();
                                Dictionary<PolygonType, double> UAreas;
                                RasterizeMapPortionToSparseMatrix(image, rasteredMapSparseMatrix,
                                    subMapCells.MinuteLeft, subMapCells.MinuteDown, selectionbyHabitat, out UAreas);

                                if (ExternCancelProcess.Cancel) return;

                                foreach (PolygonType Habi in UAreas.Keys)
                                {
                                    if (!OccupiedAreas.ContainsKey(Habi)) OccupiedAreas.Add(Habi, 0);
                                    OccupiedAreas[Habi] += UAreas[Habi];
                                }
                                if (pictureBox != null)
                                {
                                    pictureBox.Image = image;
                                    pictureBox.Invalidate();
                                    pictureBox.Refresh();
                                    Application.DoEvents();
                                }
                                Application.DoEvents();
                            } // for intern
                        } // for external
                    }

                    // Outlines are traced once after all groups are painted; cells already added
                    // by the fill are not counted again.
                    AddAreasPerimeters(SelectionsByHabitat, ref rasteredMapSparseMatrix, ref OccupiedAreas);
                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// GDI+ counterpart of RasterizePolygonsByHabitats. Every group uses the current
        /// degreesWidth, since nothing here recomputes it.
        /// </summary>
        private void FASTRasterizePolygonsByHabitats(PictureBox pictureBox, GroupedSelectionsList SelectionsByHabitat, ref RasteredMapSparseMatrix rasteredMapSparseMatrix, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            try
            {
                if (rasteredMapSparseMatrix == null) rasteredMapSparseMatrix = new RasteredMapSparseMatrix();

                if (OccupiedAreas == null) OccupiedAreas = new Dictionary<PolygonType, double>();

                foreach (HashSet<PolygonType> selectionbyHabitat in SelectionsByHabitat.Keys)
                {
                    if (ExternCancelProcess.Cancel) return;
                    List<ExPolygonF> PolygonList = SelectionsByHabitat[selectionbyHabitat];
                    PolygonList = ExPolygonF.CleanPolygonList(PolygonList);

                    if ((PolygonList == null) || (PolygonList.Count == 0))
                        continue;

                    CoordsRectangle mapBounds = CoordsRectangle.From(PolygonList,
                        CoordsRectangleRound.None); // actually this is the selection bounds, not the map bounds...
                    mapBounds.RoundToDegree();

                    if ((mapBounds.Width == 0) || (mapBounds.Height == 0))
                        continue; //empty bounds

                    mapBounds.ApplyConstraints();


                    // Tiles in whole degreesWidth steps from the bounds' lower-left corner.
                    for (int l = (int)mapBounds.Left; l < (int)mapBounds.Right; l += degreesWidth)
                    {
                        if (ExternCancelProcess.Cancel) return;
                        for (int d = (int)mapBounds.Down; d < (int)mapBounds.Up; d += degreesWidth)
                        {
                            Application.DoEvents();
                            if (ExternCancelProcess.Cancel) return;
                            Brush brushFill = new SolidBrush(PresenceColor);

                            CoordsRectangle subMapBounds = new CoordsRectangle(l, l + degreesWidth, d + degreesWidth, d);
                            subMapBounds.ApplyConstraints();
                            int ancho = (int)(degreesWidth > subMapBounds.Width ? subMapBounds.Width : degreesWidth);
                            int alto = (int)(degreesWidth > subMapBounds.Height ? subMapBounds.Height : degreesWidth);

                            // Tile bitmap at 60 px per degree, clipped to the constrained bounds.
                            Image image = new Bitmap(ancho* PixelsPerDegree, alto*PixelsPerDegree);


                            Graphics gImage = Graphics.FromImage(image);
                            List<GraphicsPath> gPolys = TransformPolysForView(PolygonList, subMapBounds, image.Size,
                                CoordForPixelPositionFormat.ShowCoordOfPixelStart);
                            if (ExternCancelProcess.Cancel) return;
                            foreach (GraphicsPath gPoly in gPolys)
                            {
                                gImage.FillPath(brushFill, gPoly);
                                gPoly.Dispose();
                            }
                            gImage.Dispose();
                            brushFill.Dispose();
                            ZoneInMinuteCells subMapCells = subMapBounds.ToZoneInMinuteCells();
                            Dictionary<PolygonType, double> UAreas;
                            RasterizeMapPortionToSparseMatrix((Bitmap)image, rasteredMapSparseMatrix,
                                subMapCells.MinuteLeft, subMapCells.MinuteDown, selectionbyHabitat, out UAreas);


                            if (ExternCancelProcess.Cancel) return;
                            foreach (PolygonType Habi in UAreas.Keys)
                            {
                                if (!OccupiedAreas.ContainsKey(Habi)) OccupiedAreas.Add(Habi, 0);
                                OccupiedAreas[Habi] += UAreas[Habi];
                            }

                            if (pictureBox != null)
                            {
                                pictureBox.Image = image;
                                pictureBox.Invalidate();
                                pictureBox.Refresh();
                                Application.DoEvents();
                            }
                            else image.Dispose();
                            Application.DoEvents();
                        } // for
                    } // for
                } // for

                // Outline pass over all groups after the fill.
                AddAreasPerimeters(SelectionsByHabitat, ref rasteredMapSparseMatrix, ref OccupiedAreas);
            }
            finally
            {
            }
        }





        /// <summary>
        /// Returns only area totals for one polygon list, through the GL path.
        /// </summary>
        public void RasterizePolygonsByAreas(HashSet<PolygonType> validHabitats, List<ExPolygonF> SelectionsByHabitat, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            InternRasterizePolygonsByAreas(validHabitats, SelectionsByHabitat, ref OccupiedAreas, false);
        }

        /// <summary>
        /// Returns only area totals for one polygon list, through the GDI+ path.
        /// </summary>
        public void FASTRasterizePolygonsByAreas(HashSet<PolygonType> validHabitats, List<ExPolygonF> SelectionsByHabitat, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            InternRasterizePolygonsByAreas(validHabitats, SelectionsByHabitat, ref OccupiedAreas, true);
        }

        /// <summary>
        /// Wraps the list as one group keyed by validHabitats and dispatches on useFAST.
        /// </summary>
        private void InternRasterizePolygonsByAreas(HashSet<PolygonType> validHabitats, List<ExPolygonF> SelectionsByHabitat, ref Dictionary<PolygonType, double> OccupiedAreas, bool useFAST)
        {
            try
            {
                GroupedSelectionsList SelectionsByHab = new GroupedSelectionsList();

                SelectionsByHab.Add(validHabitats, SelectionsByHabitat);

                if (useFAST)
                {
                    FASTRasterizePolygonsByOccupiedAreas(SelectionsByHab, ref OccupiedAreas);
                }
                else
                {
                    RasterizePolygonsByOccupiedAreas(SelectionsByHab, ref OccupiedAreas);
                }


            }
            finally
            {
            }
        }

        /// <summary>
        /// The matrix is local and discarded, so only OccupiedAreas reaches the caller; no picture
        /// box is updated.
        /// </summary>
        private void RasterizePolygonsByOccupiedAreas(GroupedSelectionsList SelectionsByHabitat, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            lock (this)
            {

                RasteredMapSparseMatrix rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
                RasterizePolygonsByHabitats(null, SelectionsByHabitat, ref rasteredMapSparseMatrix, ref OccupiedAreas);


            }
        }

        /// <summary>
        /// GDI+ counterpart of the previous method, also keeping only the areas.
        /// </summary>
        private void FASTRasterizePolygonsByOccupiedAreas(GroupedSelectionsList SelectionsByHabitat, ref Dictionary<PolygonType, double> OccupiedAreas)
        {
            lock (this)
            {

                RasteredMapSparseMatrix rasteredMapSparseMatrix = new RasteredMapSparseMatrix();
                FASTRasterizePolygonsByHabitats(null, SelectionsByHabitat, ref rasteredMapSparseMatrix,
                    ref OccupiedAreas);
            }
        }


        /// <summary>
        /// Builds one GraphicsPath per polygon in view pixel coordinates, with the outer ring and
        /// each hole as separate figures. FillPath's default alternate fill mode then leaves holes
        /// that lie inside the outer ring unpainted. Each polygon is cleaned in place first. Output
        /// order is not the input order, and a cancel can leave the list partial or empty.
        /// </summary>
        public List<GraphicsPath> TransformPolysForView(List<ExPolygonF> PolygonList, CoordsRectangle MapCoordsForView, Size TargetViewSize, CoordForPixelPositionFormat ShowCoordsForPixelMode)
        {
            List<GraphicsPath> result = new List<GraphicsPath>();
            if ((PolygonList == null) || (PolygonList.Count == 0)) return result;
            // Each worker collects into its own list, and the lists are merged under a lock at the
            // end.
            Parallel.ForEach(PolygonList,
                () => new List<GraphicsPath>(), 
                (poly, loop, gPathList) => 
                {
                    poly.Clean();
                    // Polygons with no outer ring after cleaning add no path.
                    if ((poly.outer == null) || (poly.outer.Count == 0)) return gPathList;
                    if (ExternCancelProcess.Cancel) return gPathList;
                    GraphicsPath gPath = new GraphicsPath();
                    gPath.AddPolygon(poly.outer.Select(
                        op => ConvertMapCoords2ViewCoords(op, MapCoordsForView, TargetViewSize, ShowCoordsForPixelMode)
                        ).
                        ToArray());
                    if (poly.holes != null)
                    {
                        foreach (List<PointF> hole in poly.holes)
                        {
                            gPath.AddPolygon(hole.Select(
                                op => ConvertMapCoords2ViewCoords(op, MapCoordsForView, TargetViewSize, ShowCoordsForPixelMode)
                                ).
                                ToArray());
                        }
                    }
                    gPathList.Add(gPath);
                    return gPathList;
                },
                (subtotal) => 
                {
                    // On cancel a worker's paths are not merged.
                    if (ExternCancelProcess.Cancel) return;
                    lock (result)
                    {
                        if (subtotal != null) result.AddRange(subtotal);
                    }
                }
                );
            return result;
        }

        #region General Operations

        /// <summary>
        /// Maps a set of selection types to the polygons painted together for them. HashSet keys
        /// compare by reference, so lookups need the same set instance that was added.
        /// </summary>
        private class GroupedSelectionsList:Dictionary<HashSet<PolygonType>,List<ExPolygonF>>{};


        /// <summary>
        /// Groups the fill operations' polygons by selection type. When several operations carry
        /// identical polygon lists, one group keyed by all their selection types is returned, so
        /// the polygons are painted once. Otherwise there is one group per operation type, holding
        /// the concatenated polygons of every operation of that type. Example: operations of types
        /// A and B with equal lists give {selA, selB}; unequal lists give {selA} and {selB}.
        /// </summary>
        private GroupedSelectionsList GroupSelectionsByHabitat()
        {
            GroupedSelectionsList result = new GroupedSelectionsList();

            List<MapOperationReg> SelectionsList = new List<MapOperationReg>();

            foreach (MapOperationReg mapOp in mapMacroOperations.getList())
            {
                if (OperationTypeUtils.IsNotNullFillOperation(mapOp))
                {
                    SelectionsList.Add(mapOp);
                }
            }

            // No fill operations gives an empty grouping, so nothing is painted.
            if (SelectionsList.Count == 0) return result; //nothing is selected

            // A single operation skips this test and takes the per-type path, giving one group.
            if (SelectionsList.Count > 1) // multiple selections...
                if (!SelectionsList.Exists(op => !ExPolygonF.ListsEquals(SelectionsList[0].ExPolygonList, op.ExPolygonList)))
                {
                    HashSet<PolygonType> HabitatEqualPolys = new HashSet<PolygonType>();

                    // gather all together as all are the same polygons...just hstack them.
                    HabitatEqualPolys.UnionWith(SelectionsList.Select(op => PolygonTypeUtils.GetPolygonSelectionForOperation(op.OperationType)));

                    result.Add(HabitatEqualPolys, SelectionsList[0].ExPolygonList);
                    return result;// everything rendered at only one canvas
                }


            // Distinct operation types, each becoming its own group.
            HashSet<OperationType> OperTypes = new HashSet<OperationType>(SelectionsList.Select(
                op => op.OperationType));
            foreach (OperationType opType in OperTypes)
            {
                HashSet<PolygonType> HabitatEqualPolys = new HashSet<PolygonType>();
                HabitatEqualPolys.Add(PolygonTypeUtils.GetPolygonSelectionForOperation(opType));
                result.Add(HabitatEqualPolys, SelectionsList.Where(op => op.OperationType == opType).
                    SelectMany(op => op.ExPolygonList).ToList<ExPolygonF>());

            }// for operations

            return result;
        }









        /// <summary>
        /// Returns true only when operations exist and none of the valid habitats (GetValidHabitats
        /// with true) is a small fresh water selection type. It returns false when the operation
        /// list is null.
        /// </summary>
        private bool AddSmallFreshWatersToLand(HashSet<PolygonType> SelectionHabitats)
        {
            if (mapMacroOperations == null) return false;
            if (mapMacroOperations.GetValidHabitats(true).Overlaps(PolygonTypeUtils.GetSmallFreshWaterSelectionPolyTypes()))
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Scans a rendered tile into matrix runs and per-type areas. The pixel at row y and column
        /// x maps to latitude minute OffsetLatMinutes + rows - y - 1 and longitude minute
        /// OffsetLongMinutes + x. Red pixels whose minute holds a type's habitat extend that type's
        /// run and add the habitat's area. OccupiedAreas receives this tile's totals only.
        /// </summary>
        private void RasterizeMapPortionToSparseMatrix(Bitmap BM, RasteredMapSparseMatrix ListaPixels,
            int OffsetLongMinutes, int OffsetLatMinutes, HashSet<PolygonType> SelectionHabitats,
            out Dictionary<PolygonType, double> OccupiedAreas)
        {
            // The bitmap stays locked until the finally block, which unlocks it even when a format
            // error is thrown.
            BitmapData BMData = BM.LockBits(new Rectangle(0, 0, BM.Width, BM.Height), ImageLockMode.ReadWrite, BM.PixelFormat);

            try
            {
                IntPtr ptr1 = BMData.Scan0;

                int pixelsize = 0;
                // Only 24 and 32 bit formats are read; any other format throws before any data is
                // copied.
                switch (BM.PixelFormat)
                {
                    case PixelFormat.Format24bppRgb:
                        pixelsize = 3;
                        break;

                    case PixelFormat.Format32bppRgb:
                    case PixelFormat.Format32bppPArgb:
                    case PixelFormat.Format32bppArgb:
                        pixelsize = 4;
                        break;

                    default:
                        throw new Exception("Error: pixel format not supported in AnalyzeMap");
                }

                // The pixels are copied once into a managed array, so the parallel rows read plain
                // bytes.
                int bytes = BM.Width * BM.Height * pixelsize;
                byte[] rgbValues = new byte[bytes];

                // Copy the RGB values into the array.
                Marshal.Copy(ptr1, rgbValues, 0, bytes);

                // Packs the presence colour the same way as the pixels below; for red it is
                // 255*65536 = 16711680.
                int RGBPresenceColor = PresenceColor.R * 256 * 256 + PresenceColor.G * 256 + PresenceColor.B;
                Dictionary<PolygonType, double> totalAreas = new Dictionary<PolygonType, double>();


                int rows = BM.Size.Height;
                int cols = BM.Size.Width;
                // Rows run in parallel, and each worker gets its own RangeRecordList with one
                // record per selection type, reused across the rows it handles.
                Parallel.For(0, rows, () => RangeRecordList.HashSetFrom(SelectionHabitats),
                        (int y, ParallelLoopState loop, RangeRecordList RangeHabitats) =>
                        {
                            Application.DoEvents();
                            if (ExternCancelProcess.Cancel) return null;
                            // Row 0 is the top, so it holds the highest latitude. Example: offset
                            // 2400 with 600 rows maps y=0 to 2999 and y=599 to 2400.
                            int LatMinute = OffsetLatMinutes + rows - y - 1;
                            //inicializamos los datos de anchura antes de calcularlos
                            RangeHabitats.ResetRanges();
                            // Each row starts with no open runs; ResetRanges clears any left by
                            // the previous row.
                            int LongMinuteMinusOffset;
                            int RGBPixel;
                            for (int x = 0; x < cols; x++)
                            {
                                // Byte index of pixel x in row y for the tightly packed buffer.
                                int c = (y * cols + x) * pixelsize;
                                if (ExternCancelProcess.Cancel)
                                {
                                    break;
                                }

                                LongMinuteMinusOffset = OffsetLongMinutes + x;
                                // These formats store blue, green, red in memory order; any fourth
                                // byte is ignored.
                                RGBPixel = rgbValues[c + 2] * 65536 + rgbValues[c + 1] * 256 + rgbValues[c];//leemos
                                short LongMinute = (short)(OffsetLongMinutes + x);
                                bool presencia = RGBPixel == RGBPresenceColor;
                                Dictionary<PolygonType, double> SelectedHabs = null;
                                // The cache is queried only for red pixels. Other pixels pass
                                // null, which UpdateRange never reads because presence is false.
                                if (presencia)
                                {
                                    SelectedHabs = areasDBCache.AreasInMinute(LongMinuteMinusOffset, LatMinute);
                                }
                                // After the last column, runs still open are closed at the row's
                                // final minute.
                                RangeHabitats.UpdateRanges(presencia, SelectedHabs, (short)LatMinute, LongMinute);
                            }// bucle de la fila
                             //Rellenamos los que haya al final
                            RangeHabitats.CloseRanges((short)LatMinute, (short)(OffsetLongMinutes + cols - 1));
                            // The same list returns to this worker for its next row; its areas and
                            // ranges keep accumulating until the merge.
                            return RangeHabitats;
                        },//acabado de inicializar parallel.for...primera parte
                        (RangeRecordList RangeHabitats) =>//segunda parte
                        {
                            // Runs once per worker, merging its totals and ranges under one lock.
                            // It is skipped when a cancel is set.
                            if (ExternCancelProcess.Cancel) return;
                            lock (totalAreas)
                            {
                                foreach (RangeRecord RangeH in RangeHabitats)
                                {
                                    if (!totalAreas.ContainsKey(RangeH.Habitat)) totalAreas.Add(RangeH.Habitat, 0);
                                    totalAreas[RangeH.Habitat] += RangeH.Area;
                                    ListaPixels.AddRasteredMapSparseMatrix(RangeH.ListaRangos);
                                }
                            }
                        }); // parallel for terminado

                // When canceled, the method returns with an empty dictionary even if some workers
                // already merged their ranges.
                OccupiedAreas = new Dictionary<PolygonType, double>();
                if (ExternCancelProcess.Cancel) return;
                foreach (PolygonType Habitat in totalAreas.Keys)
                {
                    OccupiedAreas.Add(Habitat, totalAreas[Habitat]);
                }
            } // for try
            finally { BM.UnlockBits(BMData); }
        }

        

        /// <summary>
        /// Maps a map coordinate to a pixel in a view showing MapCoordsForView, with Y flipped so
        /// that higher map values are nearer the top. Example: a view of 10 to 20 by 40 to 50 on
        /// 600x600 maps (12.5, 45) to X=2.5/(10/600)=150 and Y=600-5/(10/600)=300, in pixel-start
        /// mode.
        /// </summary>
        public static Point ConvertMapCoords2ViewCoords(PointF MapCoords, CoordsRectangle MapCoordsForView, Size TargetViewSize, CoordForPixelPositionFormat ShowCoordsForPixelMode)
        {
            // recover contents from params for easier understanding and faster access
            double mapcorLeft = MapCoordsForView.Left;
            double mapcorRight = MapCoordsForView.Right;
            double mapcorUp = MapCoordsForView.Up;
            double mapcorDown = MapCoordsForView.Down;
            double mapcorWidth = mapcorRight - mapcorLeft;
            double mapcorHeight = mapcorUp - mapcorDown;
            double viewWidth = TargetViewSize.Width;
            double viewHeight = TargetViewSize.Height;

            // adjust for different forms of interpreting pixels dimensions
            var correctionForMinPixels = 0.0;
            // Middle and end modes shift the result back by half a pixel and by one pixel.
            switch (ShowCoordsForPixelMode)
            {
                case CoordForPixelPositionFormat.ShowCoordOfPixelStart: correctionForMinPixels = 0.0; break;
                case CoordForPixelPositionFormat.ShowCoordOfPixelMiddle: correctionForMinPixels = 0.5; break;
                case CoordForPixelPositionFormat.ShowCoordOfPixelEnd: correctionForMinPixels = 1.0; break;
            }

            // ViewCoord= ((MapCoord - MapCoordsForView minimum)   /  MapCoordsForView width)    * TargetViewSize

            return new Point
            {
                X = (int)Math.Round((MapCoords.X - mapcorLeft) / (mapcorWidth / viewWidth) - correctionForMinPixels),
                Y = (int)Math.Round(viewHeight - (MapCoords.Y - mapcorDown) / (mapcorHeight / viewHeight) - correctionForMinPixels)
            };
        }

        /// <summary>
        /// Tracks the run of consecutive qualifying cells for one selection type along a row,
        /// writing each finished run into its own matrix and summing the area of every qualifying
        /// cell. Example: with offset 100, qualifying cells at x=1..3 open a run at 101 and the
        /// miss at x=4 writes 101..103.
        /// </summary>
        private class RangeRecord
        {
            public bool newRange = false;
            public short rangeInit = 0;
            public PolygonType Habitat;

            public void UpdateRange(bool presencia, Dictionary<PolygonType, double> selectedHabs, short LatMinutes, short rangepos)
            {
                PolygonType HabitatSel = PolygonTypeUtils.GetHabitatTypeForSelectionType(Habitat);
                // Short-circuit evaluation keeps a null selectedHabs from being read when presence
                // is false.
                if (presencia && selectedHabs.ContainsKey(HabitatSel))
                {
                    if (!newRange)
                    {
                        rangeInit = rangepos;
                        newRange = true;
                    }
                    // Area is never reset by ResetRanges, so it holds the worker's total across
                    // all its rows and is merged once.
                    Area += selectedHabs[HabitatSel];
                }
                else
                {
                    //añadimos el range si toca
                    if (newRange)
                    {
                        // A run ends at the column before the first miss.
                        short lastpos = (short)(rangepos - 1);
                        if (lastpos >= rangeInit)
                        {
                            ListaRangos.AddOccupiedRangeL(LatMinutes, rangeInit, lastpos, Habitat);
                        }
                        newRange = false;
                    }
                }// presencia
            }// update

            /// <summary>
            /// Writes a run that reaches the row's last column. It leaves newRange set; the next
            /// ResetRanges clears it.
            /// </summary>
            public void CloseRange(short LatMinutes, short rangepos)
            {
                if (newRange)
                {
                    if (rangepos >= rangeInit)
                    {
                        ListaRangos.AddOccupiedRangeL(LatMinutes, rangeInit, rangepos, Habitat);
                    }
                }
            }

            public double Area = 0;
            public RasteredMapSparseMatrix ListaRangos = new RasteredMapSparseMatrix();
        }// rangerecord

        /// <summary>
        /// A set of RangeRecord objects compared by reference, so every record HashSetFrom adds is
        /// kept.
        /// </summary>
        private class RangeRecordList : HashSet<RangeRecord>
        {
            public void ResetRanges()
            {
                foreach (RangeRecord rRecord in this)
                {
                    rRecord.newRange = false;
                    rRecord.rangeInit = 0;
                }
            }

            public void CloseRanges(short LatMinutes, short rangepos)
            {
                foreach (RangeRecord rRecord in this)
                {
                    rRecord.CloseRange(LatMinutes, rangepos);
                }
            }
            public void UpdateRanges(bool presencia, Dictionary<PolygonType, double> selectedHabs, short LatMinutes, short rangeinit)
            {
                foreach (RangeRecord rRecord in this)
                {
                    rRecord.UpdateRange(presencia, selectedHabs, LatMinutes, rangeinit);
                }
            }


            /// <summary>
            /// Builds one closed, empty record for each selection type; an empty set gives an empty
            /// list and the scan records nothing.
            /// </summary>
            public static RangeRecordList HashSetFrom(HashSet<PolygonType> habitats)
            {
                RangeRecordList result = new RangeRecordList();
                foreach (PolygonType habitat in habitats)
                {
                    RangeRecord rRecord = new RangeRecord();
                    rRecord.Habitat = habitat;
                    rRecord.newRange = false;
                    rRecord.rangeInit = 0;
                    result.Add(rRecord);
                }
                return result;
            }
        }
        #endregion
    }
}
