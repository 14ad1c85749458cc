/*
 * Computes spatial overlap statistics between rasterised distribution maps and turns them into CSV
 * text lines. The grouped entry point reads each selected map's taxonomy and groups the maps by a
 * higher taxonomic level. For each group it then loads rasters and area tables, optionally merges
 * maps to a lower level, and runs the list calculation. The list calculation first fixes a
 * background map for the chosen mode, then computes each pair of maps in parallel. Next it folds
 * all maps into one common overlap, compares each map with that area, FDR-corrects p-values and
 * clusters the pairs. A shared TaskStatus object carries progress, message and a cancel flag
 * between a polling UI loop and the worker threads.
 */
using ExtensionMethods;
using TorleNo;
using MathUtils;
using ModestRLib;
using ModestRLib.GeoOverlapCalc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static TorleNo.ReportUtils;
using static MathUtils.TestsSimilitudTablasContigencia2x2;

namespace ModestRLib.GeoOverlapCalc
{
    /// <summary>
    /// Holds no instance state: every member is static, and data moves between steps through
    /// parameters, the mutable GeoOverlappingCalcParam objects and a TaskStatus.
    /// </summary>
    public class GeoOverlappingCalc
    {
        /// <summary>
        /// Progress and cancellation record shared by the UI polling loop and the worker threads;
        /// the fields are volatile so the polling thread reads the latest value a worker wrote.
        /// </summary>
        public class TaskStatus
        {
            /// <summary>
            /// Progress-bar maximum, reset by each phase: 100 while choosing the background, map
            /// count + 1 while clipping, map count + 5 while building a union, and n(n-1)/2 during
            /// the pairwise pass.
            /// </summary>
            public volatile int total;
            /// <summary>
            /// Current progress step within the phase whose maximum is in total; workers increment
            /// it as items finish.
            /// </summary>
            public volatile int status;
            /// <summary>
            /// Text shown by the polling loop in front of ". Please wait....".
            /// </summary>
            public volatile string message;
            /// <summary>
            /// Set by the polling loop when the wait form's cancel button is pressed; worker loops
            /// check it, stop early, and the calling methods then return null.
            /// </summary>
            public volatile bool Canceled;
        }

        /// <summary>
        /// World takes background areas from the world summary without touching the maps; Shape
        /// clips every map to a supplied reference raster; MapsUnion uses the supplied raster or
        /// else builds one from all maps together.
        /// </summary>
        public enum BackgroundMode
        {
            World, Shape, MapsUnion
        }

        /// <summary>
        /// Intersects two rasters and derives the four cells of a 2x2 contingency table: area only
        /// in map1, area only in map2, shared area, and background area outside both. The table
        /// feeds the similarity indices. Percentages are taken against each map's own total area.
        /// </summary>
        private static GeoOverlappingCalcResult GetMapPairOverlappingPercent(
            MapProperties mapProperties,
            GeoOverlappingCalcParam map1, GeoOverlappingCalcParam map2,
            GeoOverlappingCalcParam referenceMapLimits)
        {
            GeoOverlappingCalcResult result = new GeoOverlappingCalcResult(); ;
            // Map1 and Map2 are set even when the intersection is empty, so callers can always
            // read which maps the result belongs to.
            result.OverlapMap = map1.RasteredMap.GetMapIntersectionWith(map2.RasteredMap);
            result.Map1 = map1;
            result.Map2 = map2;


            double overlapArea = 0;
            // With an empty intersection the overlap-area and percent dictionaries are not
            // assigned here and overlapArea stays 0, so the only-map cells below equal each map's
            // full area.
            if (!result.OverlapMap.IsEmpty())
            {
                MapAreasCalculation areasCalc = new MapAreasCalculation(mapProperties);
                // Areas are measured on the intersection raster, grouped by polygon type; their
                // sum is the shared cell of the contingency table.
                result.AreasMapOverlap = areasCalc.GetOccupiedAreasByType(result.OverlapMap, mapProperties);                                
                overlapArea = result.AreasMapOverlap.Values.Sum();

                // Share of each map's total area that is shared. Example: overlap 20, map1 total
                // 80 gives 25, and map2 total 40 gives 50.
                result.TotalPercentOverlapMap1 = (result.AreasMapOverlap.Values.Sum() * 100) / map1.AreasInMap.Values.Sum();
                result.TotalPercentOverlapMap2 = (result.AreasMapOverlap.Values.Sum() * 100) / map2.AreasInMap.Values.Sum();

                result.PercentOverlapByHabitatsMap1 = new Dictionary<PolygonType, double>();
                result.PercentOverlapByHabitatsMap2 = new Dictionary<PolygonType, double>();
                // Keys come from the overlap areas; because the overlap lies inside both maps,
                // each of these types is looked up in both maps' area dictionaries.
                foreach (PolygonType polyType in result.AreasMapOverlap.Keys)
                {
                    // Per-habitat share: overlap area of the type times 100 over the map's own
                    // area of that type, e.g. 5 of 10 gives 50.
                    result.PercentOverlapByHabitatsMap1.Add(polyType, result.AreasMapOverlap[polyType] * 100 / map1.AreasInMap[polyType]);
                    result.PercentOverlapByHabitatsMap2.Add(polyType, result.AreasMapOverlap[polyType] * 100 / map2.AreasInMap[polyType]);
                }
            }

            double outArea = 0;
            // Area only in map1 is its total minus the shared area, rounded to 10 decimals to drop
            // floating-point residue. Example: 80 - 20 = 60.
            double distr1Area = Math.Round(map1.AreasInMap.Values.Sum() - overlapArea, 10);
            double distr2Area = Math.Round(map2.AreasInMap.Values.Sum() - overlapArea, 10);

            // Background area is summed only over the polygon types that occur in either map, so
            // background types that neither map touches do not enter the outside cell.
            foreach (PolygonType polyType in map1.AreasInMap.Keys.Union(map2.AreasInMap.Keys).Distinct())
            {
                // Background keys were converted to selection types in SetBackgroundMap, so this
                // lookup matches when the maps' areas use the same selection types.
                if (referenceMapLimits.AreasInMap.ContainsKey(polyType))
                {
                    outArea += referenceMapLimits.AreasInMap[polyType];
                }
                else
                {
                    // A map type absent from the background is tolerated only while both maps hold
                    // at most 10 of it; above that the pair cannot be placed in the background and
                    // the call throws.
                    double map1Area = 0;
                    double map2Area = 0;
                    map1.AreasInMap.TryGetValue(polyType, out map1Area);
                    map2.AreasInMap.TryGetValue(polyType, out map2Area);

                    //Si la diferencia es ligeramente negativa por errores de redondeo, lo ignoro...
                    //Si se ignora no aparece en el listado....
                    if (map1Area>10 || map2Area>10)
                    {
                        throw new Exception("Error GetMapPairOverlappingPercent");
                    }
                }
            }
            // Outside cell = background area minus only-map1, only-map2 and shared areas. Example:
            // background 500, 60, 30 and 20 gives 390.
            outArea = outArea - distr1Area - distr2Area - overlapArea;
            outArea = Math.Round(outArea, 10);
            //Resulta que en el campo TotalmetAOO hay pixels que están en el 0 y sin
            //embargo cuando se calcula PercentOverlapByHabitatsMap1/PercentOverlapByHabitatsMap2
            //tienen activado tipos de terreno que no están en la máscara del campo TotalmetAOO
            //Se trata simplemente de un error por redondeo
            if (outArea < 0) outArea = 0;


            // The cells go in the order only-map1, only-map2, shared, outside; every index,
            // p-value and expected value in the result comes from this call.
            result.IndicesSimilitud = MathUtils.TestsSimilitudTablasContigencia2x2.IndicesSimilitudTablaContingenciaBidim(distr1Area, distr2Area, overlapArea, outArea, false);
            return result;
        }

        /// <summary>
        /// Runs the full calculation synchronously with a fresh TaskStatus that nothing else can
        /// reach, so the run cannot be cancelled and no progress is shown.
        /// </summary>
        public static GeoOverlappingCalcResultList GetMapListGeoOverlappingPercent(
            MapProperties mapProperties,
            List<GeoOverlappingCalcParam> mapList,
            GeoOverlappingCalc.BackgroundMode backgroundMode,
            GeoOverlappingCalcParam referenceMapLimits)
        {
            TaskStatus task = new TaskStatus();
            return GetMapListGeoOverlappingPercent(mapProperties, mapList, backgroundMode, referenceMapLimits, ref task);
        }

        /// <summary>
        /// Resolves the background map for the chosen mode and makes sure its AreasInMap is filled.
        /// It then re-keys that dictionary to selection types. The returned object can be the
        /// caller's own, now modified, or a new one. Returns null when cancelled and throws when
        /// the background has no area.
        /// </summary>
        private static GeoOverlappingCalcParam SetBackgroundMap(
            MapProperties mapProperties,
            List<GeoOverlappingCalcParam> mapList,
            GeoOverlappingCalc.BackgroundMode backgroundMode,
            GeoOverlappingCalcParam referenceMapLimits,
            ref TaskStatus taskStatus)
        {
            // Shows a fixed 10-of-100 progress while the background is prepared; the clip and
            // union helpers overwrite these values with their own totals.
            taskStatus.total = 100;
            taskStatus.status = 10;

            //Establece el mapa de background
            switch (backgroundMode)
            {
                case GeoOverlappingCalc.BackgroundMode.World:
                    // World mode needs no raster: only AreasInMap is read later, so the background
                    // keeps a null raster and the maps are not clipped.
                    if (referenceMapLimits == null) referenceMapLimits = new GeoOverlappingCalcParam(null, null, "WorldRef");
                    if (referenceMapLimits.AreasInMap == null) referenceMapLimits.AreasInMap = ModestRAreasDB.GetWorldAreasSummary(mapProperties);                    
                    break;

                case GeoOverlappingCalc.BackgroundMode.Shape:
                    //Pasa el mapa de referencia a raster
                    if (!(referenceMapLimits != null && referenceMapLimits.RasteredMap != null) || referenceMapLimits.RasteredMap.IsEmpty())
                    {
                        throw new Exception("Cannot calculate overlaps with an empty reference area");
                    }
                    if (referenceMapLimits.AreasInMap == null)
                    {
                        MapAreasCalculation areasCalc = new MapAreasCalculation(mapProperties);
                        // Reference areas are computed once here; the clip then rewrites
                        // RasteredMap and AreasInMap of every map in mapList in place, so the
                        // caller's parameter objects come back clipped.
                        referenceMapLimits.AreasInMap = areasCalc.GetOccupiedAreasByType(referenceMapLimits.RasteredMap, mapProperties);
                    }

                    //Cliping both maps to the reference area
                    ClipMapsToReferenceMap(mapProperties, mapList, referenceMapLimits.RasteredMap, ref taskStatus);

                    break;

                case GeoOverlappingCalc.BackgroundMode.MapsUnion:
                    //Crea el mapa de referencia por union
                    if (!(referenceMapLimits != null && referenceMapLimits.RasteredMap != null) || referenceMapLimits.RasteredMap.IsEmpty())
                    {
                        // The union is built only when no non-empty reference raster was supplied;
                        // a supplied one is used as it is.
                        referenceMapLimits = CreateReferenceMapByUnion(mapProperties, mapList,
                            ref taskStatus);
                        // The union helper returns null when cancelled, so this return must come
                        // before the AreasInMap access below.
                        if (taskStatus.Canceled) return null;
                    }
                    //Calcula areas del mapa de background si es necesario
                    if (referenceMapLimits.AreasInMap == null)
                    {
                        MapAreasCalculation areasCalc = new MapAreasCalculation(mapProperties);
                        referenceMapLimits.AreasInMap = areasCalc.GetOccupiedAreasByType(referenceMapLimits.RasteredMap, mapProperties);
                    }
                    // A union of maps that are all empty is itself empty, and this check turns
                    // that case into an exception.
                    if (!(referenceMapLimits != null && referenceMapLimits.RasteredMap != null) || referenceMapLimits.RasteredMap.IsEmpty())
                    {
                        throw new Exception("Cannot calculate overlaps with an empty reference area");
                    }

                    break;
            }

            if (taskStatus.Canceled) return null;
            // A final guard for all modes: a missing background or one whose areas sum to zero
            // would make the outside cell meaningless.
            if (referenceMapLimits == null || referenceMapLimits.AreasInMap == null ||
                   referenceMapLimits.AreasInMap.Sum(v => v.Value) == 0)
            { 
                throw new Exception("Cannot calculate overlaps with an empty reference area");
            }
            else
            {
                // Re-keys every background type to its selection type so lookups from the pair
                // calculation match. If two source keys map to the same selection type,
                // Dictionary.Add throws ArgumentException.
                Dictionary<PolygonType, double> newareas = new Dictionary<PolygonType, double>();
                foreach (PolygonType polyType in referenceMapLimits.AreasInMap.Keys)
                {
                    if (!polyType.IsSelectionPolyType())
                        newareas.Add(polyType.GetSelectionTypeForHabitatType(), referenceMapLimits.AreasInMap[polyType]);
                    else
                        newareas.Add(polyType, referenceMapLimits.AreasInMap[polyType]);
                }
                // The new dictionary replaces AreasInMap on the same object, so a caller-supplied
                // reference map keeps the converted keys after this call.
                referenceMapLimits.AreasInMap = newareas;
            }

            return referenceMapLimits;
        }

        /// <summary>
        /// Main calculation. Fewer than two maps yields an empty list, and cancellation yields
        /// null. Pairs are appended in completion order, not list order. TotalOverlap is filled
        /// only while every intersection found stays non-empty.
        /// </summary>
        public static GeoOverlappingCalcResultList GetMapListGeoOverlappingPercent(
            MapProperties mapProperties,
            List<GeoOverlappingCalcParam> mapList,
            GeoOverlappingCalc.BackgroundMode backgroundMode,
            GeoOverlappingCalcParam referenceMapLimits,
            ref TaskStatus taskStatus)
        {
            GeoOverlappingCalcResultList result = new GeoOverlappingCalcResultList();
            if (mapList == null || mapList.Count < 2) return result;

            taskStatus.message = "Calculating spatial background";
            // SetBackgroundMap may throw for an empty background or return null when cancelled;
            // the cancel check right after covers the null case.
            referenceMapLimits = SetBackgroundMap(mapProperties, mapList, backgroundMode, referenceMapLimits, ref taskStatus);
            if (taskStatus.Canceled) return null;            


            // Lambdas cannot capture a ref parameter, so the reference is copied to a local; both
            // names point at the same TaskStatus object.
            TaskStatus localtaskStatus = taskStatus;
            taskStatus.message = "Calculating overlaps"; 
            taskStatus.total = 0;
            taskStatus.status = 0;
            // Total becomes 0+1+...+(n-1) = n(n-1)/2, the number of pairs. Example: 4 maps give 6.
            for (int n = 0; n < mapList.Count; n++)
                taskStatus.total += n;

            //Calcula los cruces por pares. Puede detectar que hay que cancelar la operación de procesado de overlappings!!!
            bool emptyInterSectExist = false;
            // Running intersection of all maps seen so far, written only under lock(mapList). It
            // ends up null as soon as any pairwise or running intersection is empty.
            GeoOverlappingCalcResult fullOverlapResult = null;
            // Each map is paired with the maps after it in the list, so each unordered pair is
            // computed once. The order in which maps join the running intersection depends on
            // thread scheduling.
            Parallel.ForEach(mapList, map1 =>
            {
                try
                {
                    // A map without a raster is recorded as empty and joins no pair; it is added
                    // here as map1 and again each time a map before it meets it as map2.
                    if (map1 == null || map1.RasteredMap == null)
                    {
                        if (map1 != null) lock (result.EmptyMaps) result.EmptyMaps.Add(map1.MapName);
                        return;
                    }
                    // the last map has no pairs left but still joins the common overlap below
                    int map1Pos = mapList.IndexOf(map1) + 1;

                    // The range starts after map1's own index. Example: with 4 maps, map1 at index
                    // 1 gives range (2, 2), so indices 2 and 3; the last map gives an empty range.
                    foreach (GeoOverlappingCalcParam map2 in mapList.GetRange(map1Pos, mapList.Count - map1Pos))
                    {
                        if (map2 == null || map2.RasteredMap == null)
                        {
                            if (map2 != null) lock (result.EmptyMaps) result.EmptyMaps.Add(map2.MapName);
                            continue;
                        }

                        // Returning leaves this map1 entirely, so it also skips joining the common
                        // overlap below.
                        if (localtaskStatus.Canceled) return;
                        GeoOverlappingCalcResult overlapResult = GetMapPairOverlappingPercent(mapProperties, map1, map2, referenceMapLimits);

                        // An empty pairwise intersection means no area can be shared by all maps,
                        // so the flag stops the common-overlap fold.
                        if (overlapResult.OverlapMap.IsEmpty()) emptyInterSectExist = true;

                        // List<T> is not thread-safe, so adding results and bumping the progress
                        // counter happen under one lock.
                        lock (result)
                        {
                            result.Add(overlapResult);
                            localtaskStatus.status++;
                        }
                    }

                    //Calcula el solapamiento TODOS CON TODOS
                    lock (mapList)
                    {
                        // The first map to arrive seeds the running overlap with its own raster
                        // and areas. Each later map is intersected with it through the pair
                        // calculation, with the running overlap wrapped by GetAsParam. Only the
                        // intersection and its areas are used from that result.
                        if (!emptyInterSectExist)
                        {
                            if (fullOverlapResult == null)
                            {
                                fullOverlapResult = new GeoOverlappingCalcResult();
                                fullOverlapResult.AreasMapOverlap = map1.AreasInMap;
                                fullOverlapResult.OverlapMap = map1.RasteredMap;
                            }
                            else
                            {
                                fullOverlapResult = GetMapPairOverlappingPercent(mapProperties, fullOverlapResult.GetAsParam(), map1, referenceMapLimits);
                                if (fullOverlapResult.OverlapMap.IsEmpty()) emptyInterSectExist = true;
                            }
                        }
                        else
                        {
                            // After an empty intersection has been seen, every later arrival keeps
                            // the running overlap null, so TotalOverlap stays unset.
                            fullOverlapResult = null;
                        }
                    }
                }
                catch
                {
                    // The rethrow passes the exception to Parallel.ForEach, which gathers it into
                    // an AggregateException raised to the caller.
                    throw;
                }
            });

            if (fullOverlapResult != null)
            {
                // The common overlap becomes a new map, and each input map is compared with it to
                // report how much of each map lies in the area shared by all.
                result.TotalOverlap = fullOverlapResult;

                //Calcula el solapamiento outliers (es decir : lo que hay cubierto por TODOS los mapas también
                //se recorta el mapa de outliers con lo que aparezca en el mapa de referencia)...
                taskStatus.total++;
                GeoOverlappingCalcParam commonArea = new GeoOverlappingCalcParam(fullOverlapResult.OverlapMap, fullOverlapResult.AreasMapOverlap, "Common overlap area");
                // Runs with the same background, so the outside cell of these comparisons is
                // measured like the pairwise ones.
                result.TotalOverlapByDistributions = GetOverlappingPercentWithMap(mapProperties, commonArea, mapList, referenceMapLimits, ref taskStatus);                
                taskStatus.status++;
            }
            else
            {
                result.TotalOverlap = null;
                result.TotalOverlapByDistributions = null;
            }


            // Correction runs over all pair results together; results from the common-area
            // comparisons are not part of it.
            ApplicarCorreccionPValue(result);
            result.CalculateKMeansClusters(-1);

            return result;
        }

        /// <summary>
        /// Compares refMap with each map in parallel and keeps, for each map, the one-sided view of
        /// that map. Returns an empty list when the reference raster is empty. The result order
        /// follows completion order.
        /// </summary>
        private static List<GeoOverlappingCalcResultSingle> GetOverlappingPercentWithMap(MapProperties mapProperties,
             GeoOverlappingCalcParam refMap,
             List<GeoOverlappingCalcParam> mapList,
            GeoOverlappingCalcParam referenceMapLimits,
            ref TaskStatus taskStatus)
        {
            List<GeoOverlappingCalcResultSingle> result = new List<GeoOverlappingCalcResultSingle>();
            if (mapList == null || refMap == null || refMap.RasteredMap.IsEmpty()) return result;

            TaskStatus localtaskStatus = taskStatus;
            Parallel.ForEach(mapList, map1 =>
            {
                try
                {
                    // Null entries are skipped; they add no row to the output.
                    if (map1 == null) return;
                    if (localtaskStatus.Canceled) return;
                    GeoOverlappingCalcResult overlapResult = GetMapPairOverlappingPercent(mapProperties, refMap, map1, referenceMapLimits);

                    lock (result)
                    {
                        GeoOverlappingCalcResultSingle single;
                        // refMap is always the first argument of the pair call, so Map1 is the
                        // reference and the compared map's single view is taken from the Map2
                        // side.
                        if (overlapResult.Map1 == refMap)
                        {
                            single = overlapResult.GetSingleResultsMap2();
                        }
                        else
                        {
                            single = overlapResult.GetSingleResultsMap1();
                        }

                        result.Add(single);
                    }
                }
                catch
                {
                    throw;
                }
            });
            return result;
        }


        /// <summary>
        /// UI-facing overload. Without progress it runs synchronously. With progress it runs the
        /// calculation on a Task, polls every 200 ms, drives the active wait form and passes a
        /// cancel request through taskStatus.Canceled. Canceled reports whether cancel was pressed;
        /// the result can then be null.
        /// </summary>
        public static GeoOverlappingCalcResultList GetMapListGeoOverlappingPercent(
            MapProperties mapProperties,
            List<GeoOverlappingCalcParam> mapList,
            GeoOverlappingCalc.BackgroundMode backgroundMode,
            GeoOverlappingCalcParam referenceMapLimits,
            bool ShowProgress, bool AllowCancel, out bool Canceled)
        {

            Canceled = false;
            if (!ShowProgress) return GetMapListGeoOverlappingPercent(mapProperties, mapList, backgroundMode, referenceMapLimits);

            // A plain local (not a ref parameter) can be captured by the lambda and passed on by
            // ref to the worker.
            TaskStatus taskStatus = new TaskStatus();
            taskStatus.message = "Calculating overlaps";
            // Create a new Task.
            Task<GeoOverlappingCalcResultList> t = new Task<GeoOverlappingCalcResultList>(() =>
            {
                return GetMapListGeoOverlappingPercent(mapProperties, mapList, backgroundMode, referenceMapLimits, ref taskStatus);
            });
            t.Start();

            bool finalizado = false;
            while (!finalizado)
            {
                // Wait(200) returns true once the task has finished; a faulted task makes Wait
                // throw an AggregateException here.
                finalizado = t.Wait(200);
                if (!finalizado)
                {
                    if (ActiveWaitForm.Cancel)
                    {
                        // After cancel the loop keeps waiting until the worker notices the flag
                        // and returns; the bar switches to a cancelling message with false passed
                        // for both flags that otherwise receive AllowCancel.
                        taskStatus.Canceled = true;
                        Canceled = true;
                        ActiveWaitForm.SetPanelProgressBar("Canceling task. Please wait....",
                            taskStatus.total, taskStatus.status, false, false);
                    }
                    else
                    {
                        ActiveWaitForm.SetPanelProgressBar(taskStatus.message + ". Please wait....",
                            taskStatus.total, taskStatus.status, AllowCancel, AllowCancel);
                    }
                }
            }
            // After a cancelled run this is the null the worker returned on cancel.
            return t.Result;
        }

        /// <summary>
        /// Replaces each map's raster by its intersection with the reference raster and recomputes
        /// its areas, in parallel and in place. One MapAreasCalculation instance is shared by all
        /// threads.
        /// </summary>
        private static void ClipMapsToReferenceMap(MapProperties mapProperties, List<GeoOverlappingCalcParam> mapList,
           RasteredMapSparseMatrix referenceMap, ref TaskStatus taskStatus)
        {
            MapAreasCalculation areasCalc = new MapAreasCalculation(mapProperties);
            TaskStatus ltaskStatus = taskStatus;
            taskStatus.total = mapList.Count + 1;
            taskStatus.status = 1;
            Parallel.ForEach(mapList, map =>
            {
                // Progress counts a map when it starts, not when it finishes; the maximum is map
                // count + 1 because status starts at 1.
                ltaskStatus.status++;
                if (ltaskStatus.Canceled) return;
                map.RasteredMap = map.RasteredMap.GetMapIntersectionWith(referenceMap);
                // A second cancel check sits between the intersection and the area calculation, so
                // a cancelled map can keep a clipped raster with its old areas.
                if (ltaskStatus.Canceled) return;
                map.AreasInMap = areasCalc.GetOccupiedAreasByType(map.RasteredMap, mapProperties);
            });
        }

        /// <summary>
        /// Collects the p-values in list order, corrects them together, and writes each corrected
        /// value back by the same index; this is done separately for chi-square and Fisher mid-p.
        /// The FDR helper must return one entry for every index 0..Count-1.
        /// </summary>
        private static void ApplicarCorreccionPValue(GeoOverlappingCalcResultList result)
        {
            List<double> pValues = result.Select(r => r.IndicesSimilitud.pValueChiCuad).ToList();
            Dictionary<int, double> correctedpValues = AplicarCorreccionFDR(pValues);

            for (int n = 0; n < result.Count; n++)
            {
                result[n].IndicesSimilitud.pValueChiCuadCorrected = correctedpValues[n];
            }

            // Fisher values are corrected as a family of their own, independent of the chi-square
            // correction above.
            List<double> pValuesFisher = result.Select(r => r.IndicesSimilitud.FisherLowerTailMidP).ToList();
            correctedpValues = AplicarCorreccionFDR(pValuesFisher);

            for (int n = 0; n < result.Count; n++)
            {
                result[n].IndicesSimilitud.FisherLowerTailMidPCorrected = correctedpValues[n];
            }
        }

        /// <summary>
        /// Builds the union reference by giving each half of the list its own accumulator, filled
        /// in parallel, then adding the second accumulator into the first. Returns null on cancel.
        /// Example: 5 maps give mid 2, so indices 0-1 and 2-4.
        /// </summary>
        private static GeoOverlappingCalcParam CreateReferenceMapByUnion(MapProperties mapProperties,
            List<GeoOverlappingCalcParam> mapList,
            ref TaskStatus taskStatus)
        {
            //Crea el mapa de referencia dividiendo la lista en dos y paralelizando la operación
            TaskStatus ltaskStatus = taskStatus;
            // The maximum is map count + 5 while each map adds one step; the bar does not reach
            // the maximum during this phase.
            ltaskStatus.total = mapList.Count + 5;
            ltaskStatus.status = 0;

            // Two separate accumulators mean no two threads ever add into the same matrix.
            GeoOverlappingCalcParam referenceMap1 = new GeoOverlappingCalcParam(new RasteredMapSparseMatrix(), null, "AOOUnion");
            GeoOverlappingCalcParam referenceMap2 = new GeoOverlappingCalcParam(new RasteredMapSparseMatrix(), null, "AOOUnion");
            MapAreasCalculation areasCalc = new MapAreasCalculation(mapProperties);
            int mid = mapList.Count / 2;
            Parallel.Invoke(
                () =>
                {
                    foreach (GeoOverlappingCalcParam map in mapList.GetRange(0, mid))
                    {
                        ltaskStatus.status++;
                        referenceMap1.RasteredMap.AddRasteredMapSparseMatrix(map.RasteredMap);
                        // The cancel check follows each addition, so a cancelled half stops after
                        // its current map.
                        if (ltaskStatus.Canceled) return;
                    }

                },
                () =>
                {
                    foreach (GeoOverlappingCalcParam map in mapList.GetRange(mid, mapList.Count - mid))
                    {
                        ltaskStatus.status++;
                        referenceMap2.RasteredMap.AddRasteredMapSparseMatrix(map.RasteredMap);
                        if (ltaskStatus.Canceled) return;
                    }

                });

            //Finalmente se combinan las dos listas en un unico mapa
            if (taskStatus.Canceled) return null;
            // The first accumulator becomes the result and receives the second; the second is not
            // used after this.
            GeoOverlappingCalcParam referenceMap = referenceMap1;
            referenceMap.RasteredMap.AddRasteredMapSparseMatrix(referenceMap2.RasteredMap);

            if (taskStatus.Canceled) return null;
            // Areas of the union are computed once, after the merge, since the per-half matrices
            // have no areas of their own.
            referenceMap.AreasInMap = areasCalc.GetOccupiedAreasByType(referenceMap.RasteredMap, mapProperties);

            return referenceMap;
        }

        //Funciones auxiliares para generacion de informes CSV
        public static List<string> GenerateTriangularSorensenCSVReport(GeoOverlappingCalcResultList overlapResultList,
             string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            // Writes the observed Sorensen matrix and then the expected one, each from pair values
            // keyed by the two map names. The rows come from GenerateTriangularCSVReport, and a
            // newline entry separates the two blocks.
            if (overlapResultList == null) return new List<string>();
            List<ValueByPairs> MatrizResult = overlapResultList.Select(v => new ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitud.SorensenReal)).ToList();
            List<string> lines = GenerateTriangularCSVReport(MatrizResult, CSVFieldSeparator, CSVDecimalSeparator, "ESP observed matrix");

            List<ValueByPairs> MatrizExpected = overlapResultList.Select(v => new ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitud.SorensenEsperado)).ToList();
            List<string> lines2 = GenerateTriangularCSVReport(MatrizExpected, CSVFieldSeparator, CSVDecimalSeparator, "ESP H0 expected matrix");

            lines.Add(Environment.NewLine);
            lines.AddRange(lines2);
            return lines;
        }

        /// <summary>
        /// One row per distinct map found on either side of any pair, ordered by name. Each row
        /// holds the name, the total area, and then the area for each selection type in the fixed
        /// order of GetSelectionPolyTypes, with 0 when a type is absent.
        /// </summary>
        public static List<string> GenerateAreasSummaryCSVReport(GeoOverlappingCalcResultList overlapResultList,
         string FieldSeparator, string DecimalSeparator, bool AddHeaders = true)
        {
            var csvNumberFormatInfo = new System.Globalization.NumberFormatInfo();
            csvNumberFormatInfo.NumberDecimalSeparator = DecimalSeparator;

            List<string> result = new List<string>();

            // The same ordered list drives both the header and the data columns, which keeps them
            // aligned.
            List<PolygonType> selectionPolyTypes = PolygonTypeUtils.GetSelectionPolyTypes().ToList();
            if (AddHeaders)
            {
                result.Add("AOO in selected background area");
                string headerLine = CSVUtils.DataToCSV(new object[] { "MapName", "Total.AOO" }, FieldSeparator, csvNumberFormatInfo, 2);
                foreach (PolygonType polyType in selectionPolyTypes)
                {
                    // Each header cell is the habitat name with spaces replaced by dots plus
                    // ".Area".
                    headerLine += FieldSeparator + CSVUtils.DataToCSV(new object[] { PolygonTypeUtils.GetHabitatNameForSelectionType(polyType)
                        .Replace(" ",".")+".Area"}, FieldSeparator, csvNumberFormatInfo, 2);
                }
                result.Add(headerLine);
            }

            // The HashSet removes repeats, since each map usually takes part in several pairs.
            HashSet<GeoOverlappingCalcParam> maps = new HashSet<GeoOverlappingCalcParam>(overlapResultList.Select(op => op.Map1));
            maps.UnionWith(overlapResultList.Select(op => op.Map2));
            var OrderedMaps = maps.OrderBy(op => op.MapName).ToList();
            int mapnamecount = 0;
            foreach (GeoOverlappingCalcParam map1 in OrderedMaps)
            {
                string dataline = "";
                if (map1 == null) continue;
                foreach (PolygonType polyType in selectionPolyTypes)
                {
                    if (map1.AreasInMap != null && map1.AreasInMap.ContainsKey(polyType))
                    {
                        // Values are formatted with the requested decimal separator, independent
                        // of the current culture.
                        dataline += map1.AreasInMap[polyType].ToString(csvNumberFormatInfo) + FieldSeparator;
                    }
                    else
                    {
                        dataline += "0" + FieldSeparator;
                    }
                }
                // Each cell above is followed by a separator, so the last one is trimmed before
                // the row is joined to the name and total.
                if (dataline.EndsWith(FieldSeparator)) dataline = dataline.Substring(0, dataline.Length - FieldSeparator.Length);

                // The counter counts every row, including named ones. Example: an unnamed third
                // map is labelled "Map2".
                string mapName = "Map" + mapnamecount;
                if (!String.IsNullOrWhiteSpace(map1.MapName))
                {
                    mapName = map1.MapName;
                }
                // A map without area data reports 0 as its total.
                string mapheader = CSVUtils.DataToCSV(new object[] { mapName, map1.AreasInMap == null ? 0 : map1.AreasInMap.Values.Sum() }, FieldSeparator, csvNumberFormatInfo, 6);
                mapheader += FieldSeparator + dataline;
                result.Add(mapheader);

                mapnamecount++;
            }

            return result;
        }

        //Función que se usa en el botones de la vista de cluster de overlappings para notificar 
        //El CSV de la matriz triangular de SOrensen ... o bien saca el listado de overlappings entre teroriso...
        public static List<string> GenerateFullCSVReport(GeoOverlappingCalcResultList overlapResultList,
             string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            // Full report for one list: the areas summary, one block per pair ordered by first map
            // name, the common-overlap section, the Sorensen, correlation and Yule matrices, the
            // contingency tables, and the best k-means result when present.
            var csvNumberFormatInfo = new System.Globalization.NumberFormatInfo();
            csvNumberFormatInfo.NumberDecimalSeparator = CSVDecimalSeparator;

            List<string> lines = new List<string>();
            if (overlapResultList == null) return lines;

            lines.AddRange(GenerateAreasSummaryCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));
            lines.Add(Environment.NewLine);
            // Pairs are ordered by Map1's name only, so the order among pairs sharing a first map
            // follows the list order.
            foreach (GeoOverlappingCalcResult overlapcalcResult in overlapResultList.OrderBy(op => op.Map1.MapName))
            {
                List<string> cur_lines = GenerateFullCSVReportLine(overlapcalcResult, CSVFieldSeparator, CSVDecimalSeparator, true);
                lines.AddRange(cur_lines);
                // A row made of one empty field separates consecutive pair blocks.
                lines.Add(CSVUtils.DataToCSV(new object[] { "" }, CSVFieldSeparator, CSVDecimalSeparator, 5));
            }

            //Cálculo de overlap común
            if (overlapResultList.TotalOverlap == null || overlapResultList.TotalOverlap.AreasMapOverlap == null)
            {
                // No common overlap, or one without area data, is reported as a 0 area and the
                // per-distribution section is left out.
                lines.Add(CSVUtils.DataToCSV(new object[] { "Common.overlap.area.between.all.distributions:", 0 }, CSVFieldSeparator, CSVDecimalSeparator, 2));
            }
            else
            {
                lines.Add(CSVUtils.DataToCSV(new object[] { "Common.overlap.area.between.all.distributions:",
                    overlapResultList.TotalOverlap.AreasMapOverlap.Values.Sum() }, CSVFieldSeparator, CSVDecimalSeparator, 2));
                lines.Add("----------------------------------------------------");
                if (overlapResultList.TotalOverlap.AreasMapOverlap != null)
                {
                    foreach (PolygonType polyType in overlapResultList.TotalOverlap.AreasMapOverlap.Keys)
                    {
                        // Selection types are turned back into habitat types so the label shows
                        // the habitat's readable name.
                        PolygonType polyTypeHabitat = polyType.IsSelectionPolyType() ? polyType.GetHabitatTypeForSelectionType() : polyType;
                        string key = "Overlapping area (Km2) in habitat " + polyTypeHabitat.ToHumanReadableString();
                        lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapResultList.TotalOverlap.AreasMapOverlap[polyType] }, CSVFieldSeparator, csvNumberFormatInfo, 5));
                    }
                }
                // TotalOverlapByDistributions is filled whenever TotalOverlap is set, by the main
                // calculation, so the loop below runs over the comparisons with the common area.
                lines.Add(Environment.NewLine);

                //Cálculo de overlap entre todas las distribuciones y el outliar
                foreach (GeoOverlappingCalcResultSingle overlapcalcResult in overlapResultList.TotalOverlapByDistributions.OrderBy(op => op.Map.MapName))
                {
                    List<string> cur_lines = GenerateFullCSVReportLine(overlapcalcResult, CSVFieldSeparator, CSVDecimalSeparator, true);
                    lines.AddRange(cur_lines);
                    lines.Add(Environment.NewLine);
                }
            }

            lines.Add(Environment.NewLine);

            lines.AddRange(GenerateTriangularSorensenCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));
            lines.Add("");
            lines.AddRange(GenerateTriangularIndicesCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));
            lines.Add("");
            lines.AddRange(GenerateContingencyTablesCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));
            lines.Add(Environment.NewLine);

            // Clustering output is appended only when the list's k-means result exists.
            if (overlapResultList.getRealOverlapPercentKMeansResult() != null)
            {
                lines.AddRange(overlapResultList.getRealOverlapPercentKMeansResult().BestToCSVReport(CSVFieldSeparator, CSVDecimalSeparator));
            }

            return lines;
        }

        /// <summary>
        /// Writes a block of key/value rows for one pair: areas, observed and expected percents,
        /// Sorensen values, chi-square and Fisher results with their corrected forms, correlation,
        /// odds ratio, Yule Q and per-habitat percents. Blank names fall back to "Map1" and "Map2".
        /// </summary>
        private static List<string> GenerateFullCSVReportLine(GeoOverlappingCalcResult overlapcalcResult, string CSVFieldSeparator,
             string CSVDecimalSeparator, bool addHeader = true)
        {
            var csvNumberFormatInfo = new System.Globalization.NumberFormatInfo();
            csvNumberFormatInfo.NumberDecimalSeparator = CSVDecimalSeparator;

            List<string> lines = new List<string>();
            if (overlapcalcResult == null) return lines;

            string map1Name = overlapcalcResult.Map1.MapName;
            string map2Name = overlapcalcResult.Map2.MapName;

            if (String.IsNullOrWhiteSpace(map1Name)) map1Name = "Map1";
            if (String.IsNullOrWhiteSpace(map2Name)) map2Name = "Map2";

            string key;
            if (addHeader)
            {
                key = "Spatial overlapping report between '" + map1Name + "' and '" + map2Name + "'";
                lines.Add(CSVUtils.DataToCSV(new object[] { key }, CSVFieldSeparator, csvNumberFormatInfo, 5));
                key = "--------------------------------------------------------------------------------------------------------";
                lines.Add(CSVUtils.DataToCSV(new object[] { key }, CSVFieldSeparator, csvNumberFormatInfo, 5));
            }

            key = "Total spatial overlapping area (Km2)";
            //Calcula la suma del area superpuesta porque recupera desde fichero y no siempre existe en el
            double Total_Overlap = 0;
            // Without area data the total shared area is written as 0.
            if (overlapcalcResult.AreasMapOverlap != null)
            {
                Total_Overlap = overlapcalcResult.AreasMapOverlap.Values.Sum();
            }
            lines.Add(CSVUtils.DataToCSV(new object[] { key,
                Total_Overlap }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            if (overlapcalcResult.AreasMapOverlap != null)
            {
                foreach (PolygonType polyType in overlapcalcResult.AreasMapOverlap.Keys)
                {
                    PolygonType polyTypeHabitat = polyType.IsSelectionPolyType() ? polyType.GetHabitatTypeForSelectionType() : polyType;
                    key = "Overlapping area (Km2) in habitat " + polyTypeHabitat.ToHumanReadableString();
                    lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.AreasMapOverlap[polyType] },
                        CSVFieldSeparator, csvNumberFormatInfo, 5));
                }
            }

            // The map name is appended directly after the label with no separator. Example: a map
            // named "A" gives "Observed.%Overlap.Distribution1A".
            key = "Observed.%Overlap.Distribution1" + map1Name;
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.TotalPercentOverlapMap1 }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "Observed.%Overlap.Distribution2" + map2Name;
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.TotalPercentOverlapMap2 }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "Expected.H0.%Overlap.Distribution1" + map1Name;
            lines.Add(CSVUtils.DataToCSV(new object[] { key,overlapcalcResult.IndicesSimilitud.TotalMap1ExpectedOverlapPercent }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "Expected.H0.%Overlap.Distribution2" + map2Name;
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.TotalMap2ExpectedOverlapPercent }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "ESP.Observed:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key,overlapcalcResult.IndicesSimilitud.SorensenReal }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "ESP.H0.Expected:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.SorensenEsperado }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "Chi-Square:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.ChiCuadrado }, CSVFieldSeparator, csvNumberFormatInfo, 5));
                        
            key = "ChiSqr_P_Value:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.pValueChiCuad }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "ChiSqr_P_Value.FDR.Corrected:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.pValueChiCuadCorrected }, CSVFieldSeparator, csvNumberFormatInfo, 5));
            // Valida is false when the chi-square table has expected counts below 5, and the
            // report then adds a warning under the p-values.
            if (!overlapcalcResult.IndicesSimilitud.ChiCuadradoResult.Valida)
            {
                lines.Add("Warning: chi-square test contains frequencies <5");
            }

            key = "Fisher.Lower.MidP:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.FisherLowerTailMidP }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "Fisher.Lower.MidP.FDR.Corrected:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.FisherLowerTailMidPCorrected }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "Correl.Coef:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.CorrelationCoef }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "OddsRatio:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.OddsRatio }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            key = "YuleQ:";
            lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.IndicesSimilitud.YuleQ }, CSVFieldSeparator, csvNumberFormatInfo, 5));

            
            // The per-habitat percents exist only when the pair had a non-empty intersection, so
            // an empty overlap writes no habitat rows.
            if (overlapcalcResult.PercentOverlapByHabitatsMap1 != null)
            {
                foreach (PolygonType polyType in overlapcalcResult.PercentOverlapByHabitatsMap1.Keys)
                {
                    PolygonType polyTypeHabitat = polyType.IsSelectionPolyType() ? polyType.GetHabitatTypeForSelectionType() : polyType;
                    key = "Overlapping percent of " + map1Name + " in habitat " + polyTypeHabitat.ToHumanReadableString();
                    lines.Add(CSVUtils.DataToCSV(new object[] { key,overlapcalcResult.PercentOverlapByHabitatsMap1[polyType] }, CSVFieldSeparator, csvNumberFormatInfo, 5));
                }
            }

            if (overlapcalcResult.PercentOverlapByHabitatsMap2 != null)
            {
                foreach (PolygonType polyType in overlapcalcResult.PercentOverlapByHabitatsMap2.Keys)
                {
                    PolygonType polyTypeHabitat = polyType.IsSelectionPolyType() ? polyType.GetHabitatTypeForSelectionType() : polyType;
                    key = "Overlapping percent of " + map2Name + " in habitat " + polyTypeHabitat.ToHumanReadableString();
                    lines.Add(CSVUtils.DataToCSV(new object[] { key,overlapcalcResult.PercentOverlapByHabitatsMap2[polyType] }, CSVFieldSeparator, csvNumberFormatInfo, 5));
                }
            }

            return lines;
        }

        /// <summary>
        /// Writes one map's comparison with the common overlap area: its total percent and its
        /// per-habitat percents. A blank name becomes "Map1".
        /// </summary>
        private static List<string> GenerateFullCSVReportLine(GeoOverlappingCalcResultSingle overlapcalcResult, string CSVFieldSeparator,
             string CSVDecimalSeparator,
             bool addHeader = true)
        {
            System.Globalization.NumberFormatInfo csvNumberFormatInfo = new System.Globalization.NumberFormatInfo();
            csvNumberFormatInfo.NumberDecimalSeparator = CSVDecimalSeparator;

            List<string> lines = new List<string>();
            if (overlapcalcResult == null) return lines;

            string map1Name = overlapcalcResult.Map.MapName;
            if (String.IsNullOrWhiteSpace(map1Name)) map1Name = "Map1";

            string key;
            if (addHeader)
            {

                key = "Spatial overlapping report between '" + map1Name + "' and common overlap area";
                lines.Add(CSVUtils.DataToCSV(new object[] { key }, CSVFieldSeparator, csvNumberFormatInfo, 5));
                key = "--------------------------------------------------------------------------------------------------------";
                lines.Add(CSVUtils.DataToCSV(new object[] { key }, CSVFieldSeparator, csvNumberFormatInfo, 5));
            }

            key = "Total spatial overlapping percent of " + map1Name;
            // This is the share of the map's own area that lies inside the area shared by all
            // maps.
            lines.Add(CSVUtils.DataToCSV(new object[] { key,overlapcalcResult.TotalPercentOverlapMap }, CSVFieldSeparator, csvNumberFormatInfo, 5));


            if (overlapcalcResult.PercentOverlapByHabitatsMap != null)
            {
                foreach (PolygonType polyType in overlapcalcResult.PercentOverlapByHabitatsMap.Keys)
                {
                    PolygonType polyTypeHabitat = polyType.IsSelectionPolyType() ? polyType.GetHabitatTypeForSelectionType() : polyType;
                    key = "Overlapping percent of " + map1Name + " in habitat " + polyTypeHabitat.ToHumanReadableString();
                    lines.Add(CSVUtils.DataToCSV(new object[] { key, overlapcalcResult.PercentOverlapByHabitatsMap[polyType] }, CSVFieldSeparator, csvNumberFormatInfo, 5));
                }
            }

            return lines;
        }

        /// <summary>
        /// Writes the correlation matrix and then the Yule Q matrix, each followed by one line on
        /// how to read values near -1, 0 and 1.
        /// </summary>
        public static List<string> GenerateTriangularIndicesCSVReport(GeoOverlappingCalcResultList overlapResultList, string CSVFieldSeparator,
             string CSVDecimalSeparator)
        {
            if (overlapResultList == null) return new List<string>();

            List<string> lines = new List<string>();
            List<ValueByPairs> MatrizCorrelationCoef = overlapResultList.Select(v => new ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitud.CorrelationCoef)).ToList();
            List<string> Correl_Coef_Lines = GenerateTriangularCSVReport(MatrizCorrelationCoef, CSVFieldSeparator, CSVDecimalSeparator, "Correl.Coef");
            lines.AddRange(Correl_Coef_Lines);

            lines.Add("Values close to 0 reflect independency. Close to -1 reflect negative association.  Close to 1 reflect positive association");
            lines.Add(Environment.NewLine);
            List<ValueByPairs> MatrizYule = overlapResultList.Select(v => new ValueByPairs(v.Map1.MapName, v.Map2.MapName, v.IndicesSimilitud.YuleQ)).ToList();

            List<string> Yule_lines = GenerateTriangularCSVReport(MatrizYule, CSVFieldSeparator, CSVDecimalSeparator, "YuleQ");
            lines.AddRange(Yule_lines);

            lines.Add("Values close to 0 reflect independency. Close to -1 reflect negative association. Close to 1 reflect positive association");
            lines.Add(Environment.NewLine);

            return lines;
        }

        /// <summary>
        /// Writes one contingency table for each ordered pair of different maps, so each unordered
        /// pair appears twice. Example: 3 maps give 6 tables. Each table uses the map order stored
        /// in its result.
        /// </summary>
        public static List<string> GenerateContingencyTablesCSVReport(GeoOverlappingCalcResultList overlapResultList, string CSVFieldSeparator,
             string CSVDecimalSeparator)
        {
            List<string> lines = new List<string>();
            if (overlapResultList == null) return lines;

            lines.Add(Environment.NewLine);

            HashSet<GeoOverlappingCalcParam> maps = new HashSet<GeoOverlappingCalcParam>(overlapResultList.Select(r => r.Map1));
            maps.UnionWith(overlapResultList.Select(r => r.Map2));

            int mapIdxWithUndefinedName = 0;
            foreach (GeoOverlappingCalcParam map1 in maps.OrderBy(op => op.MapName))
            {
                foreach (GeoOverlappingCalcParam map2 in maps.OrderBy(op => op.MapName))
                {

                    // Only identical objects are skipped; two distinct objects with the same name
                    // are still treated as different maps.
                    if (map1 == map2) continue;
                    // Blank names are filled in on the shared parameter objects, so the generated
                    // names persist in later reports.
                    if (String.IsNullOrWhiteSpace(map1.MapName)) map1.MapName = "Map" + mapIdxWithUndefinedName++;
                    if (String.IsNullOrWhiteSpace(map2.MapName)) map2.MapName = "Map" + mapIdxWithUndefinedName++;

                    // First requires a stored result for every pair of maps that appears in the
                    // list.
                    GeoOverlappingCalcResult overlapResult = overlapResultList.First(op => op.ContainsMaps(map1, map2));

                    List<string> cur_lines = TorleNo.ReportUtils.GenerateContingencyTableCSV(
                        overlapResult.Map1.MapName, overlapResult.Map2.MapName,
                        overlapResult.IndicesSimilitud.ChiCuadradoResult,
                        true, true, CSVFieldSeparator, CSVDecimalSeparator);

                    lines.AddRange(cur_lines);
                    lines.Add(Environment.NewLine);
                }
            }

            return lines;
        }

        /// <summary>
        /// Short report: a header and one row per ordered pair, with the row's first map always in
        /// the first column. Then chi-square warnings, the common-overlap percents, the Sorensen
        /// matrices and the best k-means result. Example: 3 maps give 6 rows.
        /// </summary>
        public static List<string> GenerateShortCSVReport(GeoOverlappingCalcResultList overlapResultList, string CSVFieldSeparator,
              string CSVDecimalSeparator)
        {
            List<string> lines = new List<string>();
            if (overlapResultList == null) return lines;

            string headerline = CSVUtils.DataToCSV(new object[] { "Distribution1","Distribution2",
                "Total.Overlap.Km2",
                "Observed.%Overlap.Distribution1",
                "Observed.%Overlap.Distribution2",
                "Expected.H0.%Overlap.Distribution1",
                "Expected.H0.%Overlap.Distribution2",
                "ESP.Observed",
                "ESP.H0.expected","Chi-Square",
                "ChiSqr_P_Value","ChiSqr_P_Value.FDR.Corrected",
                "Fisher.Lower.MidP","Fisher.Lower.MidP.FDR.Corrected",
                "Correl.Coef","OddsRatio",
                "YuleQ" }, CSVFieldSeparator, CSVDecimalSeparator, 2);
            lines.Add(headerline);


            HashSet<GeoOverlappingCalcParam> maps = new HashSet<GeoOverlappingCalcParam>(overlapResultList.Select(r => r.Map1));
            maps.UnionWith(overlapResultList.Select(r => r.Map2));

            List<string> warnings = new List<string>();

            foreach (GeoOverlappingCalcParam map1 in maps.OrderBy(op => op.MapName))
            {
                foreach (GeoOverlappingCalcParam map2 in maps.OrderBy(op => op.MapName))
                {

                    if (map1 == map2) continue;


                    GeoOverlappingCalcResult overlapResult = overlapResultList.First(op => op.ContainsMaps(map1, map2));
                    // Stored results keep the order in which the pair was computed; reversing
                    // swaps sides so this row's first column is map1.
                    if (overlapResult.Map1 == map2) overlapResult = overlapResult.GetReversed();

                    string overlapLine = GenerateShortCSVReportLine(overlapResult, CSVFieldSeparator, CSVDecimalSeparator);
                    lines.Add(overlapLine);

                    // Warnings are collected and written as a block after all rows so they do not
                    // break the table.
                    if (!overlapResult.IndicesSimilitud.ChiCuadradoResult.Valida)
                    {
                        warnings.Add("Warning: chi-square test for pair " + map1.MapName + "/" + map2.MapName + " contains frequencies <5");
                    }
                }
            }

            if (warnings.Count > 0)
            {
                lines.Add(Environment.NewLine);
                lines.AddRange(warnings);
            }
            lines.Add(Environment.NewLine);

            //Cálculo de overlap común
            if (overlapResultList.TotalOverlap == null || overlapResultList.TotalOverlap.AreasMapOverlap == null)
            {
                lines.Add(CSVUtils.DataToCSV(new object[] { "Common.overlap.area.between.all.distributions:", 0 }, CSVFieldSeparator, CSVDecimalSeparator, 2));
            }
            else
            {
                lines.Add(CSVUtils.DataToCSV(new object[] { "Common.overlap.area.between.all.distributions:",
                    overlapResultList.TotalOverlap.AreasMapOverlap.Values.Sum() }, CSVFieldSeparator, CSVDecimalSeparator, 2));
                lines.Add("----------------------------------------------------");

                // A second small table listing, for each map, the percent of its area inside the
                // common overlap.
                headerline = CSVUtils.DataToCSV(new object[] { "Distribution","Percent.Common.Overlap" }, CSVFieldSeparator, CSVDecimalSeparator, 2);
                lines.Add(headerline);

                //Cálculo de overlap entre todas las distribuciones y el outliar
                foreach (GeoOverlappingCalcResultSingle overlapcalcResult in overlapResultList.TotalOverlapByDistributions.OrderBy(op => op.Map.MapName))
                {
                    string overlapLine = GenerateShortCSVReportLine(overlapcalcResult, CSVFieldSeparator, CSVDecimalSeparator);
                    lines.Add(overlapLine);
                }
            }

            lines.Add(Environment.NewLine);
            lines.AddRange(GenerateTriangularSorensenCSVReport(overlapResultList, CSVFieldSeparator, CSVDecimalSeparator));
            lines.Add(Environment.NewLine);

            if (overlapResultList.getRealOverlapPercentKMeansResult() != null)
            {
                lines.AddRange(overlapResultList.getRealOverlapPercentKMeansResult().BestToCSVReport(CSVFieldSeparator, CSVDecimalSeparator));
            }

            return lines;
        }

        /// <summary>
        /// Builds one row in the exact column order of the header in GenerateShortCSVReport;
        /// changing one requires the same change in the other.
        /// </summary>
        private static string GenerateShortCSVReportLine(GeoOverlappingCalcResult overlapcalcResult, string CSVFieldSeparator,
             string CSVDecimalSeparator)
        {
            System.Globalization.NumberFormatInfo csvNumberFormatInfo = new System.Globalization.NumberFormatInfo();
            csvNumberFormatInfo.NumberDecimalSeparator = CSVDecimalSeparator;

            if (overlapcalcResult == null) return "";

            string map1Name = overlapcalcResult.Map1.MapName;
            string map2Name = overlapcalcResult.Map2.MapName;
            if (String.IsNullOrWhiteSpace(map1Name)) map1Name = "Map1";
            if (String.IsNullOrWhiteSpace(map2Name)) map2Name = "Map2";

            //Calcula la suma del area superpuesta porque recupera desde fichero y no siempre existe en el
            double Total_Overlap = 0;
            // Without area data the total shared area is written as 0.
            if (overlapcalcResult.AreasMapOverlap != null)
            {
                Total_Overlap = overlapcalcResult.AreasMapOverlap.Values.Sum();
            }

            string key = CSVUtils.DataToCSV(new object[] {
                map1Name, map2Name,
                Total_Overlap,
                overlapcalcResult.TotalPercentOverlapMap1,
                overlapcalcResult.TotalPercentOverlapMap2,
                overlapcalcResult.IndicesSimilitud.TotalMap1ExpectedOverlapPercent,
                overlapcalcResult.IndicesSimilitud.TotalMap2ExpectedOverlapPercent,
                overlapcalcResult.IndicesSimilitud.SorensenReal,
                overlapcalcResult.IndicesSimilitud.SorensenEsperado,
                overlapcalcResult.IndicesSimilitud.ChiCuadrado,
                overlapcalcResult.IndicesSimilitud.pValueChiCuad,
                overlapcalcResult.IndicesSimilitud.pValueChiCuadCorrected,
                overlapcalcResult.IndicesSimilitud.FisherLowerTailMidP,
                overlapcalcResult.IndicesSimilitud.FisherLowerTailMidPCorrected,
                overlapcalcResult.IndicesSimilitud.CorrelationCoef,
                overlapcalcResult.IndicesSimilitud.OddsRatio,
                overlapcalcResult.IndicesSimilitud.YuleQ }, CSVFieldSeparator, csvNumberFormatInfo, 5);
            return key;
        }

        /// <summary>
        /// Builds one two-column row of map name and percent of that map inside the common overlap.
        /// </summary>
        private static string GenerateShortCSVReportLine(GeoOverlappingCalcResultSingle overlapcalcResult, string CSVFieldSeparator,
             string CSVDecimalSeparator)
        {
            System.Globalization.NumberFormatInfo csvNumberFormatInfo = new System.Globalization.NumberFormatInfo();
            csvNumberFormatInfo.NumberDecimalSeparator = CSVDecimalSeparator;

            if (overlapcalcResult == null) return "";

            string map1Name = overlapcalcResult.Map.MapName;
            if (String.IsNullOrWhiteSpace(map1Name)) map1Name = "Map1";

            string key = CSVUtils.DataToCSV(new object[] {
                map1Name,
                overlapcalcResult.TotalPercentOverlapMap
                 }, CSVFieldSeparator, csvNumberFormatInfo, 5);
            return key;
        }

        //Varios
        private static List<string> GenerateSummaryCSVReport(string scope, GeoOverlappingCalcResultList overlapResultList,
             string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            // For each map, collects the overlap percent it has in every pair, taking the Map1 or
            // Map2 side as needed, and writes the mean and standard deviation. Example: a map with
            // 40 and 60 in two pairs gets mean 50.
            List<string> lines = new List<string>();
            if (overlapResultList == null) return lines;

            //Établece el formato de valores numéricos en el CSV
            System.Globalization.NumberFormatInfo csvNumberFormatInfo = new System.Globalization.NumberFormatInfo();
            csvNumberFormatInfo.NumberDecimalSeparator = CSVDecimalSeparator;


            Dictionary<GeoOverlappingCalcParam, List<double>> Map1Map2ProsList = new Dictionary<GeoOverlappingCalcParam, List<double>>();
            foreach (GeoOverlappingCalcResult overlapResult in overlapResultList)
            {
                // Keys are the parameter objects themselves, so each map's list gathers its
                // percents from every pair it appears in.
                if (!Map1Map2ProsList.ContainsKey(overlapResult.Map1)) Map1Map2ProsList[overlapResult.Map1] = new List<double>();
                if (!Map1Map2ProsList.ContainsKey(overlapResult.Map2)) Map1Map2ProsList[overlapResult.Map2] = new List<double>();

                Map1Map2ProsList[overlapResult.Map1].Add(overlapResult.TotalPercentOverlapMap1);
                Map1Map2ProsList[overlapResult.Map2].Add(overlapResult.TotalPercentOverlapMap2);
            }


            foreach (GeoOverlappingCalcParam map in Map1Map2ProsList.Keys.OrderBy(m => m.MapName))
            {
                string map1Name = map.MapName;
                if (String.IsNullOrWhiteSpace(map1Name)) map1Name = "Map1";

                double meanresult = 0;
                double stdevresult = 0;

                try
                {
                    // Any exception from the statistics call is swallowed and leaves 0 for both
                    // values.
                    StatsSummaryRecord result = EstadisticosCalc.Estadisticos(Map1Map2ProsList[map]);
                    meanresult = result.Media;
                    stdevresult = result.DesvEst;
                    // A NaN deviation is written as 0 so the CSV holds only numbers.
                    if (double.IsNaN(stdevresult)) stdevresult = 0;
                }
                catch { }

                // Rows carry the scope first so summaries from several groups can share one table.
                string key = CSVUtils.DataToCSV(new object[] {
                scope,
                map1Name,
                meanresult,
                stdevresult
                 }, CSVFieldSeparator, csvNumberFormatInfo, 5);


                lines.Add(key);
            }

            return lines;

        }

        /// <summary>
        /// Writes one section per taxonomy group, sorted by the group's CSV text. Each section has
        /// a header naming the levels and then the short or full report of that group's pairs.
        /// Returns null for null input.
        /// </summary>
        public static List<string> GenerateCSVReport(GeoOverlappingCalcGrouppedResult overlappingCalcResult, bool shortMode,
             string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            if (overlappingCalcResult == null) return null;


            ExtendedTaxonomyLevel HighGrouppingLevel = overlappingCalcResult.HighGrouppingLevel;
            TaxonomyLevel LowGrouppingLevel = overlappingCalcResult.LowGrouppingLevel;

            List<string> lines = new List<string>();
            foreach (TorleNo.TaxonomyGroup group in overlappingCalcResult.Keys.OrderBy(t => t.ToCSV(";", true)))
            {
                var mapComparisons = overlappingCalcResult[group];
                // Groups without comparisons are left out of the report.
                if (mapComparisons == null || mapComparisons.Count == 0) continue;

                string HeaderLine = "Overlapping between groups " + TaxonomyGroup.TaxonomyLevelToString(LowGrouppingLevel);
                // The header names the higher group only when a higher grouping level was chosen.
                if (!HighGrouppingLevel.None)
                {
                    HeaderLine += " of " + TaxonomyGroup.TaxonomyLevelToString(HighGrouppingLevel.Level)
                        + " " + group.GetGroupName(HighGrouppingLevel.Level);
                }
                lines.Add(HeaderLine);

                lines.Add("--------------------------------------------------------------------------------------------------------");
                lines.Add("");

                List<string> cur_lines = null;
                if (shortMode)
                {
                    cur_lines = GenerateShortCSVReport(mapComparisons, CSVFieldSeparator, CSVDecimalSeparator);
                }
                else
                {
                    cur_lines = GenerateFullCSVReport(mapComparisons, CSVFieldSeparator, CSVDecimalSeparator);
                }
                lines.AddRange(cur_lines);

                lines.Add("");
                lines.Add("");
            }

            return lines;

        }

        /// <summary>
        /// Builds one summary table with a single header: for every non-empty group, one row per
        /// map with its mean and standard-deviation overlap percent.
        /// </summary>
        public static List<string> GenerateCSVSummaryReport(GeoOverlappingCalcGrouppedResult overlappingCalcResult,
             string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            if (overlappingCalcResult == null) return null;


            ExtendedTaxonomyLevel HighGrouppingLevel = overlappingCalcResult.HighGrouppingLevel;
            TaxonomyLevel LowGrouppingLevel = overlappingCalcResult.LowGrouppingLevel;

            List<string> lines = new List<string>();

            string headerline = CSVUtils.DataToCSV(new object[] {
                "Scope",
                "Taxon",
                "Mean.Percent.Overlap",
                "STD.Percent.Overlap"}, CSVFieldSeparator, CSVDecimalSeparator, 2);
            lines.Add(headerline);


            foreach (TorleNo.TaxonomyGroup group in overlappingCalcResult.Keys.OrderBy(t => t.ToCSV(";", true)))
            {
                var mapComparisons = overlappingCalcResult[group];
                if (mapComparisons == null || mapComparisons.Count == 0) continue;


                // With no higher grouping the scope column reads "None".
                string Scope = "None";
                if (!HighGrouppingLevel.None)
                {
                    Scope = group.GetGroupName(HighGrouppingLevel.Level);                    
                }

                List<string> cur_lines = null;
                cur_lines = GenerateSummaryCSVReport(Scope, mapComparisons, CSVFieldSeparator, CSVDecimalSeparator);
                
                lines.AddRange(cur_lines);
            }

            return lines;
        }
        //Varios fin //

        //Suministra datos para los calculos
        public static GeoOverlappingCalcGrouppedResult GetGrouppedGeoOverlappingPercent(System.Windows.Forms.Form owner,
            MapProperties mapProperties,
            ModestRDB BDIdentificacion,
            IEnumerable<long> selectedMapsList,
            ExtendedTaxonomyLevel GroupHighLevel,
            TaxonomyLevel GroupLowLevel,
            GeoOverlappingCalc.BackgroundMode backgroundMode,
            GeoOverlappingCalcParam referenceMapLimits,
            bool showProgress, bool allowCancel,
             ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            // Entry point from the UI. It loads taxonomy for the selected maps and groups them by
            // the higher level. For each group it loads rasters, merges to the lower level when
            // that is not species, and computes overlaps. Cancel at any step returns null; empty
            // groups are listed by name in EmptyGroups.
            if (showProgress)
            {
                WaitformDoubleBar.ShowWaitForm("Calculating overlaps", "Calculating overlaps. Please wait...", owner, allowCancel, allowCancel);
            }


            // The enum order of the levels matters: the lower grouping level may not compare below
            // the higher one.
            if (!GroupHighLevel.None && GroupLowLevel < GroupHighLevel.Level) throw new Exception("Cannot calculate overlappings. Higher level groupping must be lower than low level groupping");
            GeoOverlappingCalcGrouppedResult result = new GeoOverlappingCalcGrouppedResult(GroupHighLevel, GroupLowLevel);
            // Fewer than two selected maps gives null after the wait form has already been opened.
            if (selectedMapsList.Count() < 2) return null;

            // Only taxonomy is read here; rasters are loaded per group later, so the full set of
            // rasters is never loaded at once.
            List<GeoOverlappingCalcParam> list = LoadMapTaxonomies(selectedMapsList, BDIdentificacion, mapProperties,
                                                showProgress, allowCancel,
                                                 ref externCancelationStatus);
            //Maps performs grouping based on passed TaxonomyLevel
            if (externCancelationStatus.Cancel) return null;

            IEnumerable<IGrouping<TaxonomyGroup, GeoOverlappingCalcParam>> fulllistGroups = null;
            if (GroupHighLevel.None)
            {
                // Every map maps to the same key object, so GroupBy yields a single group holding
                // all maps.
                TaxonomyGroup baseGroup = new TaxonomyGroup(); //Es el grupo base y no se inicializa        
                fulllistGroups = list.GroupBy(m => baseGroup);
            }
            else
            {
                fulllistGroups = list.GroupBy(m => TaxonomyGroup.TaxonomiaToTaxoGroup(m.TaxonGroup, GroupHighLevel.Level));
            }

            bool Canceled = false;
            // The main bar has one more step than there are groups; Count() runs the deferred
            // grouping, and the foreach below runs it again.
            int GroupCount = fulllistGroups.Count() + 1;
            int currentGroupCount = 1;

            foreach (IGrouping<TaxonomyGroup, GeoOverlappingCalcParam> mapGroup in fulllistGroups)
            {
                List<GeoOverlappingCalcParam> grouppedMaps = mapGroup.ToList();
                if (showProgress)
                {
                    string groupmessage = "";
                    if (!GroupHighLevel.None) groupmessage = " for " + mapGroup.Key.GetGroupName(GroupHighLevel.Level);
                    WaitformDoubleBar.SetMainProgressBar("Calculating overlaps" + groupmessage,
                        GroupCount, currentGroupCount, allowCancel, allowCancel);

                    WaitformDoubleBar.SetSecondProgressBar("Loading data... ", 2, 1, allowCancel, allowCancel);
                    currentGroupCount++;
                }

                //Carga los mapas (el cálculo loaded es la parte más costosa...)

                LoadMapsToOverlap(grouppedMaps, BDIdentificacion, mapProperties, showProgress, allowCancel,
                    ref externCancelationStatus);
                // LoadMapsToOverlap signals cancel only through the flag, so it is checked right
                // after.
                if (externCancelationStatus.Cancel) return null;

                //Agrupa los mapas
                if (GroupLowLevel != TaxonomyLevel.Species)
                {
                    //Si en baja no existe superficie en alta va a dar un error pero lo forzamos desde arriba...

                    WaitformDoubleBar.SetSecondProgressBar("Merging data... ", 2, 1, allowCancel, allowCancel);
                    // Merging replaces the species-level list with one combined map per
                    // lower-level group, and those merged maps are what get compared.
                    grouppedMaps = MergeMapsTolevel(owner, grouppedMaps, GroupLowLevel, mapProperties, showProgress, allowCancel,
                      ref externCancelationStatus);
                    if (externCancelationStatus.Cancel) return null;
                }

                //Realiza el cálculo de overlap
                GeoOverlappingCalcResultList list2 = GetMapListGeoOverlappingPercent(
                                   mapProperties,
                                   grouppedMaps,
                                   backgroundMode,
                                   referenceMapLimits,
                                   showProgress, allowCancel,
                                   out Canceled);
                // A cancel inside the overlap calculation is copied to the external status so
                // callers see one flag.
                if (Canceled)
                {
                    externCancelationStatus.Cancel = true;
                    return null;
                }

                // A group yields no pairs when it has fewer than two maps, and it is then listed
                // among the empty groups.
                if (list2 != null && list2.Count > 0)
                {
                    result.Add(mapGroup.Key, list2);
                }
                else
                {
                    result.EmptyGroups.Add(mapGroup.Key.GetGroupName(GroupHighLevel.Level));
                }
            }

            return result;

        }

        /// <summary>
        /// Builds one parameter per selected map that carries only its species-level taxonomy
        /// group; raster and areas stay null until LoadMapsToOverlap. Throws if any map is not
        /// processed for these map properties, and returns null on cancel.
        /// </summary>
        private static List<GeoOverlappingCalcParam> LoadMapTaxonomies(IEnumerable<long> selectedMapsList,
          ModestRDB BDIdentificacion, MapProperties mapProperties,
            bool showProgress, bool allowCancel,
             ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            List<GeoOverlappingCalcParam> result = new List<GeoOverlappingCalcParam>();

            int mapProgressCount = 0;
            int mapProgressMax = selectedMapsList.Count();
            foreach (long specmapID in selectedMapsList)
            {
                MapaEspecies specMap = BDIdentificacion.GetSpeciesMap(specmapID);
                // The cancel check follows the database read, so cancelling still finishes the
                // current read.
                if (externCancelationStatus.Cancel) return null;
                if (showProgress)
                {
                    if (externCancelationStatus.CancelOnWaitFormCancelButton && ActiveWaitForm.Cancel)
                    {
                        externCancelationStatus.Cancel = true;
                        return null;
                    }

                    ActiveWaitForm.SetPanelProgressBar("Reading " + specMap.TaxonomiaEspecie.Especie + " ("
                        + mapProgressCount.ToString() + " of " + mapProgressMax.ToString() + ")", mapProgressMax,
                        mapProgressCount, allowCancel, allowCancel);
                }
                mapProgressCount++;

                // Every map must be processed before anything is computed, so a single unprocessed
                // map stops the whole run.
                if (!specMap.EstaProcesado(mapProperties))
                    throw new Exception("Cannot calculate overlappings. Some maps are not processed.");

                RasteredMapSparseMatrix map = null;
                Dictionary<PolygonType, double> areas = null;

                result.Add(new GeoOverlappingCalcParam(map, areas, TaxonomyGroup.TaxonomiaToTaxoGroup(specMap.TaxonomiaEspecie, TaxonomyLevel.Species)));
            }

            return result;
        }

        /// <summary>
        /// Fills RasteredMap and AreasInMap in place for each parameter in the group, reading the
        /// map again through the group's EspecieID. Throws on an unprocessed map and stops on
        /// cancel.
        /// </summary>
        private static void LoadMapsToOverlap(List<GeoOverlappingCalcParam> selectedMapsList,
            ModestRDB BDIdentificacion, MapProperties mapProperties,
            bool showProgress, bool allowCancel,
             ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            int mapProgressCount = 0;
            int mapProgressMax = selectedMapsList.Count();
            foreach (GeoOverlappingCalcParam param in selectedMapsList)
            {
                MapaEspecies specMap = BDIdentificacion.GetSpeciesMap(param.TaxonGroup.EspecieID);
                if (externCancelationStatus.Cancel) return;
                if (showProgress)
                {
                    if (externCancelationStatus.CancelOnWaitFormCancelButton && ActiveWaitForm.Cancel)
                    {
                        externCancelationStatus.Cancel = true;
                        return;
                    }

                    ActiveWaitForm.SetPanelProgressBar("Reading " + specMap.TaxonomiaEspecie.Especie + " ("
                        + mapProgressCount.ToString() + " of " + mapProgressMax.ToString() + ")", mapProgressMax,
                        mapProgressCount, allowCancel, allowCancel);
                }
                mapProgressCount++;

                if (!specMap.EstaProcesado(mapProperties))
                    throw new Exception("Cannot calculate overlappings. Some maps are not processed.");

                RasteredMapSparseMatrix map = null;
                Dictionary<PolygonType, double> areas = null;


                // An empty map gets an empty raster and an empty area dictionary instead of null,
                // so it still takes part in intersections and unions.
                if (specMap.IsEmpty)
                {
                    map = new RasteredMapSparseMatrix();
                    areas = new Dictionary<PolygonType, double>();
                }
                else
                {
                    map = specMap.GetRasterData();
                    areas = specMap.AreaData;
                }

                param.AreasInMap = areas;
                param.RasteredMap = map;
            }
        }

        /// <summary>
        /// Groups the maps by the lower taxonomy level and adds each group's rasters into a new
        /// matrix, in parallel. Each merged map gets its own areas and is tagged with the first
        /// member's group at that level. The output order follows completion order. Returns null on
        /// cancel.
        /// </summary>
        private static List<GeoOverlappingCalcParam> MergeMapsTolevel(System.Windows.Forms.Form ownerForm,
            List<GeoOverlappingCalcParam> fullList,
           TaxonomyLevel GroupLowLevel,
            MapProperties mapProperties,
            bool showProgress, bool allowCancel,
             ref TaskUtils.ExternCancelation externCancelationStatus)
        {
            List<GeoOverlappingCalcParam> grouppedMapsList = new List<GeoOverlappingCalcParam>();
            IEnumerable<IGrouping<TaxonomyGroup, GeoOverlappingCalcParam>> grouppedMaps = fullList.GroupBy(m => TaxonomyGroup.TaxonomiaToTaxoGroup(m.TaxonGroup, GroupLowLevel));
            // A cancel pressed before merging starts is honoured at once, without starting the
            // task.
            if (externCancelationStatus.CancelOnWaitFormCancelButton && ActiveWaitForm.Cancel)
            {
                externCancelationStatus.Cancel = true;
                return null;
            }

            // The ref parameter cannot be captured by the lambda, so a local copy of the
            // cancellation status is passed on instead.
            TaskUtils.ExternCancelation localexternCancelationStatus = externCancelationStatus;
            Action mergeMapTask = () =>
            {
                Parallel.ForEach(grouppedMaps, mapGroup =>
                {
                    if (localexternCancelationStatus.Cancel) return;
                    List<GeoOverlappingCalcParam> groupmap = mapGroup.ToList();
                    TaskUtils.RunCancelableTask(() =>
                    {
                        // A GroupBy group always holds at least one element, so the count check is
                        // only a guard.
                        if (groupmap.Count > 0)
                        {
                            RasteredMapSparseMatrix localgroup = new RasteredMapSparseMatrix();
                            groupmap.ForEach(map => localgroup.AddRasteredMapSparseMatrix(map.RasteredMap));
                            MapAreasCalculation areasCalc = new MapAreasCalculation(mapProperties);
                            Dictionary<PolygonType, double> cur_double = areasCalc.GetOccupiedAreasByType(localgroup, mapProperties);
                            // The merged map takes its taxonomy group from its first member at the
                            // lower level, which all members share because that is the grouping
                            // key.
                            GeoOverlappingCalcParam param = new GeoOverlappingCalcParam(localgroup, cur_double, TaxonomyGroup.TaxonomiaToTaxoGroup(groupmap[0].TaxonGroup, GroupLowLevel));

                            // List<T> is not thread-safe, so merged maps are added under a lock.
                            lock (grouppedMapsList)
                            {
                                grouppedMapsList.Add(param);
                            }
                        }
                    }, ref localexternCancelationStatus);
                });
            };

            if (showProgress)
            {
                TaskUtils.ExternCancelation cancelation = new TaskUtils.ExternCancelation();
                cancelation.CancelOnWaitFormCancelButton = allowCancel;
                // With progress shown, a cancel waits 3000 ms and then forces the merge to be
                // interrupted, with a cancelling message shown meanwhile.
                cancelation.MiliSecondsWaitToForceCancel = 3000;
                cancelation.ForceInterrupt = true;
                cancelation.ShowCancellingMessage = true;
                // A false return or a set cancel flag both count as cancelled and are passed back
                // through the external status.
                if (!TaskUtils.RunTaskWithWorkingBar(ownerForm, mergeMapTask, "Merging maps. Please wait...", ref cancelation) || cancelation.Cancel)
                {
                    externCancelationStatus.Cancel = true;
                    return null;
                }
            }
            else
            {
                // Without progress the merge runs on a task and the caller blocks until it
                // finishes; a fault makes Wait throw an AggregateException.
                Task t1 = new Task(mergeMapTask);
                t1.Start();
                t1.Wait();
            }
            return grouppedMapsList;
        }


    }
}
