/*
 * Measures how much of a hull's area falls on allowed habitats, for hulls built from a map's
 * operation list. Each instance takes a reference on the shared AreasDBCache when it is built and
 * gives it back in its finalizer. Convex, concave (alpha-shape) and density-estimation hulls go
 * through the same last step: the polygons are passed to a GDIRasterizer, and the per-habitat
 * areas it returns are summed. RasterizePolygonsByAreas is tried first, with
 * FASTRasterizePolygonsByAreas as the fallback if it throws. The concave variant also adds
 * database areas for orphan points. A cancellation flag in ExternCancelProcess is read after the
 * long steps and turns the result into 0.
 */
using ModestRLib.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TorleNo
{
    public class CalculadorAreas
    {
        AreasDBCache areasDBCache;
        MapProperties mapProperties;
        /// <summary>
        /// Created on first use and reused by later calls on this instance; every rasterizing call
        /// runs inside a lock on it.
        /// </summary>
        GDIRasterizer gDIRasterizer = null;


        public CalculadorAreas(MapProperties mapProperties)
        {
            this.mapProperties = mapProperties;
            this.areasDBCache = AreasDBCache.GetAreasDBCache(mapProperties);
        }
        /// <summary>
        /// The reference is released only when the garbage collector finalizes this object, so the
        /// shared cache's user count follows collection timing.
        /// </summary>
        ~CalculadorAreas()
        {
            AreasDBCache.ReleaseAreasDBCache();
        }

        /// <summary>
        /// Returns 0 for a null, empty or too-small input, when the hull built from operationList
        /// is empty, or on cancellation; otherwise it returns the summed allowed-habitat area
        /// inside convexhullArea.
        /// </summary>
        public double GetConvexHullArea(MapMacroOperationList operationList, List<ExPolygonF> convexhullArea, HashSet<PolygonType> Allowedhabitats, ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            double Totalhullarea = 0.0;

            if (convexhullArea == null || convexhullArea.Count == 0)
                return 0.0;

            if (GeometryUtils.CheckAreaIsTooSmall(convexhullArea))
                return 0.0;

            ConvexConcaveHull chull = new ConvexConcaveHull();

            try
            {
                // This hull is only checked for being non-empty; the area is measured on
                // convexhullArea as it was passed in.
                List<ExPolygonF> debugStraightHull = chull.CilindricConvexHull(operationList, true, true, false);
                if (debugStraightHull == null || debugStraightHull.Count == 0)
                    return 0.0;
            }
            catch
            {
                throw;
            }


            #region alterantivo indiferente
            try
            {

                if (gDIRasterizer == null)
                {
                    gDIRasterizer = new GDIRasterizer(mapProperties, ref ExternCancelProcess);
                }
                Dictionary<PolygonType, double> Values = null;
                lock (gDIRasterizer)
                {
                    gDIRasterizer.RasterizePolygonsByAreas(Allowedhabitats, convexhullArea, ref Values);

                }
                if (ExternCancelProcess.Cancel)
                    return 0.0;

                // The result is the sum of every per-habitat area the rasterizer put into Values.
                Totalhullarea = Values.Values.Sum();
            }
            catch
            {
                // Any exception on the main path, including one thrown while creating the
                // rasterizer, leads to a second try with the fast method; an exception there
                // propagates.
                if (gDIRasterizer == null)
                {
                    gDIRasterizer = new GDIRasterizer(mapProperties, ref ExternCancelProcess);
                }
                Dictionary<PolygonType, double> Values = null;
                lock (gDIRasterizer)
                {
                    gDIRasterizer.FASTRasterizePolygonsByAreas(Allowedhabitats, convexhullArea, ref Values);
                }
                if (ExternCancelProcess.Cancel)
                    return 0.0;

                Totalhullarea = Values.Values.Sum();
            }
            #endregion

            return Totalhullarea;
        }

        /// <summary>
        /// Without selection data, an alpha-shape hull is built from operationList on a refreshed
        /// background task; with selection data, the hull and orphan points come from mapRasterdata
        /// instead. The polygons are then measured, with up to three attempts.
        /// </summary>
        public double GetConcaveHullArea(MapMacroOperationList operationList,
            RasteredMapSparseMatrix mapRasterdata, double AlphaRadius,
            ConvexConcaveHull.DistanceStyle DistanceStyle,
            HashSet<PolygonType> Allowedhabitats,
            ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            try
            {
                List<PointF> orphanPoints = null;

                ConvexConcaveHull ophull = new ConvexConcaveHull();
                List<ExPolygonF> concavehullArea = null;
                try
                {
                    // A ref parameter can't be captured by a lambda, so the lambda gets this local
                    // copy instead.
                    var lExternCancelProcess = ExternCancelProcess;

                    if (!operationList.ContainsSelectionData())
                    {
                        TaskUtils.RunTaskWithRefresh(null, () =>
                        {
                            concavehullArea = ophull.AlphaShapeHull(operationList, AlphaRadius, DistanceStyle, out orphanPoints, ref lExternCancelProcess);
                        }
                            , ref ExternCancelProcess);

                        // Cancellation or an empty alpha shape returns 0 before any rasterizing is
                        // done.
                        if (ExternCancelProcess.Cancel || concavehullArea == null || concavehullArea.Count == 0)
                            return 0.0;
                    }

                }
                catch
                {
                    throw;
                }
                if (operationList.ContainsSelectionData())//Prototipo DE RASTERIZACION SOLO PARA PARCHES
                {
                    concavehullArea = mapRasterdata.GetAlphaShapeHull(AlphaRadius, DistanceStyle, out orphanPoints, ref ExternCancelProcess);
                }
                if (concavehullArea == null || concavehullArea.Count == 0)
                    return 0.0;

                // Up to three attempts, with a 100 ms pause after a failure. If the first two
                // throw and the third works, its result is returned; if the third throws, the
                // exception propagates. A cancellation before any success leaves hullArea at 0.
                int tentativos = 0;
                double hullArea = 0;
                while (tentativos < 3 && !ExternCancelProcess.Cancel)
                {
                    try
                    {
                        ++tentativos;
                        hullArea = GetConcaveHullArea(concavehullArea, orphanPoints, Allowedhabitats, ref ExternCancelProcess);
                        break;
                    }
                    catch
                    {
                        if (tentativos >= 3)
                            throw;

                        if (!ExternCancelProcess.Cancel)
                            System.Threading.Thread.Sleep(100);
                    }
                }
                return hullArea;

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Adds two parts: the rasterized allowed-habitat area inside the concave polygons, and the
        /// database areas of the allowed habitats in the minute cell of each orphan point.
        /// </summary>
        public double GetConcaveHullArea(List<ExPolygonF> concavehullArea, List<PointF> orphanPoints, HashSet<PolygonType> Allowedhabitats,
            ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            double Totalhullarea = 0.0;

            if (GeometryUtils.CheckAreaIsTooSmall(concavehullArea))
                return 0.0;

            HullingTransform ht = new HullingTransform();

            try
            {
                try
                {
                    if (concavehullArea != null && concavehullArea.Count > 0)
                    {
                        #region alterantivo indiferente

                        try
                        {
                            if (gDIRasterizer == null)
                            {
                                gDIRasterizer = new GDIRasterizer(mapProperties, ref ExternCancelProcess);
                            }
                            Dictionary<PolygonType, double> Values = null;
                            lock (gDIRasterizer) {
                                gDIRasterizer.RasterizePolygonsByAreas(Allowedhabitats, concavehullArea, ref Values);

                            }
                            if (ExternCancelProcess.Cancel)
                                return 0.0;

                            Totalhullarea = Values.Values.Sum();
                        }
                        catch
                        {
                            if (gDIRasterizer == null)
                            {
                                gDIRasterizer = new GDIRasterizer(mapProperties, ref ExternCancelProcess);
                            }
                            Dictionary<PolygonType, double> Values = null;
                            lock (gDIRasterizer)
                            {
                                gDIRasterizer.FASTRasterizePolygonsByAreas(Allowedhabitats, concavehullArea, ref Values);
                            }
                            if (ExternCancelProcess.Cancel)
                                return 0.0;
                            Totalhullarea = Values.Values.Sum();
                        }

                        #endregion
                    }

                    // Each orphan point counts on its own, so two points in the same minute cell
                    // add that cell's area twice.
                    if (orphanPoints != null)
                    {
                        foreach (PointF point in orphanPoints)
                        {
                            int minCoordX = CoordsUtils.CoordToLinearMinute(point.X, CoordType.Longitude);
                            int minCoordY = CoordsUtils.CoordToLinearMinute(point.Y, CoordType.Latitude);

                            Dictionary<PolygonType, double> habsAreasInMinute = areasDBCache.AreasInMinute(minCoordX, minCoordY);

                            foreach (PolygonType habitat in Allowedhabitats)
                            {
                                // Each allowed type is first mapped with
                                // GetHabitatTypeForSelectionType and the mapped key is looked up;
                                // a type with no entry in the cell adds nothing.
                                var etiahab = PolygonTypeUtils.GetHabitatTypeForSelectionType(habitat);
                                if (habsAreasInMinute.ContainsKey(etiahab))
                                    Totalhullarea += habsAreasInMinute[etiahab];
                            }
                        }
                    }
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
            }
            return Totalhullarea;
        }

        /// <summary>
        /// Refuses operation lists that contain selection data. Otherwise it sets options for a
        /// simulated density hull built from samples only, with the given cell size in minutes, and
        /// measures the polygons it returns.
        /// </summary>
        public double GetDensityHullArea(MapMacroOperationList operationList, int CellSizeMinutes, HashSet<PolygonType> Allowedhabitats,
            ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            try
            {
                List<PointF> orphanPoints = null;
                var ophull = new HullingOptions();

                ophull.AddHullAsArea = false; //Adds resulted hulling polygonal to database table usable as population.
                ophull.HullMode = EOOCalculationMode.DensityEstimation;
                ophull.IncludeAreas = false;
                ophull.IncludeSamples = true;
                ophull.Simulation = true;

                ophull.SubstituteByHull = false;
                ophull.DensityHullOptions.CellSizeMinutes = CellSizeMinutes;
                ophull.DensityHullOptions.ForceManualBandwith = false;
                ophull.DensityHullOptions.SmoothCorrectionFactor = 1;

                List<ExPolygonF> concavehullArea = null;

                if (operationList.ContainsSelectionData())
                    throw new Exception("Error: GetDensityHullArea cannot be aplied on range maps");

                try
                {
                    bool res = HullingTransform.CalculateHullForMapCancelable(operationList, ophull, out concavehullArea, out orphanPoints, false, ref ExternCancelProcess);
                    // A false result, an empty hull or a cancellation all return 0.
                    if (!res || concavehullArea == null || concavehullArea.Count == 0 || ExternCancelProcess.Cancel)
                        return 0.0;
                }
                catch
                {
                    throw;
                }
                double hullArea = GetDensityHullArea(concavehullArea, Allowedhabitats, ref ExternCancelProcess);

                return hullArea;

            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Unlike the other measuring methods, the fallback here runs inside the same lock, so the
        /// rasterizer stays held for both tries; an exception from the fallback propagates.
        /// </summary>
        public double GetDensityHullArea(List<ExPolygonF> DensityhullArea, HashSet<PolygonType> Allowedhabitats,
            ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            double Totalhullarea = 0.0;

            if (GeometryUtils.CheckAreaIsTooSmall(DensityhullArea))
                return 0.0;

            HullingTransform ht = new HullingTransform();

            try
            {

                if (DensityhullArea != null && DensityhullArea.Count > 0)
                {
                    if (gDIRasterizer == null)
                    {
                        gDIRasterizer = new GDIRasterizer(mapProperties, ref ExternCancelProcess);
                    }
                    Dictionary<PolygonType, double> Values = null;
                    lock (gDIRasterizer)
                    {
                        try
                        {
                            gDIRasterizer.RasterizePolygonsByAreas(Allowedhabitats, DensityhullArea, ref Values);
                        }
                        catch
                        {
                            gDIRasterizer.FASTRasterizePolygonsByAreas(Allowedhabitats, DensityhullArea, ref Values);
                        }
                    }
                    if (ExternCancelProcess.Cancel)
                        return 0.0;


                    Totalhullarea = Values.Values.Sum();
                }

            }
            catch
            {
                throw;
            }

            return Totalhullarea;
        }
    }
}
