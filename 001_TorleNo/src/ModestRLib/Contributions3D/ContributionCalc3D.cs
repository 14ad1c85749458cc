/*
 * Computes how much each 3D environmental raster variable contributes to separating a species'
 * occurrences from a reference area. It does this by comparing, bin by bin, the distribution of
 * each variable's values at the occurrence points with its distribution over that area. A
 * SetNOOContrib3DCalcParams overload must run first: it stores shallow copies of the selected
 * variables and creates the DataCacheUtil3D cache; until then InitialVars and CacheOfDataUtil3D
 * are null. Each public GetStabilityIndex* method builds presence stats from sample points and
 * reference stats from rasters clipped or masked to a hull, the full extent, a shape or river
 * basins. CalcContribsPorFrecuencias then turns both into contributions. externCancelProcess is
 * polled between steps, and its ProgressPercent is raised from 0 towards 80.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TorleNo;
using System.IO.MemoryMappedFiles;
using System.Diagnostics;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using ModestRLib.Geometry;
using ModestRLib.Contributions2D;
using ModestRLib.Contributions3D;
using ModestRLib.Rasters;

namespace ModestRLib.Contributions3D
{
    public class ContributionCalc3D
    {
        /// <summary>
        /// Window passed to TaskUtils.RunTaskWithRefresh when hulling shows progress.
        /// </summary>
        private Form owner;
        private MapProperties mapproperties;
        private TaskUtils.ExternCancelation externCancelProcess;
        /// <summary>
        /// Rebuilt each time InitialVars is assigned, so cached scaled or masked rasters never
        /// outlive the variable set they were made from.
        /// </summary>
        private DataCacheUtil3D CacheOfDataUtil3D;
        private List<Raster3D> _InitialVars;

        private NOOContrib3DCalcParams _currentParams;
        private List<Point3D> _currentOccurrences;
        private bool UseCache;

        /// <summary>
        /// Reference stats for the whole extent, computed once by GetStabilityIndexFullExtent and
        /// reused until InitialVars is reassigned, which resets it to null.
        /// </summary>
        private DictStatsSummaryBy3DVar FullAbsenceStatsDict = null;
        /// <summary>
        /// Target cell size in minutes; -1 or any value &lt;= 0 makes GetVarsScaledFor keep the
        /// variables at their own resolution.
        /// </summary>
        private double minutesPrecision = -1;
 
        /// <summary>
        /// Number of frequency bins handed to each StructDataEstabilidad; the index loops use the
        /// first entry's NumRangosFrec as the bin count for every variable.
        /// </summary>
        private int _NumRangosFrec = 30;

        private Dictionary<string, Dictionary<string, List<double>>> debugDatosExtent = new Dictionary<string, Dictionary<string, List<double>>>();
        private Dictionary<string, Dictionary<string, List<double>>> debugDatosPresencia = new Dictionary<string, Dictionary<string, List<double>>>();

        public ContributionCalc3D(Form owner, MapProperties mapproperties, bool UseCache, ref TaskUtils.ExternCancelation ExternCancelProcess)
        {
            this.owner = owner;
            this.UseCache = UseCache;
            externCancelProcess = ExternCancelProcess;
            this.mapproperties = mapproperties;
        }


        public int NumRangosFrec
        {
            get { return _NumRangosFrec; }
            set
            {
                // Zero or negative bin counts are rejected here, so later histogram code can rely
                // on at least one bin.
                if (!(value > 0)) throw new Exception("Error in ContributionCalc: NumRangosFrec cannot be <=0");
                _NumRangosFrec = value;
            }
        }


        #region Scaled Vars Procedures
//--------------------------------------------------
        private List<Raster3D> InitialVars
        {
            // Setting this property stores shallow copies of the rasters, clears the cached
            // full-extent stats and replaces the cache. Any code that swaps the variable set
            // therefore also invalidates the stats and rasters derived from the old one.
            get { return _InitialVars; }
            set
            {
                _InitialVars = value.Select(r => r.ShallowCopy()).ToList();
                FullAbsenceStatsDict = null;
                CacheOfDataUtil3D =
                    new DataCacheUtil3D(mapproperties, UseCache, ExternCancelProcess);

            }
        }

        private NOOContrib3DCalcParams CurrentParams
        {
            get { return _currentParams; }
            set
            {
                // Assigning the params also replaces InitialVars with the params' selected
                // variables, through the InitialVars setter.
                _currentParams = value;
                InitialVars = _currentParams.ContributionSelected3DVars;
            }
        }

        public void SetNOOContrib3DCalcParams(NOOContrib3DCalcParams contribParams)
        {
            // -1 precision means no rescaling, and no clipping area is applied.
            internalSetNOOContrib3DCalcParams(contribParams, -1, null, null);
        }

         public void SetNOOContrib3DCalcParams(NOOContrib3DCalcParams contribParams, double minutesPrecision)
        {
            internalSetNOOContrib3DCalcParams(contribParams, minutesPrecision, null, null);
        }

        public void SetNOOContrib3DCalcParams(NOOContrib3DCalcParams contribParams, double minutesPrecision, List<ExPolygonF> shape)
        {
            internalSetNOOContrib3DCalcParams(contribParams, minutesPrecision, null, shape);
        }

        public void SetNOOContrib3DCalcParams(NOOContrib3DCalcParams contribParams, double minutesPrecision, RasteredMapSparseMatrix mapArea)
        {
            internalSetNOOContrib3DCalcParams(contribParams, minutesPrecision, mapArea, null);
        }


        /// <summary>
        /// The order matters: CurrentParams resets the variables and cache first, then
        /// minutesPrecision is set, because GetScaledVars below rescales with it. When a map area
        /// or shape is given, the scaled variables are clipped, and the clipped set replaces
        /// InitialVars. That replacement creates a fresh cache again, and later calls work only
        /// inside that area.
        /// </summary>
        private void internalSetNOOContrib3DCalcParams(NOOContrib3DCalcParams contribParams, double minutesPrecision, RasteredMapSparseMatrix mapArea, List<ExPolygonF> shape)
        {
            CurrentParams = contribParams;
            this.minutesPrecision = minutesPrecision;
            CurrentOccurrences = contribParams.SamplesForContribution;

            if (mapArea != null)
            {
                // Clipping works on the rescaled rasters, so after this branch InitialVars holds
                // rasters already at minutesPrecision.
                var scaledVars = GetScaledVars();
                var exportingStatus = new RasterClipExportingStatus();
                List<Raster3D> clippedVars;
                List<string> badvars;
                var badvarsnum = RasterClipping.GetEnvironmentalVarsForRasteredMap(scaledVars, mapArea,
                    out clippedVars, out badvars, ref exportingStatus, false);

                if (badvarsnum < scaledVars.Count)
                {
                    throw new Exception("Cannot clip some variables to selected shape");
                }
                else
                {
                    // Reassigning InitialVars here drops the cache built a few lines earlier.
                    InitialVars = clippedVars;
                }
            }
            else if (shape != null)
            {
                var scaledVars = GetScaledVars();
                var exportingStatus = new RasterClipExportingStatus();
                var clippedvars = RasterClipping.GetEnvironmentalVarsForArea(scaledVars, shape, mapproperties, false, ref exportingStatus, false);

                // Every scaled variable must appear in the clipped dictionary; otherwise the whole
                // setup fails with an exception, not a return code.
                if (clippedvars.ClippedVarsDict.Count < scaledVars.Count)
                {
                    throw new Exception("Cannot clip some variables to selected shape");
                }
                else
                {
                    // ClippedVarsListInOrder keeps the clipped rasters in the same order as
                    // scaledVars.
                    InitialVars = clippedvars.ClippedVarsListInOrder(scaledVars);
                }
            }
        }

//=============================================


        #endregion


        public TaskUtils.ExternCancelation ExternCancelProcess
        {
            get
            {
                return externCancelProcess;
            }
            set
            {
                externCancelProcess = value;
            }
        }

        public List<Point3D> CurrentOccurrences
        {
            get => _currentOccurrences;
            set => _currentOccurrences = value;
        }

        #region External Calling Procedures

        #region Procedures for 2D Variables


        /// <summary>
        /// Rasterizes the operation list to a presence map and delegates to the overload below. An
        /// unreadable or empty map gives EmptyPresenceRanges, not null.
        /// </summary>
        public ContributionsRecord GetStabilityIndexForEOO(MapMacroOperationList operationList, HullingOptions HullShapeOptions)
        {
            var rec = new ContributionsRecord(minutesPrecision);

            externCancelProcess.Cancel = false;
            externCancelProcess.ProgressPercent = 0;

            var presenceMap = GetRasteredMap(operationList);
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
                return rec;
            }
            else return GetStabilityIndexForEOO(operationList, presenceMap, HullShapeOptions);
        }

        /// <summary>
        /// Uses a hull around the occurrences as the reference area. First it computes presence
        /// stats at the sample points and drops the variables that have none. Then it hulls the
        /// operation list, rasterizes the hull, clips each remaining variable to it in parallel,
        /// and computes reference stats over the clipped rasters. A null result means the run was
        /// cancelled; a record with a non-OK ReturnCode means a step failed.
        /// </summary>
        public ContributionsRecord GetStabilityIndexForEOO(MapMacroOperationList operationList, RasteredMapSparseMatrix presenceMap, HullingOptions HullShapeOptions)
        {
            externCancelProcess.ProgressPercent = 0;
            var rec = new ContributionsRecord(minutesPrecision);
            externCancelProcess.Cancel = false;
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
                return rec;
            }

            // Fixed progress marks (10, 20, ... 80) are set between steps; the caller keeps 80 to
            // 100 for its own work.
            externCancelProcess.ProgressPercent = 10;
            var scaledVars = GetScaledVars();
            var res = CalcPresenceStats(presenceMap, scaledVars, out var presenceStatsDict);
            // Cancellation returns null instead of a record, so callers must test for null before
            // reading ReturnCode.
            if (externCancelProcess.Cancel) return null;
            if (res != CalculoIndiceEstabilidadReturn.OK)
            {
                rec.ReturnCode = res;
                return rec;
            }
            externCancelProcess.ProgressPercent = 20;
             // remove vars not present stats
            scaledVars.RemoveAll(v => !presenceStatsDict.ContainsKey(v.Name));
            if (externCancelProcess.Cancel) return null;
            var hulledOperationList = CalcHull(operationList, HullShapeOptions);
            if (hulledOperationList == null)
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.CannotHull;
                return rec;
            }
            if (externCancelProcess.Cancel) return null;
            externCancelProcess.ProgressPercent = 30;
            var presenceAndabsenceMap = GetRasteredMap(hulledOperationList);
            if (externCancelProcess.Cancel) return null;
            if (presenceAndabsenceMap == null || presenceAndabsenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.CannotHull;
                return rec;
            }
            externCancelProcess.ProgressPercent = 40;

            // The array starts as the scaled rasters and each slot is overwritten with its clipped
            // version, so parallel iterations write only their own index.
            var absenceMasKedvarsR = scaledVars.ToArray();

            var numAbsencesNull = 0;
            var exportingStatus = new RasterClipExportingStatus();
            // A variable whose clip throws gets a null slot and is counted atomically with
            // Interlocked.Increment, since iterations run concurrently.
            Parallel.For(0, scaledVars.Count, (i) =>
            {
                try
                {
                    absenceMasKedvarsR[i] =
                     RasterClipping.GetClippedVariable(absenceMasKedvarsR[i], presenceAndabsenceMap, ref exportingStatus, true, false);

                }
                catch
                {
                    absenceMasKedvarsR[i] = null;
                    Interlocked.Increment(ref numAbsencesNull);
                }
                // Releasing the source raster as each iteration finishes lets memory be reclaimed
                // during the loop; the list's Count is unchanged, so the comparison below still
                // uses the original number of variables.
                scaledVars[i] = null;
                if (externCancelProcess.Cancel)
                {
                    // Cancellation is forwarded to the shared clipping status so clips still
                    // running can stop.
                    exportingStatus.CancelTask();
                }
            }
           );
            externCancelProcess.ProgressPercent = 50;
            if (externCancelProcess.Cancel) return null;
            // Only when every clip failed is the run abandoned; for example, 2 failures out of 5
            // variables continue with the 3 clipped rasters.
            if (numAbsencesNull == scaledVars.Count)
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.AllVarsRangeNull;
                return rec;
            }
            var absenceMasKedvars = absenceMasKedvarsR.ToList();

            absenceMasKedvarsR = null;
            // Forces a collection so the dropped array and source rasters are reclaimed before the
            // memory-heavy stats step.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            var statsDict = new DictStatsSummaryBy3DVar();
            res = CalcStats(absenceMasKedvars, operationList.SpeciesName, out statsDict);
            if (externCancelProcess.Cancel) return null;
            if (res != CalculoIndiceEstabilidadReturn.OK)
            {
                rec.ReturnCode = res;
                return rec;
            }
            externCancelProcess.ProgressPercent = 60;
            rec = CalcContribs(presenceStatsDict, statsDict, operationList.SpeciesName);
            presenceStatsDict = null;
            statsDict = null;
            absenceMasKedvars = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (externCancelProcess.Cancel) return null;
            externCancelProcess.ProgressPercent = 80;
            return rec;
        }

        /// <summary>
        /// Rasterizes the operation list and delegates to the overload below, returning
        /// EmptyPresenceRanges when there is no usable presence map.
        /// </summary>
        public ContributionsRecord GetStabilityIndexFullExtent(MapMacroOperationList operationList)
        {
            var rec = new ContributionsRecord(minutesPrecision);
            externCancelProcess.Cancel = false;

            var presenceMap = GetRasteredMap(operationList);
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
                return rec;
            }
            else return GetStabilityIndexFullExtent(operationList, presenceMap);
        }

        /// <summary>
        /// Uses the whole extent of the variables, optionally masked to valid habitats, as the
        /// reference area. Its stats are cached in FullAbsenceStatsDict, so repeated calls for
        /// different presence maps recompute only the presence side.
        /// </summary>
        public ContributionsRecord GetStabilityIndexFullExtent(MapMacroOperationList operationList, RasteredMapSparseMatrix presenceMap)
        {
            externCancelProcess.ProgressPercent = 0;
            var rec = new ContributionsRecord(minutesPrecision);
            externCancelProcess.Cancel = false;
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
                return rec;
            }
            externCancelProcess.ProgressPercent = 10;
            var scaledVars = GetScaledVars();
            var res = CalcPresenceStats(presenceMap, scaledVars, out var presenceStatsDict);
            if (externCancelProcess.Cancel) return null;
            if (res != CalculoIndiceEstabilidadReturn.OK)
            {
                rec.ReturnCode = res;
                return rec;
            }
            externCancelProcess.ProgressPercent = 20;
            // calc or read absence stats
            DictStatsSummaryBy3DVar statsDict;
            // When the cached dictionary is reused, res still holds the OK from CalcPresenceStats,
            // so the res check below passes.
            if (FullAbsenceStatsDict == null)
            {
                var statsVars = scaledVars;
                if (CurrentParams.ApplyMaskToContribVars)
                {
                    // Masking uses the habitats from operationList.GetValidHabitats(true) and goes
                    // through the cache, keyed by habitat set, variable name and cell size.
                    statsVars = GetScaledVarsMasked(scaledVars, operationList.GetValidHabitats(true));
                    if (externCancelProcess.Cancel) return null;
                    externCancelProcess.ProgressPercent = 30;
                    if (externCancelProcess.Cancel) return null;
                    if (statsVars.Count == 0)
                    {
                        rec.ReturnCode = CalculoIndiceEstabilidadReturn.AllVarsRangeNull;
                        return rec;
                    }
                }
                externCancelProcess.ProgressPercent = 40;
                FullAbsenceStatsDict = new DictStatsSummaryBy3DVar();
                // An earlier empty dictionary is replaced through the out parameter. If CalcStats
                // fails, the empty or partial result still stays cached for later calls.
                res = CalcStats(statsVars, operationList.SpeciesName, out FullAbsenceStatsDict);
                statsVars = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            // A copy is trimmed so that the cached full dictionary keeps every variable for later
            // runs, while this run uses only variables that also have presence stats.
            statsDict = new DictStatsSummaryBy3DVar(FullAbsenceStatsDict);
            foreach (var key in statsDict.Keys.ToList())
            {
                if (!presenceStatsDict.ContainsKey(key)) statsDict.Remove(key);
            }
            if (externCancelProcess.Cancel) return null;
            if (res != CalculoIndiceEstabilidadReturn.OK)
            {
                rec.ReturnCode = res;
                return rec;
            }
            externCancelProcess.ProgressPercent = 60;
            rec = CalcContribs(presenceStatsDict, statsDict, operationList.SpeciesName);
            presenceStatsDict = null;
            statsDict = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (externCancelProcess.Cancel) return null;
            externCancelProcess.ProgressPercent = 80;
            return rec;
        }

        #endregion


        #region Shapes

        /// <summary>
        /// Convenience overload that discards the rasterized shape.
        /// </summary>
        public ContributionsRecord GetStabilityIndexForShape(MapMacroOperationList operationList, List<ExPolygonF> shape)
        {
            RasteredMapSparseMatrix rasteredShape;
            return GetStabilityIndexForShape(operationList, shape, out rasteredShape);
        }

        /// <summary>
        /// rasteredShape stays null on every early return, including when no presence map can be
        /// built.
        /// </summary>
        public ContributionsRecord GetStabilityIndexForShape(MapMacroOperationList operationList, List<ExPolygonF> shape, out RasteredMapSparseMatrix rasteredShape)
        {
            rasteredShape = null;
            var rec = new ContributionsRecord(minutesPrecision);
            externCancelProcess.Cancel = false;
            var presenceMap = GetRasteredMap(operationList);
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
                return rec;
            }
            else return GetStabilityIndexForShape(operationList, presenceMap, shape, out rasteredShape);
        }

        /// <summary>
        /// Uses the given polygons as the reference area. Variables are clipped to the shape, and
        /// rasteredShape is set to the raster mask produced by that clipping. Presence and
        /// reference stats are then computed on the clipped rasters, optionally habitat-masked.
        /// </summary>
        public ContributionsRecord GetStabilityIndexForShape(MapMacroOperationList operationList, RasteredMapSparseMatrix presenceMap, List<ExPolygonF> shape, out RasteredMapSparseMatrix rasteredShape)
        {
            rasteredShape = null;
            var rec = new ContributionsRecord(minutesPrecision);
            externCancelProcess.Cancel = false;
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
                return rec;
            }
            externCancelProcess.ProgressPercent = 10;
            var scaledVars = GetScaledVars();
            var expStatus = new RasterClipExportingStatus();
            var clippedvars = RasterClipping.GetEnvironmentalVarsForArea(scaledVars, shape, mapproperties, false, ref expStatus, false);
            // Any variable that cannot be clipped aborts the run with CannotClipSomeVars, so the
            // contributions always cover the same variable set as InitialVars.
            if (clippedvars.CorrectlyClippedVarsFrom(scaledVars) < scaledVars.Count)
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.CannotClipSomeVars;
                return rec;
            }
            rasteredShape = clippedvars.rasteredMap;
            var clippedVars = clippedvars.ClippedVarsListInOrder(scaledVars);
            var res = CalcPresenceStats(presenceMap, clippedVars, out var presenceStatsDict);
            if (externCancelProcess.Cancel) return null;
            if (res != CalculoIndiceEstabilidadReturn.OK)
            {
                rec.ReturnCode = res;
                return rec;
            }
            externCancelProcess.ProgressPercent = 20;
            var statsVars = clippedVars;
            if (CurrentParams.ApplyMaskToContribVars)
            {
                // This masking does not use the cache, unlike the full-extent path, because
                // clipped rasters differ for each shape.
                statsVars = CacheOfDataUtil3D.CalcVarsMaskedFor(clippedVars,operationList.GetValidHabitats(true));
            }
            // The cancel check comes before RemoveAll because CalcVarsMaskedFor returns null when
            // cancelled.
            if (externCancelProcess.Cancel) return null;
            externCancelProcess.ProgressPercent = 30;
            // Reference stats are limited to variables that have presence stats, since
            // CalcContribsPorFrecuencias skips the others anyway.
            statsVars.RemoveAll(v => !presenceStatsDict.ContainsKey(v.Name));
            var filteredStatsVars = statsVars;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            externCancelProcess.ProgressPercent = 40;
            var absenceStatsDict = new DictStatsSummaryBy3DVar();
            res = CalcStats(filteredStatsVars, operationList.SpeciesName, out absenceStatsDict);
            if (externCancelProcess.Cancel) return null;
            if (res != CalculoIndiceEstabilidadReturn.OK)
            {
                rec.ReturnCode = res;
                return rec;
            }
            externCancelProcess.ProgressPercent = 60;
            rec = CalcContribs(presenceStatsDict, absenceStatsDict, operationList.SpeciesName);
            presenceStatsDict = null;
            absenceStatsDict = null;
            filteredStatsVars = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (externCancelProcess.Cancel) return null;
            externCancelProcess.ProgressPercent = 80;
            return rec;
        }

        #endregion

        #region River Basins

        /// <summary>
        /// Rasterizes the operation list and delegates to the overload below; an empty presence map
        /// gives EmptyPresenceRanges.
        /// </summary>
        public ContributionsRecord GetStabilityIndexForOccupiedRiverBassins(MapMacroOperationList operationList, int bassinLevel, int minNumSamples)
        {
            var rec = new ContributionsRecord(minutesPrecision);
            externCancelProcess.Cancel = false;
            var presenceMap = GetRasteredMap(operationList);
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
                return rec;
            }
            else return GetStabilityIndexForOccupiedRiverBassins(operationList, presenceMap, bassinLevel, minNumSamples);
        }

        /// <summary>
        /// Collects the polygons of the basins at bassinLevel that hold at least minNumSamples
        /// samples. It then runs the shape-based calculation with those polygons as the reference
        /// area. No matching basins gives NoRiverBasinsFound.
        /// </summary>
        public ContributionsRecord GetStabilityIndexForOccupiedRiverBassins(MapMacroOperationList operationList, RasteredMapSparseMatrix presenceMap, int bassinLevel, int minNumSamples)
        {
            var rec = new ContributionsRecord(minutesPrecision);
            var presenceBasins = CacheOfDataUtil3D.GetOccupiedBassins(operationList, bassinLevel, minNumSamples);
            if (presenceBasins == null || presenceBasins.Count == 0)
            {
                rec.ReturnCode = CalculoIndiceEstabilidadReturn.NoRiverBasinsFound;
                return rec;
            }
            return GetStabilityIndexForShape(operationList, presenceMap, presenceBasins, out var rasteredShape);
        }

        #endregion

        #region Saving Debug Data

        public void SaveDebugSData(string folder)
        {
         
        }
        #endregion

        #endregion


        /* ------------------------------------------------------
         * 
         *     Procedures for Processing
         * 
         * ------------------------------------------------------
        */

        private RasteredMapSparseMatrix GetRasteredMap(MapMacroOperationList operationList)
        {
            // Returns null for every failure: a null list, no samples and no selection data,
            // cancellation, a failed rasterization, or an empty map. Callers therefore test only
            // for null or empty.
            if (operationList == null || (!operationList.ContainsSamples(true) && !operationList.ContainsSelectionData()))
            {
                return null;
            }
            if (externCancelProcess.Cancel) return null;
            RasteredMapSparseMatrix presenceMap;
            var rasterizer = new GDIRasterizer(operationList, mapproperties, ref externCancelProcess);
            // Only the presence matrix is used; the areas and the all-points flag from the
            // rasterizer are discarded.
            var ok = rasterizer.RasterizeMap(null, out presenceMap,
                out var areas, true, out bool allpointsincluded);
            if (externCancelProcess.Cancel) return null;
            if (!ok)
            {
                return null;
            }
            if (externCancelProcess.Cancel) return null;
            if (presenceMap == null || presenceMap.IsEmpty())
            {
                return null;
            }
            return presenceMap;
        }


        /// <summary>
        /// Builds a stats summary for each raster in parallel, with a lock around the shared
        /// dictionary because Dictionary is not thread-safe. A raster whose stats throw is silently
        /// left out. An empty result is reported as EmptyPresenceRanges, even when it is the
        /// reference side that is empty.
        /// </summary>
        private CalculoIndiceEstabilidadReturn CalcStats(List<Raster3D> masKedvars, string SpeciesName, out DictStatsSummaryBy3DVar statsDict)
        {
            statsDict = new DictStatsSummaryBy3DVar();
            var statsDictL = statsDict;
            Parallel.ForEach(masKedvars, (Raster3D v) =>
            {
                try
                {
                    var statsS = StatsSummaryWithDataRec3D.GetStatsSummaryWithDataRec(v);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    lock (statsDictL) { statsDictL.Add(v.Name, statsS); }
                }
                catch { }
                // Returning here ends only the current parallel iteration; the callers check
                // Cancel again after CalcStats returns.
                if (externCancelProcess.Cancel) return;
            });
            if (statsDictL.Count == 0) return CalculoIndiceEstabilidadReturn.EmptyPresenceRanges;
            else return CalculoIndiceEstabilidadReturn.OK;
        }


        private ContributionsRecord CalcContribs(DictStatsSummaryBy3DVar presenceStatsDict, DictStatsSummaryBy3DVar absenceStatsDict, string speciesName)
        {
            return CalcContribsPorFrecuencias(presenceStatsDict, absenceStatsDict,speciesName);
        }


        /// <summary>
        /// Pairs each variable's presence stats with its reference stats and skips variables
        /// missing from the reference side, with zero valid values on either side, or whose
        /// StructDataEstabilidad has no extent proportion array. Both stats are copied into the
        /// record, along with the per-bin arrays, so the record does not share them with the
        /// inputs. The remaining variables go to CalcIndiceEstabilidadPorFrecuencias.
        /// </summary>
        private ContributionsRecord CalcContribsPorFrecuencias(DictStatsSummaryBy3DVar presenceStatsDict, DictStatsSummaryBy3DVar absenceStatsDict, string speciesName)
        {
            var contribsRec = new ContributionsRecord(minutesPrecision);
            var ListaEstabilidad = new List<StructDataEstabilidad>();
            StructDataEstabilidad dataContrib;

            foreach (var varAmb in presenceStatsDict.Keys)
            {
                if (!absenceStatsDict.ContainsKey(varAmb)) continue;
                var presenceStats = presenceStatsDict[varAmb];
                var absenceStats = absenceStatsDict[varAmb];
                if (presenceStats.NumValidValues == 0 || absenceStats.NumValidValues == 0) continue;
                contribsRec.PresenciaStatsSummaries.Add(varAmb, presenceStats.Copy());
                contribsRec.AusenciaStatsSummaries.Add(varAmb, absenceStats.Copy());
                // The raster is looked up by name in InitialVars so that
                // CalcIndiceEstabilidadPorFrecuencias can later match entries to InitialVars by
                // reference; a name missing from InitialVars would throw here.
                dataContrib = new StructDataEstabilidad(NumRangosFrec, presenceStats, absenceStats, InitialVars.First(v => v.Name == varAmb));
                if (dataContrib.DistribFrecExtentProp == null) continue;
                ListaEstabilidad.Add(dataContrib);
                // Each accepted variable overwrites this, so the record keeps the bin count of the
                // last one.
                contribsRec.NumRangosFrec = dataContrib.NumRangosFrec;
                contribsRec.DistribFrecExtent.Add(varAmb, dataContrib.DistribFrecExtent);
                contribsRec.DistribFrecPresencias.Add(varAmb, dataContrib.DistribFrecPresencias);
                contribsRec.DistribFrecExtentProp.Add(varAmb, dataContrib.DistribFrecExtentProp);
                contribsRec.DistribFrecPresenciasProp.Add(varAmb, dataContrib.DistribFrecPresenciasProp);
                contribsRec.Intervalos.Add(varAmb, dataContrib.Intervalos);
            }

            // No comparable variable at all gives AllVarsRangeNull, and Contributions stays
            // unfilled.
            if (ListaEstabilidad.Count == 0)
            {
                contribsRec.ReturnCode = CalculoIndiceEstabilidadReturn.AllVarsRangeNull;
                return contribsRec;
            }
            CalcIndiceEstabilidadPorFrecuencias(ListaEstabilidad, InitialVars, speciesName, out contribsRec.Contributions,
                out contribsRec.IndiceEstabilidadFrec, out contribsRec.IndiceEstabilidadFrecVarNormalizada);
            
            // If the contributions are all zero, for example when presence and reference
            // distributions match in every bin, the result is flagged AllContribZeros rather than
            // OK.
            if(contribsRec.Contributions.Values.All(v => v == 0.0))
            {
                contribsRec.ReturnCode = CalculoIndiceEstabilidadReturn.AllContribZeros;
            }
            else
            {
                contribsRec.ReturnCode = CalculoIndiceEstabilidadReturn.OK;
            }
            return contribsRec;
        }


        #region Variables Cache Procedures
        private List<Raster3D> GetScaledVars()
        {
            // Returns InitialVars rasters as they are when minutesPrecision <= 0 or already
            // matches; otherwise it returns rescaled copies, cached when UseCache is set.
            return CacheOfDataUtil3D.GetVarsScaledFor(InitialVars, minutesPrecision);
        }

        private List<Raster3D> GetScaledVarsMasked(HashSet<PolygonType> habitats)
        {
            return CacheOfDataUtil3D.GetVarsMaskedFor(GetScaledVars(), minutesPrecision, habitats);
        }

        private List<Raster3D> GetScaledVarsMasked(List<Raster3D> scaledvars, HashSet<PolygonType> habitats)
        {
            return CacheOfDataUtil3D.GetVarsMaskedFor(scaledvars, minutesPrecision, habitats);
        }

        #endregion



        /// <summary>
        /// Stats come from the raster values at the current occurrence points, read at the nearest
        /// Z level, not from the cells of the passed map. Variables with no valid value at any
        /// point are omitted. AllVarsRangeNull is returned only when no variable has a value.
        /// </summary>
        private CalculoIndiceEstabilidadReturn CalcPresenceStats(RasteredMapSparseMatrix rasteredMapSparseMatrix, List<Raster3D> scaledVars, out DictStatsSummaryBy3DVar statsDict)
        {
            statsDict = new DictStatsSummaryBy3DVar();
            var samples = CurrentOccurrences;
            var statsDictL = statsDict;
            var scaledvarsc = scaledVars;
            // Each iteration builds its own value list, and only the dictionary insert is locked,
            // so variables are processed concurrently.
            Parallel.ForEach(scaledvarsc, (v) =>
            {
                var valuesvar = new List<double>();
                StatsSummaryWithDataRec3D statsS = null;
                if (samples != null)
                {
                    valuesvar.AddRange(GetSampleVarValues(samples,v));
                }
                
                if (valuesvar.Count > 0) statsS = StatsSummaryWithDataRec3D.GetStatsSummaryWithDataRec(valuesvar);
                if (statsS != null && statsS.NumValidValues > 0)
                {
                    lock (statsDictL) { statsDictL.Add(v.Name, statsS); }
                }
                if (externCancelProcess.Cancel) return;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            });

            if (statsDict == null || statsDict.Count == 0) return CalculoIndiceEstabilidadReturn.AllVarsRangeNull;
            else return CalculoIndiceEstabilidadReturn.OK;
        }

        /// <summary>
        /// Marks each sample position in the raster as NaN, which excludes those cells from later
        /// value reads.
        /// </summary>
        private void RemoveSamplesFromVar(List<Point3D> samples, Raster3D varAmb)
        {
            if (samples == null || samples.Count == 0) return;
            foreach (var s in samples)
            {
                varAmb.SetValueAtCoords(s.X, s.Y, s.Z, double.NaN);
            }
        }

        /// <summary>
        /// NaN readings, such as points outside the data, are dropped, so the result can be shorter
        /// than samples; for example, 10 samples with 3 NaN values give 7 values.
        /// </summary>
        private List<double> GetSampleVarValues(List<Point3D> samples, Raster3D varAmb)
        {
            var valuesvar = new List<double>();
            if (samples == null || samples.Count == 0) return valuesvar;
            foreach (var s in samples)
            {
                var value = varAmb.getValueAtCoordsNearestZ(s.X, s.Y, s.Z);
                if (!double.IsNaN(value))
                {
                    valuesvar.Add(value);
                }
            }
            return valuesvar;
        }

        /// <summary>
        /// Hulls a packed copy of the operation list, so currentOperationList itself is not passed
        /// to the hull transform. The result is null when hulling fails.
        /// HullShapeOptions.Simulation is forced off for the real run and restored in finally, even
        /// when an exception is thrown.
        /// </summary>
        private MapMacroOperationList CalcHull(MapMacroOperationList currentOperationList, HullingOptions HullShapeOptions)
        {
            var simulating = HullShapeOptions.Simulation;
            HullShapeOptions.Simulation = false;
            try
            {
                var pointsFHull = HullingTransform.GetHullPointsFromMap(currentOperationList, HullShapeOptions);
                VisualUserSelection shapeHullArea = null;
                // A separate cancellation object is used here, so cancelling externCancelProcess
                // does not reach the hull step itself; the caller checks Cancel only after
                // CalcHull returns.
                TaskUtils.ExternCancelation ExternCancel = new TaskUtils.ExternCancelation();
                bool hulledOK = true;
                MapMacroOperationList hulledOperationList = null;
                // With progress shown, the work runs through TaskUtils.RunTaskWithRefresh with the
                // owner form; without it, the same two steps run directly on the calling thread.
                if (ExternCancel.ShowProgress)
                {
                    TaskUtils.RunTaskWithRefresh(owner, () =>
                    {
                        hulledOperationList = MapMacroOperationList.UnPack(currentOperationList.Pack(), mapproperties);
                        hulledOK =
                        HullingTransform.ApplyHullToMapCancelable(ref hulledOperationList,
                        HullShapeOptions,
                        out shapeHullArea, ExternCancel.ShowProgress, ref ExternCancel);
                    }, ref ExternCancel);
                }
                else
                {
                    hulledOperationList = MapMacroOperationList.UnPack(currentOperationList.Pack(), mapproperties);
                    hulledOK =
                    HullingTransform.ApplyHullToMapCancelable(ref hulledOperationList,
                    HullShapeOptions,
                    out shapeHullArea, ExternCancel.ShowProgress, ref ExternCancel);
                }
                return hulledOK ? hulledOperationList : null;
            }
            finally
            {
                HullShapeOptions.Simulation = simulating;
            }
        }

        /// <summary>
        /// Turns per-bin presence and reference distributions into contributions. For each variable
        /// and bin, the absolute difference of the two proportions is scaled by the total
        /// difference over all variables. Each scaled value p gets a score p*log2(p/mean), and
        /// per-variable sums are min-max normalized and rescaled so contributions share out 100.
        /// Example with 2 variables and 2 bins: differences A [0.2,0.2] and B [0.1,0.1] give a
        /// total of 0.6. pzj is A [1/3,1/3] and B [1/6,1/6], with a mean of 0.25. The bin scores
        /// are 0.138 for A and -0.097 for B. The sums are 0.277 and -0.195, the normalized values 1
        /// and 0, and the contributions 100 and 0.
        /// </summary>
        public void CalcIndiceEstabilidadPorFrecuencias(List<StructDataEstabilidad> ListaEstabilidad, List<Raster3D> InitialselectedVars, string especie,
            out Dictionary<string, double> ContributionByVar,
            out Dictionary<string, double[]> IndiceEstabilidadPorFrecuencia,
            out Dictionary<string, double> IndiceEstabilidadPorVariableNormalizado
            )
        {
            var rec = new ContributionsRecord(minutesPrecision);
            ContributionByVar = new Dictionary<string, double>();
            IndiceEstabilidadPorFrecuencia = new Dictionary<string, double[]>();
            IndiceEstabilidadPorVariableNormalizado = new Dictionary<string, double>();


            int beginRangeIndex = 0;
            // Every variable is processed over the first variable's bin count, which assumes all
            // entries were built with the same NumRangosFrec.
            int endRangeIndex = ListaEstabilidad[0].NumRangosFrec;
            var totalDifferencePrecenceAbsence = 0.0;


            // CALCULANDO PZJ, Ó LO QUE ES LO MISMO, LA DIFERENCIA ENTRE LA DISTRIBUCIÓN DE LA RNF y LA DISTRIBUCIÓN DE LAS PRESENCIAS, 
            // PARA CADA UNA DE LAS VARIABLES AMBIENTALES, 

            foreach (var variableEstabilidadData in ListaEstabilidad)
            {
                for (int k = beginRangeIndex; k < endRangeIndex; k++)
                {
                    variableEstabilidadData.pzjDifRangoPresenciaAusencia[k] = Math.Abs(variableEstabilidadData.DistribFrecExtentProp[k] - variableEstabilidadData.DistribFrecPresenciasProp[k]);
                }
                // The sum covers the whole difference array, so slots beyond endRangeIndex also
                // count if the array is longer.
                totalDifferencePrecenceAbsence = totalDifferencePrecenceAbsence + variableEstabilidadData.pzjDifRangoPresenciaAusencia.Sum();
            }

            // CALCULANDO EL ÍNDICE DE ESTABILIDAD DE CADA VARIABLE (IE)
            //  Y EL ÍNDICE DE ESTABILIDAD AMBIENTAL

            foreach (var variableEstabilidadData in ListaEstabilidad)
            {
                for (int k = beginRangeIndex; k < endRangeIndex; k++)
                {
                    // A zero total, meaning identical distributions for every variable, sets all
                    // pzj to 0 instead of dividing by zero.
                    if (totalDifferencePrecenceAbsence != 0)
                    {
                        variableEstabilidadData.pzj[k] = variableEstabilidadData.pzjDifRangoPresenciaAusencia[k] / totalDifferencePrecenceAbsence;
                    }
                    else
                    {
                        variableEstabilidadData.pzj[k] = 0;
                    }
                }
            }

            // Mean pzj over all bin slots of all variables; the pzj values sum to 1 when the total
            // is non-zero, so this is 1 divided by the slot count, for example 1/4 with 2
            // variables of 2 bins.
            var pzj =
            ListaEstabilidad.Select(v => v.pzj.Sum()).Sum() /
            ListaEstabilidad.Select(v => v.pzjDifRangoPresenciaAusencia.Count()).Sum();

            var ieMin = double.MaxValue;
            var ieMax = double.MinValue;

            foreach (var variableEstabilidadData in ListaEstabilidad)
            {
                for (int k = beginRangeIndex; k < endRangeIndex; k++)
                {
                    double value = variableEstabilidadData.pzj[k];
                    // Zero bins are scored 0 here because log2(0) is undefined; the next loop may
                    // replace that 0.
                    if (value != 0 && pzj != 0)
                        variableEstabilidadData.IndiceEstabilidadFrec[k] = value * Math.Log(value / pzj, 2);
                    else
                        variableEstabilidadData.IndiceEstabilidadFrec[k] = 0;
                }
                ieMin = Math.Min(ieMin, variableEstabilidadData.IndiceEstabilidadFrec.Min());
                ieMax = Math.Max(ieMax, variableEstabilidadData.IndiceEstabilidadFrec.Max());
                IndiceEstabilidadPorFrecuencia.Add(variableEstabilidadData.variableAmbiental.Name, variableEstabilidadData.IndiceEstabilidadFrec);
            }

            // Range of the per-bin scores across all variables, used only to decide whether empty
            // bins get the floor value.
            var ieRange = ieMax - ieMin;

            foreach (var variableEstabilidadData in ListaEstabilidad)
            {
                for (int k = beginRangeIndex; k < endRangeIndex; k++)
                {
                    if (ieRange != 0)
                    {
                        double value = variableEstabilidadData.pzj[k];
                        if (value == 0)
                        {
                            // A bin with no difference gets the lowest bin score found in any
                            // variable, for example -0.097 in the header example. This lowers the
                            // variable's sum instead of leaving that bin neutral.
                            variableEstabilidadData.IndiceEstabilidadFrec[k] = ieMin;
                        }
                    }
                }
                variableEstabilidadData.IndiceEstabilidadFrecVar = variableEstabilidadData.IndiceEstabilidadFrec.Sum();
            }

            // The min and max are reused, now over whole-variable sums, for the normalization
            // below.
            ieMin = ListaEstabilidad.Min(e => e.IndiceEstabilidadFrecVar);
            ieMax = ListaEstabilidad.Max(e => e.IndiceEstabilidadFrecVar);
            ieRange = ieMax - ieMin;

            foreach (var variableEstabilidadData in ListaEstabilidad)
            {
                if (ieRange != 0)
                {
                    variableEstabilidadData.IndiceEstabilidadFrecVarNorm = (variableEstabilidadData.IndiceEstabilidadFrecVar - ieMin) / ieRange;
                }
                else
                {
                    // When every variable has the same sum, each gets 1/N, so with 4 variables
                    // each ends up contributing 25.
                    variableEstabilidadData.IndiceEstabilidadFrecVarNorm = 1.0 / ListaEstabilidad.Count;
                }
                IndiceEstabilidadPorVariableNormalizado.Add(variableEstabilidadData.variableAmbiental.Name, variableEstabilidadData.IndiceEstabilidadFrecVarNorm);
            }

            var sumaIndiceEstabilidadPorVariableNormalizado =
                IndiceEstabilidadPorVariableNormalizado.Values.Sum();

            // Iterates InitialselectedVars rather than ListaEstabilidad so that every selected
            // variable gets an entry. Skipped ones get contribution 0, an empty per-bin array and
            // a normalized index of 0.
            foreach (var varAmb in InitialselectedVars)
            {
                // The match is by reference, which works because CalcContribsPorFrecuencias built
                // each entry with the raster taken from InitialVars.
                var pvss = ListaEstabilidad.FirstOrDefault(op => op.variableAmbiental == varAmb);
                if (pvss != null && sumaIndiceEstabilidadPorVariableNormalizado != 0)
                {
                    // Percentage share: a normalized value of 0.5 out of a total of 2.0 gives 25.
                    var contribution = ((pvss.IndiceEstabilidadFrecVarNorm) * 100) / (sumaIndiceEstabilidadPorVariableNormalizado);
                    ContributionByVar[pvss.variableAmbiental.Name] = contribution;
                }
                else
                {
                    ContributionByVar[varAmb.Name] = 0;
                    if (!IndiceEstabilidadPorFrecuencia.ContainsKey(varAmb.Name))
                    {
                        IndiceEstabilidadPorFrecuencia.Add(varAmb.Name,
                            StructDataEstabilidad.GetIndiceEstabilidadFrecuenciaVacio(ListaEstabilidad.Min(p => p.NumRangosFrec)));
                        IndiceEstabilidadPorVariableNormalizado.Add(varAmb.Name, 0);
                    }
                }
            }
        }


        /// <summary>
        /// Produces rescaled and habitat-masked versions of rasters. When UseCache is set, it
        /// stores them as packed blobs in a temporary database and keeps an in-memory index of the
        /// stored keys. It also keeps the last loaded river-basin list for reuse. Public calls that
        /// touch the cache take a lock on the instance, so concurrent callers do not interleave
        /// index updates.
        /// </summary>
        private class DataCacheUtil3D
        {

            ModestRTempDB tmpDatabase;
            bool UseCache;
            /// <summary>
            /// Index of cached blobs: for masked rasters the key is the habitat key, mapped to full
            /// keys; for scaled rasters the key is a full key with "Scaled" as prefix, mapped to
            /// variable names.
            /// </summary>
            Dictionary<string, List<string>> VarsList;
            TaskUtils.ExternCancelation ExternCancelProcess;
            List<MRSelectionNode> FullBasinsList;
            int FullBasinsLevel;
            MapProperties mapProperties;

            public DataCacheUtil3D(MapProperties mapProperties, bool UseCache, TaskUtils.ExternCancelation ExternCancelProcess)
            {
                this.mapProperties = mapProperties;
                this.UseCache = UseCache;
                this.ExternCancelProcess = ExternCancelProcess;
                if (UseCache)
                {
                    // The temporary database and index exist only when caching is on; the other
                    // code paths read them only behind UseCache checks.
                    tmpDatabase = ModestRTempDB.CreateTempDB(true);
                    VarsList = new Dictionary<string, List<string>>();
                }

            }

            #region DataBasins

            /// <summary>
            /// Loads the basins of the given level from the pre-selection database on first use or
            /// when the level changes, and throws if none load. It then keeps the basins that
            /// contain at least minimumSamples samples and flattens them to polygons. Without
            /// caching the basin list is dropped after each call and reloaded the next time.
            /// </summary>
            public List<ExPolygonF> GetOccupiedBassins(MapMacroOperationList operationList, int level, int minimumSamples,bool onlyDistinctSamples = true)
            {
                if (FullBasinsList == null || FullBasinsLevel != level)
                {
                    FullBasinsLevel = level;
                    var preSelectionDB = new ModestRSelectionsDB(mapProperties.ModestRPreSelectionsDB, ModestRSelectionsDB.ModestRSelectionsDBType.IntegratedModestRDB);
                    FullBasinsList =
                        preSelectionDB.GetBasinsOfLevel(level, loadShapes: true);
                    if (FullBasinsList == null || FullBasinsList.Count == 0)
                    {
                        throw new Exception("Error: Cannot load river basins for the selected level");
                    }
                }
                var doneSubBasins = MRSelectionNode.GetPreselectionsWithSamples(FullBasinsList, operationList, minimumSamples, true, onlyDistinctSamples, ref ExternCancelProcess);
                if (!UseCache) FullBasinsList = null;
                if (doneSubBasins == null) return null;
                return doneSubBasins.SelectMany(n => n.GetSelectionData()).ToList();
            }

            #endregion

            #region Vars Masked and cached

            /// <summary>
            /// Masks each raster with the habitat bit matrix without caching; cancellation returns
            /// null, not a partial list.
            /// </summary>
            public List<Raster3D> CalcVarsMaskedFor(List<Raster3D> envVars, HashSet<PolygonType> Habitats)
            {
                var modestRBitMatrixDB = new ModestRBitMatrixDB(mapProperties.WorldMatrixDB);
                var matrixHabs = modestRBitMatrixDB.GetMatrixFor(Habitats);
                var allResults = new List<Raster3D>();
                foreach (var ev in envVars)
                {
                    if (ExternCancelProcess.Cancel) return null;
                    var maskedvar = ev.GetMaskedVariable(matrixHabs, ev.Name);
                    allResults.Add(maskedvar);
                }
                return allResults;
            }

            /// <summary>
            /// Looks up each raster's masked version in the cache under the habitat key, variable
            /// name and cell size. On a miss it masks the raster and stores the packed result. The
            /// habitat matrix is loaded once per call, and only when some raster is missing from
            /// the cache.
            /// </summary>
            public List<Raster3D> GetVarsMaskedFor(List<Raster3D> envVars, double cellSizeMinutes, HashSet<PolygonType> Habitats)
            {
                World1x1MinBitMatrix matrixHabs = null;
                lock (this)
                {
                    var allResults = new List<Raster3D>();
                    foreach (var ev in envVars)
                    {
                        // Cancellation returns null from inside the lock, and rasters already
                        // stored stay cached.
                        if (ExternCancelProcess.Cancel) return null;
                        Raster3D rasterToProcess = null;
                        bool foundCached = false;
                        if (UseCache)
                        {
                            var habitatskeys = HabitatsToKey(Habitats);
                            if (VarsList.ContainsKey(habitatskeys))
                            {
                                var fullKey = FullKey(habitatskeys, ev.Name, cellSizeMinutes);
                                if (VarsList[habitatskeys].Contains(fullKey))
                                {
                                    var pack = tmpDatabase.GetRawDataFromDictionary(fullKey);
                                    var i = 0;
                                    rasterToProcess = Raster3D.ReadFromPack(pack, ref i);
                                    foundCached = true;
                                }
                            }
                        }
                        if (!foundCached)
                        {
                            if (matrixHabs == null)
                            {
                                var modestRBitMatrixDB = new ModestRBitMatrixDB(mapProperties.WorldMatrixDB);
                                matrixHabs = modestRBitMatrixDB.GetMatrixFor(Habitats);
                            }
                            rasterToProcess = ev.GetMaskedVariable(matrixHabs, ev.Name);
                            if (UseCache)
                            {
                                var habitatskeys = HabitatsToKey(Habitats);
                                if (!VarsList.ContainsKey(habitatskeys))
                                {
                                    VarsList.Add(habitatskeys, new List<string>());
                                }
                                var fullKey = FullKey(habitatskeys, ev.Name, cellSizeMinutes);
                                VarsList[habitatskeys].Add(fullKey);
                                tmpDatabase.InsertRawDatainDiccionary(fullKey, rasterToProcess.Pack(), false);
                            }
                        }
                        allResults.Add(rasterToProcess);                       
                    }
                    return allResults;
                }
            }

            /// <summary>
            /// Rasters already at the requested cell size, or any request with a size &lt;= 0, are
            /// returned as they are. Others come from the cache keyed "Scaled%name[size]" or are
            /// rescaled with Rescale and then stored. Results keep the input order.
            /// </summary>
            public List<Raster3D> GetVarsScaledFor(List<Raster3D> origVars, double cellSizeMinutes)
            {
                lock (this)
                {
                    var allResults = new List<Raster3D>();
                    foreach (var v in origVars)
                    {
                        if (ExternCancelProcess.Cancel) return null;
                        {
                            if (cellSizeMinutes <= 0 || v.CellSizeMinutes == cellSizeMinutes)
                            {
                                allResults.Add(v);
                            }
                            else
                            {
                                Raster3D rasterToProcess = null;
                                var foundCached = false;
                                if (UseCache)
                                {
                                    var fullKey = FullKey("Scaled", v.Name, cellSizeMinutes);
                                    if (VarsList.ContainsKey(fullKey))
                                    {
                                        if (VarsList[fullKey].Contains(v.Name))
                                        {
                                            var pack = tmpDatabase.GetRawDataFromDictionary(fullKey);
                                            var i = 0;
                                            rasterToProcess = Raster3D.ReadFromPack(pack, ref i);
                                            foundCached = true;
                                        }
                                    }
                                }
                                if (!foundCached)
                                {
                                    rasterToProcess = v.Rescale(cellSizeMinutes, v.Name);
                                    if (UseCache)
                                    {
                                        var fullKey = FullKey("Scaled", v.Name, cellSizeMinutes);
                                        if (!VarsList.ContainsKey(fullKey))
                                        {
                                            VarsList.Add(fullKey, new List<string>());
                                        }
                                        VarsList[fullKey].Add(v.Name);
                                        tmpDatabase.InsertRawDatainDiccionary(fullKey, (rasterToProcess).Pack(), false);
                                    }
                                }
                                allResults.Add(rasterToProcess);
                            }
                        }
                    }
                    return allResults;
                }
            }

            /// <summary>
            /// Joins the parts with "%" and brackets the size; for example, "|3|7", "T" and 5 give
            /// "|3|7%T[5]".
            /// </summary>
            string FullKey(string habsKey, string vName, double CellSizeMinutes)
            {
                return habsKey + "%" + vName + "[" + CellSizeMinutes.ToString() + "]";
            }

            /// <summary>
            /// Orders the habitats by their enum value before joining their byte codes, so the same
            /// set gives the same key whatever its iteration order. An empty set gives an empty
            /// string.
            /// </summary>
            string HabitatsToKey(HashSet<PolygonType> Habitats)
            {
                var res = "";
                foreach (var p in Habitats.OrderBy(p => p))
                {
                    res = res + "|" + PolygonTypeUtils.PolygonTypeToByte(p).ToString();
                }
                return res;
            }

            #endregion
        }

    }

}
