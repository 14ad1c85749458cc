/*
 * Builds hull polygons around a species map's data and writes them back into the map as selection
 * operations, one per valid habitat. GetHullPointsFromMap collects the input points for the chosen
 * mode. CalculateHullForMapCancelable turns those points into ExPolygonF lists using a convex
 * hull, an alpha-shape concave hull or a kernel density zone. The ApplyHullToMapCancelable
 * overloads run the whole path and can first remove existing areas and samples, keeping orphan
 * samples when asked. One ExternCancelation is passed by ref through every step and checked
 * between stages, and a ThreadAbortException becomes a false result.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ModestRLib.Geometry;
using System.Threading;
using System;

namespace TorleNo
{
    public class HullingTransform
    {
        /// <summary>
        /// Only the MapaEspecies overload of ApplyHullToMapCancelable reports these values.
        /// EOOModeNone is the initial value and stays set when mode None returns true; NoError is
        /// set only once option validation has passed.
        /// </summary>
        public enum HullErrorStatus { MapNotProcessed, EOOModeNone, MapDontComplyOptions, EOOModeNotSupported, Canceled, CannotCalculate, NoError }
        /// <summary>
        /// Picks the input points by hull mode. None and any unlisted mode return null, which
        /// CalculateHullForMapCancelable treats as failure. The concave mode ignores both include
        /// flags and always uses every sample.
        /// </summary>
        public static List<PointF> GetHullPointsFromMap(MapMacroOperationList operationList, HullingOptions HullShapeOptions)
        {
            switch (HullShapeOptions.HullMode)
            {
                case EOOCalculationMode.ConvexHull:
                    return GetConvexHullPointsFromMap(operationList, HullShapeOptions.IncludeSamples, HullShapeOptions.IncludeAreas);
                case EOOCalculationMode.ConcaveHull:
                    return GetAlphaShapePointsFromMap(operationList);
                case EOOCalculationMode.DensityEstimation:
                    return GetKernelHullPointsFromMap(operationList, HullShapeOptions.DensityHullOptions.AvoidDuplicatedSamples);
                default:
                    return null;
            }
        }
        /// <summary>
        /// Sample points come from GetNotDuplicatedSamples with argument 5, and area points are the
        /// outer-ring vertices of every polygon, so holes contribute nothing. If both flags are
        /// off, or the map has neither kind of data, the result is an empty list rather than null.
        /// </summary>
        public static List<PointF> GetConvexHullPointsFromMap(MapMacroOperationList operationList, bool includeSamples, bool includeAreas)
        {
            List<PointF> pointsForHull = new List<PointF>();

            if (includeSamples && operationList.ContainsSamples(true))
                pointsForHull.AddRange(operationList.GetNotDuplicatedSamples(true, 5));

            if (includeAreas && operationList.ContainsSelectionData())
                pointsForHull.AddRange(operationList.GetAllExPolygons().SelectMany(op => op.outer));

            return pointsForHull;
        }
        /// <summary>
        /// Duplicates are kept here, unlike the convex path. A map without samples yields an empty
        /// list.
        /// </summary>
        public static List<PointF> GetAlphaShapePointsFromMap(MapMacroOperationList operationList)
        {
            List<PointF> pointsForHull = new List<PointF>();

            if (operationList.ContainsSamples(true))
                pointsForHull.AddRange(operationList.GetAllSamples(true));

            return pointsForHull;
        }
        /// <summary>
        /// The density option decides whether duplicated samples are filtered, using the same
        /// argument 5 as the convex path, or all samples are passed on.
        /// </summary>
        public static List<PointF> GetKernelHullPointsFromMap(MapMacroOperationList operationList, bool AvoidDuplicatedForKernel)
        {
            if (AvoidDuplicatedForKernel)
                return operationList.GetNotDuplicatedSamples(true, 5);
            else
                return operationList.GetAllSamples(true);
        }
        /// <summary>
        /// Asks the matching hull engine whether a hull can be built, without changing the map.
        /// Mode None and unlisted modes report true unless cancellation was already requested.
        /// </summary>
        public static bool TestHullAppliableToMapCancelable(Form owner, MapMacroOperationList operationList, HullingOptions HullShapeOptions, ref TaskUtils.ExternCancelation ExternCancel)
        {
            try
            {
                switch (HullShapeOptions.HullMode)
                {
                    case EOOCalculationMode.ConvexHull:
                        var conhull = new ConvexConcaveHull();
                        // TestCilindricConvexHull takes the areas flag before the samples flag,
                        // which is the reverse of GetConvexHullPointsFromMap's parameter order.
                        return conhull.TestCilindricConvexHull(operationList, HullShapeOptions.IncludeAreas, HullShapeOptions.IncludeSamples, false);
                    case EOOCalculationMode.ConcaveHull:
                        var concahull = new ConvexConcaveHull();
                        return concahull.TestAlphaShapeHullNotNull(operationList, HullShapeOptions.AlphaValue, HullShapeOptions.DistanceStyle, ref ExternCancel);
                    case EOOCalculationMode.DensityEstimation:
                        return KernelSmooth.TestHullAppliableToMap(operationList, HullShapeOptions.DensityHullOptions.AvoidDuplicatedSamples);
                    default:
                        if (ExternCancel.Cancel)
                            return false;
                        return true;
                }
            }
            catch (ThreadAbortException)
            {
                return false;
            }
        }
        /// <summary>
        /// Mutates operationList in place unless Simulation is set. In that case only
        /// visualTemplate is filled with a preview of the hull, and the list is left as it was.
        /// Mode None returns true with a null template. A false result covers cancellation,
        /// calculation failure, an empty hull, or any exception while editing the list.
        /// </summary>
        public static bool ApplyHullToMapCancelable(ref MapMacroOperationList operationList, HullingOptions HullShapeOptions,
                                                                            out VisualUserSelection visualTemplate,
                                                                            bool showProgressIfAvailable, ref TaskUtils.ExternCancelation ExternCancel)

        {
            visualTemplate = null;
            try
            {
                if (HullShapeOptions.HullMode == EOOCalculationMode.None)
                    return true;


                List<ExPolygonF> shapeHullArea = null;
                List<PointF> orphanPoints = null;
                // innerOpsList refers to the same list object as operationList, so the hull is
                // calculated from the list before any of the edits below.
                var innerOpsList = operationList;
                bool shapeOK = true;

                shapeOK = CalculateHullForMapCancelable(innerOpsList, HullShapeOptions, out shapeHullArea, out orphanPoints, showProgressIfAvailable, ref ExternCancel);

                if (ExternCancel.Cancel || !shapeOK)
                    return false;

                if (shapeHullArea == null || shapeHullArea.Count == 0)
                {
                    return false;
                }
                else
                {
                    try
                    {
                        if (HullShapeOptions.Simulation)
                        {
                            visualTemplate = new VisualUserSelection("", "", shapeHullArea);
                        }
                        else
                        {
                            // The hull operations are built before any ops are cleared, so the
                            // habitats are read from the list as it was before the substitution.
                            var hullOpList = CreateHullMapOperations(operationList, shapeHullArea);


                            var validHabitatsString = operationList.GetValidHabitats(true);

                            // Substitution clears the included kinds of data before the hull ops
                            // are appended. Without it, the hull is simply added on top of the
                            // existing areas and samples.
                            if (HullShapeOptions.SubstituteByHull)
                            {
                                if (HullShapeOptions.IncludeAreas)
                                {
                                    // It is necessary to remove all areas when substituting by hull (either concave or convex)
                                    operationList.ClearSelectionOps();
                                }
                                if (HullShapeOptions.IncludeSamples)
                                {
                                    List<MapFillSampleOperation> OrphanSamples = null;

                                    // If this option is active, the samples which are not on the hull are preserved
                                    if (HullShapeOptions.KeepOrphanSamples && orphanPoints != null && orphanPoints.Count > 0)
                                    {
                                        OrphanSamples = new List<MapFillSampleOperation>();

                                        foreach (var sample in operationList.GetSampleOps(true))
                                        {
                                            if (orphanPoints.Contains(sample.PointSampleF))
                                                OrphanSamples.Add(sample);
                                        }
                                    }
                                    // Samples are cleared only after the orphans have been
                                    // collected, because the orphans are taken from the current
                                    // sample ops.
                                    operationList.ClearSampleOps();
                                    if (OrphanSamples != null)
                                    {
                                        foreach (var sample in OrphanSamples)
                                        {
                                            operationList.AddOp(sample);
                                        }
                                    }
                                }
                            }

                            // The hull ops are appended last, after any clearing, so they are
                            // never removed by the ClearSelectionOps call above.
                            operationList.AddOpList(hullOpList);
                        }
                        return true;

                    }
                    catch
                    {
                        if (ExternCancel.Cancel)
                            return false;
                        return false;
                    }
                    finally
                    {
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return false;
            }

        }
        /// <summary>
        /// Uses the list's valid habitats, with the argument true, as the set of habitats to fill
        /// with the hull.
        /// </summary>
        public static MapMacroOperationList CreateHullMapOperations(MapMacroOperationList operationList, List<ExPolygonF> shapeHullArea)
        {
            var validHabitatsString = operationList.GetValidHabitats(true);

            return CreateHullMapOperations(validHabitatsString, shapeHullArea);
        }
        /// <summary>
        /// Makes one consolidated operation per habitat, and all of them share the same
        /// shapeHullArea list instance. For example, two valid habitats give two ops that point to
        /// one polygon list. An empty habitat set gives an empty operation list.
        /// </summary>
        public static MapMacroOperationList CreateHullMapOperations(HashSet<PolygonType> validHabitats, List<ExPolygonF> shapeHullArea)
        {
            MapMacroOperationList hullOpList = new MapMacroOperationList();

            foreach (var habitat in validHabitats)
            {
                MapOperationReg op = new MapOperationReg();
                op.ExPolygonList = shapeHullArea;
                op.OperationType = PolygonTypeUtils.GetOperationForPolygonSelection(habitat);
                op.Consolidated = true;

                hullOpList.AddOp(op);
            }

            return hullOpList;
        }


        /// <summary>
        /// Checks the map and gathers points, then delegates to the point-list overload. When areas
        /// are included and the map already has selection data, it returns false, because the hull
        /// cannot be built over an existing polygon map. Empty input or a pending cancellation also
        /// returns false.
        /// </summary>
        public static bool CalculateHullForMapCancelable(MapMacroOperationList operationList, HullingOptions HullShapeOptions, out List<ExPolygonF> shapeHullArea, out List<PointF> orphanPoints,
                                                                bool showProgress, ref TaskUtils.ExternCancelation ExternCancel)
        {
            shapeHullArea = null;
            orphanPoints = null;
            if (HullShapeOptions.HullMode == EOOCalculationMode.None)
                return true;

            if (HullShapeOptions.IncludeAreas && operationList.ContainsSelectionData())
            {
                //It cannot calculate EOO over an existing habitat map (polygon)
                return false;
            }

            if (operationList == null)
                return false;

            var pointsForHull = GetHullPointsFromMap(operationList, HullShapeOptions);

            if (pointsForHull == null || pointsForHull.Count == 0 || ExternCancel.Cancel)
                return false;

            // The species name is passed on for the density progress display.
            string specName = operationList.SpeciesName;

            return CalculateHullForMapCancelable(pointsForHull, HullShapeOptions, out shapeHullArea, out orphanPoints, showProgress, specName, ref ExternCancel);
        }

        /// <summary>
        /// Computes the hull from raw points. Cancellation is checked on entry and again after the
        /// calculation. An empty or null hull, cancellation, or any exception all yield false. The
        /// out parameters start as null, so callers never see stale values.
        /// </summary>
        public static bool CalculateHullForMapCancelable(List<PointF> pointList, HullingOptions HullShapeOptions, out List<ExPolygonF> shapeHullArea,
                                                                    out List<PointF> orphanPoints, bool showProgress, string speciesName, ref TaskUtils.ExternCancelation ExternCancel)

        {
            shapeHullArea = null;
            orphanPoints = null;
            if (ExternCancel.Cancel)
                return false;
            if (HullShapeOptions.HullMode == EOOCalculationMode.None)
                return true;

            try
            {
                switch (HullShapeOptions.HullMode)
                {
                    case EOOCalculationMode.ConvexHull:
                        var conhull = new ConvexConcaveHull();
                        shapeHullArea = conhull.CilindricConvexHull(pointList, false);
                        break;
                    case EOOCalculationMode.ConcaveHull:
                        var concahull = new ConvexConcaveHull();

                        // Only this mode fills orphanPoints; the engine may also stop early
                        // through ExternCancel.
                        shapeHullArea = concahull.AlphaShapeHull(pointList, HullShapeOptions.AlphaValue, HullShapeOptions.DistanceStyle, out orphanPoints, ref ExternCancel);

                        break;

                    case EOOCalculationMode.DensityEstimation:
                        if (showProgress)
                        {
                            // The progress routine writes its cancel result straight into
                            // ExternCancel.Cancel, so a user cancel there also becomes visible to
                            // the caller. Its message is discarded.
                            KernelSmooth interKernel = KernelSmooth.CalculateDensityWithProgress(pointList, HullShapeOptions.DensityHullOptions, true,
                                                                                            speciesName, out shapeHullArea, out string message, out ExternCancel.Cancel);
                            if (ExternCancel.Cancel)
                                return false;
                        }
                        else
                        {
                            // Without progress, the density grid is smoothed and then the selected
                            // zone is extracted as polygons, in that order.
                            var kernel = new KernelSmooth(pointList);
                            kernel.KernelSmoothing(HullShapeOptions.DensityHullOptions, false);
                            shapeHullArea = kernel.SelectedZoneHull();
                        }
                        break;
                }
                if (ExternCancel.Cancel)
                    return false;
                if (shapeHullArea == null || shapeHullArea.Count == 0)
                {
                    return false;
                }
                return true;

            }
            catch (ThreadAbortException)
            {
                return false;
            }
            catch
            {
                if (ExternCancel.Cancel)
                    return false;
                return false;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Runs the full hull application on a species map. It reads the map's macro operations,
        /// checks the options against the map's content, and reports any problem through hullerror
        /// and message. The result is packed back into RawMacroFile, and the map is marked as not
        /// rasterized.
        /// </summary>
        public static bool ApplyHullToMapCancelable(Form owner, ref MapaEspecies mapa, MapProperties mapProperties, HullingOptions hullingOptions, bool showProgressIfAvailable,
                                                    ref TaskUtils.ExternCancelation ExternCancel,
                                                    out string message, out HullErrorStatus hullerror)
        {
            try
            {
                hullerror = HullErrorStatus.EOOModeNone;
                message = "";

                List<ExPolygonF> shapeHullArea = null;

                if (hullingOptions.HullMode == EOOCalculationMode.None)
                    return true;

                var operationList = mapa.GetMapMacroFile(mapProperties);

                bool hasareas = operationList.ContainsSelectionData();
                bool hassamples = operationList.ContainsSamples(true);

                // Area-based hulls need the map to be processed, because they are taken from its
                // raster data below.
                if (hullingOptions.IncludeAreas & hasareas)
                {
                    if (mapa.EstaProcesado(mapProperties) == false)
                    {
                        hullerror = HullErrorStatus.MapNotProcessed;
                        message = "Map is not processed. Cannot apply hull.";
                        return false;
                    }
                }
                // Fails when samples are excluded, there are no areas, and samples exist. For
                // example, with IncludeSamples false and a samples-only map, there is nothing the
                // options allow to be hulled.
                if ((!hullingOptions.IncludeSamples && !hasareas) & hassamples)
                {
                    hullerror = HullErrorStatus.MapDontComplyOptions;
                    message = "Map has only occurrences. Cannot apply hull.";
                    return false;
                }
                // Fails whenever areas are excluded and there are no samples. This also covers a
                // map with neither kind of data, even though the message mentions areas.
                if ((!hullingOptions.IncludeAreas) & !hassamples)
                {
                    hullerror = HullErrorStatus.MapDontComplyOptions;
                    message = "Map has only areas. Cannot apply hull.";
                    return false;
                }

                // The samples are checked against the map properties before any points are read
                // for the hull.
                operationList.CheckSamplesIfNeeded(mapProperties);

                List<PointF> orphanPoints = null;
                bool shapeOK = true;
                hullerror = HullErrorStatus.NoError;
                // The earlier check guarantees the map is processed whenever areas are included
                // and present, so this branch is taken exactly in that case. Only ConvexHull is
                // supported here, and it is taken from the raster's containing convex hull. Every
                // other mode fails with EOOModeNotSupported.
                if (mapa.EstaProcesado(mapProperties) && (hullingOptions.IncludeAreas & hasareas))
                {
                    switch (hullingOptions.HullMode)
                    {
                        case EOOCalculationMode.ConvexHull:
                            shapeHullArea = mapa.GetRasterData().GetContainingConvexHull();
                            break;
                        default:
                            message = "Error in CalcularAreasEspecie: EOOmode not supported";
                            hullerror = HullErrorStatus.EOOModeNotSupported;
                            return false;
                    }
                }
                else
                {
                    // With no included areas present, the hull is computed from points as in the
                    // other overload, which can also yield orphan points.
                    shapeOK = CalculateHullForMapCancelable(operationList, hullingOptions, out shapeHullArea, out orphanPoints, showProgressIfAvailable, ref ExternCancel);
                }

                if (ExternCancel.Cancel)
                {
                    hullerror = HullErrorStatus.Canceled;
                    message = "Canceled by user.";
                    return false;
                }

                if (shapeOK == false || shapeHullArea == null || shapeHullArea.Count == 0)
                {
                    hullerror = HullErrorStatus.CannotCalculate;
                    message = "Not enough data to calculate hull or empty hull.";
                    return false;
                }

                // These ops are built like CreateHullMapOperations, but the list also carries the
                // species taxonomy.
                var hullOpList = new MapMacroOperationList();
                hullOpList.MapTaxonomy = mapa.TaxonomiaEspecie;

                var validHabitatsString = operationList.GetValidHabitats(true);

                foreach (var habitat in validHabitatsString)
                {
                    MapOperationReg op = new MapOperationReg();
                    op.ExPolygonList = shapeHullArea;
                    op.OperationType = PolygonTypeUtils.GetOperationForPolygonSelection(habitat);
                    op.Consolidated = true;

                    hullOpList.AddOp(op);
                }

                if (hullingOptions.SubstituteByHull)
                {
                    if (hullingOptions.IncludeAreas)
                    {
                        operationList.ClearSelectionOps();

                    }
                    if (hullingOptions.IncludeSamples)
                    {
                        List<MapFillSampleOperation> OrphanSamples = null;

                        // The same orphan-preserving substitution as in the other overload: only
                        // exact point matches survive ClearSampleOps.
                        if (hullingOptions.KeepOrphanSamples && orphanPoints != null && orphanPoints.Count > 0)
                        {
                            OrphanSamples = new List<MapFillSampleOperation>();
                            foreach (var sample in operationList.GetSampleOps(true))
                            {
                                if (orphanPoints.Contains(sample.PointSampleF))
                                    OrphanSamples.Add(sample);
                            }
                        }
                        operationList.ClearSampleOps();
                        if (OrphanSamples != null)
                        {
                            foreach (var sample in OrphanSamples)
                            {
                                operationList.AddOp(sample);
                            }
                        }
                    }
                }

                operationList.AddOpList(hullOpList);

                // Packing stores the edited list back into the map, and the rasterized flag is
                // cleared because the stored raster no longer matches the operations.
                mapa.RawMacroFile = operationList.Pack();

                mapa.Rasterizado = false;
                return true;
            }
            catch (ThreadAbortException)
            {
                hullerror = HullErrorStatus.Canceled;
                message = "Canceled by user.";
                return false;
            }
            catch (Exception ex)
            {
                if (ExternCancel.Cancel)
                {
                    hullerror = HullErrorStatus.Canceled;
                    message = "Canceled by user.";
                    return false;
                }
                hullerror = HullErrorStatus.CannotCalculate;
                message = "Cannot be hulled. Error: " + ex.Message;
                return false;
            }
        }
    }
}
