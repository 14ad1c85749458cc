/*
 * Computes the value range of environmental raster variables over a set of habitats, selected
 * areas or sample points, and returns one summary per variable. In the first path, selection
 * polygon types are mapped to habitat types and the variables are loaded. Each variable is then
 * masked by a world habitat bit matrix, and the masked rasters are cached in a static list keyed
 * by variable and habitat set. Excluded cells are nulled, and each masked raster is reduced to a
 * StatsSummaryRange. In the second path, one EnvironmentalVarRange is created per variable and fed
 * values at valid sample points and at habitat cells inside latitude strips of the consolidated
 * selection polygons; UpdateRange is then called. Long steps run on a Task while the calling
 * thread polls every 200 ms and pumps WinForms messages, and cancellation is read from the shared
 * ActiveWaitForm.Cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Drawing;
using ClipperLib;
using ModestRLib;
using ModestRLib.Rasters;
using ModestRLib.Geometry;

namespace TorleNo
{
    public class EnvRangesDetectionForFullVar
    {
        /// <summary>
        /// When false, the masked-variable cache is emptied before masking and again after each
        /// range computation, so every call masks the rasters again.
        /// </summary>
        public static bool UseCache=true;
        /// <summary>
        /// Process-wide cache shared by every caller. Entries are removed only by ClearCache, so
        /// masked rasters stay referenced until then.
        /// </summary>
        private static VarMaskedByHabitatList MaskedVarsCache=new VarMaskedByHabitatList();
        /// <summary>
        /// Reference holder so the polling loop and the parallel workers read the same flag.
        /// Volatile makes the UI thread's write visible to worker threads without a lock.
        /// </summary>
        private class CancelTask
        {
            public volatile bool LocalCanceled = false;
        }
        //variable, variableFilteredByHabitats,setHabitats
        private class VarMaskedByHabitat
        {
            public IRaster2D VariableOriginal;
            public IRaster2D VariableMasked;
            public HashSet<PolygonType> Habitats;
            /// <summary>
            /// The key is the pair of the original raster (compared by reference) and the habitat
            /// set (compared with SetEquals). The set is stored by reference, so later changes to
            /// the caller's set also change this entry's key.
            /// </summary>
            public VarMaskedByHabitat(IRaster2D vorig, IRaster2D vmasked, HashSet<PolygonType> habs)
            {
                VariableOriginal = vorig;
                VariableMasked = vmasked;
                Habitats = habs;
            }
        }
        /// <summary>
        /// Lookups are a linear scan with FirstOrDefault, so cost grows with the number of cached
        /// variable and habitat combinations.
        /// </summary>
        private class VarMaskedByHabitatList : List<VarMaskedByHabitat>
        {
            /// <summary>
            /// Returns a map from each original raster to its masked raster for the given habitat
            /// set. Cache hits are reused and misses are built in parallel. The outer lock(this)
            /// serialises whole calls. Inside a call, lock(result) guards both the result
            /// dictionary and the cached list. origVars must not hold the same raster twice,
            /// because Dictionary.Add throws on a duplicate key and Parallel.ForEach rethrows that
            /// inside an AggregateException.
            /// </summary>
            public Dictionary<IRaster2D,IRaster2D> GetVarsMaskedFor(List<IRaster2D> origVars,HashSet<PolygonType> Habitats,MapProperties mapProperties)
            {
                lock (this)
                {
                    Dictionary<IRaster2D, IRaster2D> result = new Dictionary<IRaster2D, IRaster2D>();
                    Parallel.ForEach(origVars, (v) =>
                    {
                        VarMaskedByHabitat vMasked;
                        // The scan runs under the same lock that guards Add, because enumerating a
                        // List while another worker appends to it throws.
                        lock (result)
                        {
                            vMasked = this.FirstOrDefault(op => op.VariableOriginal == v && op.Habitats.SetEquals(Habitats));
                        }
                        if (vMasked != null)
                        {
                            lock (result)
                            {
                                result.Add(v, vMasked.VariableMasked);
                            }       
                        }
                        else
                        {
                            // The miss path runs outside the lock so several variables can be
                            // masked at once. Each worker builds its own bit-matrix database
                            // object from mapProperties.WorldMatrixDB.
                            ModestRBitMatrixDB habMatrix = new ModestRBitMatrixDB(mapProperties.WorldMatrixDB);
                            World1x1MinBitMatrix mHabsWorldMask = habMatrix.GetMatrixFor(Habitats);
                            IRaster2D varMasked = v.GetMaskedVariable(mHabsWorldMask, v.Name + " masked");
                            VarMaskedByHabitat vMaskedByHat = new VarMaskedByHabitat(v, varMasked, Habitats);
                            lock (result)
                            {
                                // The result and the cache entry are added in one locked step, so
                                // later calls find every raster that was returned.
                                result.Add(v, varMasked);
                                this.Add(vMaskedByHat);
                            }
                        }
                    }
                    );
                    return result;
                }
            }
        }
        /// <summary>
        /// Dropping the cached entries lets a later call build fresh masks from the current
        /// rasters.
        /// </summary>
        public static void ClearCache()
        {
            if (MaskedVarsCache != null) MaskedVarsCache.Clear();
        }
        /// <summary>
        /// Returns null when no variables are given, when loading is canceled or when range
        /// detection is canceled. A load error is thrown from LoadVariables. When validhabs is
        /// null, the habitat set passed on is null too.
        /// </summary>
        public static AusenciaVarStatsList GetFullVarsEnvironmentalRanges(HashSet<PolygonType> validhabs,MapProperties mapproperties, List<IRaster2D> selectedVars, EnvironmentalVarRangeList varCellsToExclude, 
            EnvironmentalVarRange.ValidationMode DefaultValidationMode,
            bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            //selecciones como habitats
            HashSet<PolygonType> validhabitats = null;
            AusenciaVarStatsList Possiblerange = null;
            if (validhabs != null)
            {
                validhabitats = new HashSet<PolygonType>();
                // Selection types are replaced by their habitat type and other types are kept as
                // they are. A selection type and its own habitat type therefore collapse into one
                // set entry.
                foreach (PolygonType p in validhabs)
                {
                    if (PolygonTypeUtils.IsSelectionPolyType(p))
                    {
                        validhabitats.Add(PolygonTypeUtils.GetHabitatTypeForSelectionType(p));
                    }
                    else
                    {
                        validhabitats.Add(p);
                    }
                }
            }
            // Canceled is assigned before the first early return, because every path must set the
            // out parameter.
            Canceled = false;
            if (selectedVars == null || selectedVars.Count == 0) return null;
            //Load variables
            if (Canceled||!LoadVariables(selectedVars, ShowProgress, AllowCancel, out Canceled)) return null;
            //Detect ranges;
            Possiblerange = GetFullVarsEnvironmentalRangesInt1(selectedVars, varCellsToExclude, validhabitats, mapproperties, true, ShowProgress, AllowCancel, out Canceled);
            if (Canceled) return null;
            // When caching is off, the masked rasters made for this call are not kept.
            if(!UseCache) ClearCache();
            return Possiblerange;
        }
        /// <summary>
        /// Builds the habitat set from the operation list and forwards to the overload above. Every
        /// entry returned by GetValidHabitats(true), including non-selection types, is passed
        /// through GetHabitatTypeForSelectionType. The two overloads order DefaultValidationMode
        /// and varCellsToExclude differently, and the forwarding call uses the other overload's
        /// order.
        /// </summary>
        public static AusenciaVarStatsList GetFullVarsEnvironmentalRanges(MapMacroOperationList refoperationList, 
            MapProperties mapproperties, List<IRaster2D> selectedVars, EnvironmentalVarRange.ValidationMode DefaultValidationMode, 
            EnvironmentalVarRangeList varCellsToExclude, 
            bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            // A null operation list gives a null habitat set.
            HashSet<PolygonType> Habitats = null;
            if (refoperationList != null)
            {
                HashSet<PolygonType> habsetAndSel = refoperationList.GetValidHabitats(true);
                Habitats = new HashSet<PolygonType>(habsetAndSel.ToList().Select(op => PolygonTypeUtils.GetHabitatTypeForSelectionType(op)));
            }
            if (!UseCache) ClearCache();
            return GetFullVarsEnvironmentalRanges(Habitats, mapproperties, selectedVars, varCellsToExclude, DefaultValidationMode, ShowProgress, AllowCancel, out Canceled);
        }
        /// <summary>
        /// With ShowProgress set, the work runs on a Task while this thread waits in 200 ms slices
        /// and calls DoEvents, so the WinForms wait form keeps repainting and its cancel button can
        /// be clicked. A lambda cannot capture an out parameter, so localCanceled carries the flag
        /// back after the task ends.
        /// </summary>
        private static AusenciaVarStatsList GetFullVarsEnvironmentalRangesInt1(List<IRaster2D> Selectedvars, 
            EnvironmentalVarRangeList varCellsToExclude, HashSet<PolygonType> validhabs,MapProperties mapproperties, 
            bool ClearTmpValues, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            bool localCanceled = false;

            if (ShowProgress)
            {

                Task<AusenciaVarStatsList> t = new Task<AusenciaVarStatsList>(() =>
                {
                    return GetFullVarsEnvironmentalRangesInt(Selectedvars, validhabs, mapproperties, varCellsToExclude, ClearTmpValues, ShowProgress, AllowCancel, out localCanceled);
                });
                t.Start();
                while (t.Wait(200) == false)
                {
                    System.Windows.Forms.Application.DoEvents();
                }
                Canceled = localCanceled;
                // Reading Result rethrows a worker exception wrapped in an AggregateException.
                return t.Result;
            }
            else
            {
                return GetFullVarsEnvironmentalRangesInt(Selectedvars, validhabs, mapproperties, varCellsToExclude, ClearTmpValues, ShowProgress, AllowCancel, out Canceled);
            }
        }

        ///Detect environmental ranges in background mode
        /// <summary>
        /// Calcula el rango de valores posibles dado un conjunto de variables, un conjunto de hábitats y un mapa. Los hábitats pueden considerarse
        /// en el caso de que el campo habitat de MapProperties esté rellenado. Como resultado se obtiene un conjunto de resúmenes del rango para
        /// cada una de las variables.
        /// </summary>
        /// <param name="Selectedvars">Variables de las que deben calcularse los rangos posibles</param>
        /// <param name="validhabs">Conjunto de hábitats para los que puede haber datos</param>
        /// <param name="mapproperties">Propiedades del mapa en el que se localiza el experimento</param>
        /// <param name="varsWithCellsToExclude">Resumenes de rangos de ausencia para las variables. Los valores incluidos
        /// en este parámetro se considerarán inválidos y se marcarán como null en las variables procesadas.</param>
        /// <param name="ClearTmpValues">Mantiene en memoria las activaciones individuales de cada una de las celdas probadas</param>
        /// <param name="ShowProgress">Muestra el progreso para operaciones con mucho tiempo de consumo</param>
        /// <param name="AllowCancel">Permite la interrupción de la operación desde la propia clase</param>
        /// <param name="Canceled">Indica si se ha cancelado la operación</param>
        /// <returns>Resumen del rango de las variables seleccionadas.</returns>
        private static AusenciaVarStatsList GetFullVarsEnvironmentalRangesInt(List<IRaster2D> Selectedvars, HashSet<PolygonType> validhabs, MapProperties mapproperties,
            EnvironmentalVarRangeList varsWithCellsToExclude, bool ClearTmpValues, 
            bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            int totalOps;
            Canceled = false;
            AusenciaVarStatsList EnvironmentalVarRanges = new AusenciaVarStatsList();
            int numareaIndex = 0;
            //Get maked vars
            Exception throwedException = null;

            Dictionary<IRaster2D, IRaster2D> ListaVarsACheckear= null;
            // Masked rasters are obtained (from cache or newly built) before the parallel pass, so
            // each worker only does a dictionary lookup by reference.
            ListaVarsACheckear = GetMaskedVars(Selectedvars, validhabs, mapproperties, ShowProgress, AllowCancel, out Canceled);
            if (Canceled) return null;
            // totalOps is the progress denominator: the number of masked variables.
            totalOps = ListaVarsACheckear.Count;

            numareaIndex = 0;
            // Only variables with AppliableOnAreas are summarised. Others are left out of the
            // result even though they were masked.
            Parallel.ForEach(Selectedvars.Where(op=>op.AppliableOnAreas), (currentvar) =>
            {
                // When cancel is already requested, the body is skipped. Parallel.ForEach still
                // visits the remaining items.
                if (AllowCancel && ActiveWaitForm.Cancel) { }
                else
                {
                    try
                    {
                        //get matrix masked
                        IRaster2D currentVarMasked = ListaVarsACheckear[currentvar];
                        // Excluded cells are nulled on this modifiable raster before the summary
                        // is taken.
                        ModifiableRaster imaskedByHabs = currentVarMasked.GetModifiableVariableAmbiental();
                        if (AllowCancel && ActiveWaitForm.Cancel)
                        {
                            return;   
                        }
                        //Include cells to exclude
                        EnvironmentalVarRange varWithCellsToExclude = varsWithCellsToExclude?.FirstOrDefault(op => op.variableAmbiental == currentvar);
                        if (varWithCellsToExclude != null)
                        {
                        // ByMinute exclusions are rejected. The exception is caught below and
                        // rethrown on the calling thread after the loop.
                        if (varWithCellsToExclude.SelectedCellCheckingMode == EnvironmentalVarRange.CellCheckingMode.ByMinute)
                        {
                            throw new Exception("CellCheckingMode.ByMinute NOT supported in GetWorldEnvironmentalRanges");
                        }
                        // Cells listed in CellsChecked become null, so they take no part in the
                        // StatsSummaryRange computed next.
                        imaskedByHabs.SetNullValueAtMatrixPos(varWithCellsToExclude.CellsChecked);
                        }
                        // Interlocked keeps the shared counter correct across workers. The counter
                        // rises before the summary, so progress shows variables that have started.
                        System.Threading.Interlocked.Increment(ref numareaIndex);
                        if (AllowCancel)
                        {
                            if (ActiveWaitForm.Cancel == false)
                            {
                                // Progress is drawn only when AllowCancel is also set, because it
                                // sits inside that branch.
                                if(ShowProgress) ActiveWaitForm.SetPanelProgressBar("Getting values for environmental variables. Please wait...",
                                totalOps, numareaIndex, AllowCancel, AllowCancel);
                            }
                            else { return; }

                        }

                        StatsSummaryRange statsEnvionmentalRange = StatsSummaryRange.GetStatsSummaryRange(imaskedByHabs);
                        // The modifiable raster is released and a full collection is forced, so
                        // its memory can be reclaimed before other variables are processed.
                        imaskedByHabs = null;

                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        // Workers add concurrently, so adds to the shared result list are
                        // serialised.
                        lock (EnvironmentalVarRanges)
                        {
                            EnvironmentalVarRanges.Add(currentvar, statsEnvionmentalRange);
                        }
                    }
                    catch (Exception except)
                    {
                        // Each failing worker overwrites this variable, so when several fail, the
                        // exception kept is whichever was written last.
                        throwedException = except;
                    }
                    finally { }
                }
            }
            );
            if (throwedException != null)
            {
                throw throwedException;
            }
            // A cancel during the loop returns null rather than a partial list, even though some
            // variables were summarised.
            if (AllowCancel && ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }
            else
                return EnvironmentalVarRanges;

        }

        /// <summary>
        /// Canceled is always set to false here, because the cached masking call has no cancel
        /// point.
        /// </summary>
        private static Dictionary<IRaster2D,IRaster2D> GetMaskedVars(List<IRaster2D> selectedvars, HashSet<PolygonType> validhabs, 
            MapProperties mapproperties, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            Canceled = false;
            if (!UseCache)
            {
                MaskedVarsCache.Clear();
            }

            //Calculamos en paralelo
            return MaskedVarsCache.GetVarsMaskedFor(selectedvars, validhabs, mapproperties);
        }
        #region get variables from bbdd
        /// <summary>
        /// Converts linear minute indices to coordinates and adds 1/120 degree, half of a
        /// one-minute step, to each axis.
        /// </summary>
        private static PointD getCoordsFromCell(Point p)
        {
            PointD cellCoords = new PointD(0, 0);
            cellCoords.x = CoordsUtils.LinearMinuteToCoord(p.X, CoordType.Longitude, -1) + (1.0 / 120);
            cellCoords.y = CoordsUtils.LinearMinuteToCoord(p.Y, CoordType.Latitude, -1) + (1.0 / 120);
            return cellCoords;
        }
        #endregion

        #region Load variables method
        /// <summary>
        /// Loads, in parallel on a background task, each variable that is not loaded, and reloads
        /// every CalculatedFromMap variable. Meanwhile the calling thread updates progress and
        /// polls cancel every 200 ms. Returns false on an empty list or on cancel and true
        /// otherwise. A load failure is rethrown on this thread with a message naming the variable.
        /// </summary>
        private static bool LoadVariables(List<IRaster2D> selectedVars, bool ShowProgress, bool AllowCancel, out  bool Canceled)
        {
            Canceled = false;
            if (selectedVars == null || selectedVars.Count == 0) return false;

            // The counter starts at 1, so after all n loads it reads n+1 against a total of n.
            int progressindex = 1;

            CancelTask CancelTask = new CancelTask();
            string CurrentStatuslocalVar = selectedVars[0].Name;
            Task<Exception> t = new Task<Exception>(() =>
            {
                Exception resultExcept = null;
                Parallel.ForEach(selectedVars, (v) =>
                {
                    try
                    {
                        
                        // Workers check the flag only before starting a variable, so a load
                        // already running is not interrupted.
                        if (CancelTask.LocalCanceled) return;
                        CurrentStatuslocalVar = v.Name;
                        if (v.IsLoaded() == false || v.CalculatedFromMap == true)
                        {
                            if (v.CalculatedFromMap == true)
                            {
                                try
                                {
                                    v.LoadVariable();
                                }
                                catch
                                {
                                    // For calculated variables, the message states that the
                                    // variable cannot be used for areas in place of the loader's
                                    // own message.
                                    throw new Exception("Error: File data for variable '" + v.Name +
                                        "' cannot be loaded. Error returned: this is a calculated variable." + 
                                        "It cannot be used for areas.");
                                }
                            }
                            else
                            {
                                try
                                {
                                    v.LoadVariable();
                                }
                                catch (Exception e)
                                { throw new Exception("Error: File data for variable '" + v.Name + 
                                    "' cannot be loaded. Error returned: " + e.Message + System.Environment.NewLine + 
                                    "Go to Options/Manage Environmental Variables to correct this problem. " + 
                                    "Cannot continue checking."); }
                            }
                        }
                        System.Threading.Interlocked.Increment(ref progressindex);
                    }
                    catch (Exception e)
                    {
                        // The task returns one exception rather than throwing, so the polling loop
                        // can end normally and rethrow it here.
                        resultExcept = e;
                    }
                }
                );
                return resultExcept;
            });
            t.Start();
            while (t.Wait(200) == false)
            {
                if (ShowProgress && Canceled == false) ActiveWaitForm.SetPanelProgressBar("Loading data. Please wait...",
                            selectedVars.Count, progressindex,
                            AllowCancel, AllowCancel);
                // On cancel, both the out flag and the workers' shared flag are set. The loop
                // keeps waiting until the running loads finish.
                if (AllowCancel && ActiveWaitForm.Cancel)
                {
                    Canceled = true;
                    CancelTask.LocalCanceled = true;
                    ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                }
                System.Windows.Forms.Application.DoEvents();
            }
            // The exception check comes before the cancel check, so a load error is thrown even if
            // cancel was also requested.
            if (t.Result != null) throw t.Result;
            if (Canceled) return false;
            return true;
        }
        /// <summary>
        /// Follows the same task-and-poll pattern as LoadVariables, but passes the operation list
        /// to LoadVariable. It also creates one EnvironmentalVarRange per distinct variable, with
        /// the given validation style and ByInternalVarCoords checking. Unlike LoadVariables, it
        /// returns null rather than false on empty input or cancel.
        /// </summary>
        private static EnvironmentalVarRangeList LoadVariablesAndCreateRangeList(List<IRaster2D> selectedVars, 
            MapMacroOperationList operationList,
            EnvironmentalVarRange.ValidationMode DefaultValidationMode,
            bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            Canceled = false;
            EnvironmentalVarRangeList EnvironmentalVarRanges = new EnvironmentalVarRangeList();
            if (selectedVars == null || selectedVars.Count == 0) return null;

            int progressindex = 1;

            CancelTask CancelTask = new CancelTask();
            string CurrentStatuslocalVar = selectedVars[0].Name;
            Task<Exception> t = new Task<Exception>(() =>
            {
                Exception resultExcept = null;
                Parallel.ForEach(selectedVars, (v) =>
                {
                    try
                    {
                        if (CancelTask.LocalCanceled) return;
                        CurrentStatuslocalVar = v.Name;
                        if (v.IsLoaded() == false || v.CalculatedFromMap == true)
                        {
                            if (v.CalculatedFromMap == true)
                            {
                                try
                                {
                                    v.LoadVariable(operationList);
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("Error: File data for variable '" + v.Name + "' cannot be loaded. Error returned: " + e.Message +
                                        System.Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                                }
                            }
                            else
                            {
                                try
                                {
                                    v.LoadVariable(operationList);
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("Error: File data for variable '" + v.Name + "' cannot be loaded. Error returned: " + e.Message +
                                        System.Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                                }

                            }
                        }
                        EnvironmentalVarRange var = null;
                        // Existence is checked and the entry added under one lock, so a variable
                        // listed twice yields a single range. List order follows the order in
                        // which workers finish, not the input order.
                        lock (EnvironmentalVarRanges)
                        {
                            if (EnvironmentalVarRanges.Exists(op => op.variableAmbiental == v) == false)
                            {
                                var = new EnvironmentalVarRange(v);
                                var.SelectedValidationStyle = DefaultValidationMode;
                                var.SelectedCellCheckingMode = EnvironmentalVarRange.CellCheckingMode.ByInternalVarCoords;
                                EnvironmentalVarRanges.Add(var);
                            }
                            else
                            {
                                var = EnvironmentalVarRanges.First(op => op.variableAmbiental == v);
                            }
                        }
                        System.Threading.Interlocked.Increment(ref progressindex);
                    }
                    catch (Exception e)
                    {
                        resultExcept = e;
                    }
                }
                );
                return resultExcept;
            });
            t.Start();
            while (t.Wait(200) == false)
            {
                if (ShowProgress && Canceled == false) ActiveWaitForm.SetPanelProgressBar("Loading data. Please wait...",
                            selectedVars.Count, progressindex,
                            AllowCancel, AllowCancel);
                if (AllowCancel && ActiveWaitForm.Cancel)
                {
                    Canceled = true;
                    CancelTask.LocalCanceled = true;
                    ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                }
                System.Windows.Forms.Application.DoEvents();
            }
            if (t.Result != null) throw t.Result;
            if (Canceled) return null;
            return EnvironmentalVarRanges;

        }
        #endregion
        //Detect environmental ranges in forground mode

        #region Environmental ranges global detection
        public static EnvironmentalVarRangeList GetEnvironmentalRangesOfPresenceFullVarsMode(MapMacroOperationList operationList, 
           MapProperties mapproperties, List<IRaster2D> selectedVars, EnvironmentalVarRange.ValidationMode DefaultValidationMode, EnvironmentalVarRange.RangeEvalMode evalMode,
            bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            Canceled = false;
            if (selectedVars == null || selectedVars.Count == 0) return null;

            EnvironmentalVarRangeList EnvironmentalVarRanges = LoadVariablesAndCreateRangeList(selectedVars, operationList, DefaultValidationMode, ShowProgress, AllowCancel, out Canceled);
            if (Canceled || EnvironmentalVarRanges==null) return null;


            // Samples are used only when evalMode is OnlySamples or All, the list contains samples
            // and at least one variable is AppliableOnSamples. For example, OnlyAreas skips this
            // pass.
            bool CalculateSamples = (evalMode == EnvironmentalVarRange.RangeEvalMode.OnlySamples || evalMode == EnvironmentalVarRange.RangeEvalMode.All) 
                && operationList.ContainsSamples(true) && selectedVars.Exists(op=>op.AppliableOnSamples);
            bool CalculateHabitats =  (evalMode == EnvironmentalVarRange.RangeEvalMode.OnlyAreas || evalMode == EnvironmentalVarRange.RangeEvalMode.All) 
                && operationList.ContainsSelectionData() && selectedVars.Exists(op=>op.AppliableOnAreas); ;
            if (CalculateSamples)
            {
                // Temporary values are cleared after the sample pass only when no area pass
                // follows. Otherwise the area pass adds to them before its own UpdateRange and
                // clears them at the end. If ContainsSamples reports samples but none is both
                // undeleted and valid, this returns null. That null replaces the list, and the
                // area pass then returns null as well.
                EnvironmentalVarRanges = GetEnvironmentalRangesOfSamplesFullVarMode(operationList, ref EnvironmentalVarRanges, !CalculateHabitats, ShowProgress, AllowCancel, out Canceled);
                if (Canceled) return null;
            }
            if (CalculateHabitats)
            {
                EnvironmentalVarRanges = GetEnvironmentalRangesOfAreasFullVarMode(operationList, mapproperties, ref EnvironmentalVarRanges, true, ShowProgress, AllowCancel, out Canceled);
                if (Canceled) return null;
            }
            return EnvironmentalVarRanges;

        }

        /// <summary>
        /// Runs on the calling thread. For each sample-applicable variable it loads the data if
        /// needed, adds the value at every valid sample's coordinates, then calls UpdateRange.
        /// Messages are pumped before each sample when AllowCancel is set.
        /// </summary>
        private static EnvironmentalVarRangeList GetEnvironmentalRangesOfSamplesFullVarMode(MapMacroOperationList operationList, ref EnvironmentalVarRangeList EnvironmentalVarRanges, bool ClearTmpValues, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            Canceled = false;
            // Keeps AddSample operations that are neither deleted nor invalid. These operations
            // are cast to MapFillSampleOperation.
            List<MapFillSampleOperation> ListOfSamples = operationList.getList().Where(
                            sample => OperationType.AddSample == sample.OperationType && (sample as MapFillSampleOperation).Deleted == false
                                && (sample as MapFillSampleOperation).IsValid == true).Select(sample => (sample as MapFillSampleOperation)).ToList();
            if (ListOfSamples == null || ListOfSamples.Count == 0) return null;
            if (EnvironmentalVarRanges == null) return null;
            int progressindex = 0;
            // total counts every range, while progressindex counts only sample-applicable ones, so
            // the bar may not reach total.
            int total = EnvironmentalVarRanges.Count;

            foreach (var envVarSummary in EnvironmentalVarRanges.Where(op=>op.variableAmbiental.AppliableOnSamples))
            {
                progressindex = progressindex + 1;
                if (envVarSummary.variableAmbiental.IsLoaded() == false)
                {
                    try
                    {
                        envVarSummary.variableAmbiental.LoadVariable(operationList);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error: File data for variable '" + envVarSummary.variableAmbiental.Name + "' cannot be loaded. Error returned: " + e.Message +
                                        System.Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                    }
                }
                // Progress is drawn every 100th variable. With 250 variables it updates at 100 and
                // 200.
                if (ShowProgress && (progressindex % 100) == 0) ActiveWaitForm.SetPanelProgressBar("Getting ranges for " + envVarSummary.variableAmbiental.Name +". Please wait...",
                            total, progressindex,
                            AllowCancel, AllowCancel);
                foreach (var s in ListOfSamples)
                {
                    if (AllowCancel) System.Windows.Forms.Application.DoEvents();
                    if (AllowCancel && ActiveWaitForm.Cancel)
                    {
                        Canceled = true;
                        // Ranges already processed keep their updated values in the shared
                        // objects, even though null is returned.
                        return null;
                    }
                    envVarSummary.AddValueAtCoords(s.PointSampleF.X, s.PointSampleF.Y);

                }
                envVarSummary.UpdateRange();
                if (ClearTmpValues) envVarSummary.ClearTmpValues(false);
            }
            return EnvironmentalVarRanges;
        }
        private static EnvironmentalVarRangeList GetEnvironmentalRangesOfAreasFullVarMode(MapMacroOperationList operationList, MapProperties mapproperties, 
            ref EnvironmentalVarRangeList EnvironmentalVarRanges, bool ClearTmpValues, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            // Follows the same pattern as GetFullVarsEnvironmentalRangesInt1. A lambda cannot
            // capture ref or out parameters, so the list and cancel flag go through locals. Any
            // reassignment of the ref list inside the task reaches only the local copy, and the
            // caller gets the result through the return value.
            bool localCanceled = false;
            EnvironmentalVarRangeList localEnvironmentalVarRanges = EnvironmentalVarRanges;
            if (ShowProgress)
            {

                Task<EnvironmentalVarRangeList> t = new Task<EnvironmentalVarRangeList>(() =>
                {
                    return GetEnvironmentalRangesOfAreasFullVarModeIntern(operationList, mapproperties, ref localEnvironmentalVarRanges, 
                        ClearTmpValues, ShowProgress, AllowCancel, out localCanceled);
                });
                t.Start();
                while (t.Wait(200) == false)
                {
                    System.Windows.Forms.Application.DoEvents();
                }
                Canceled = localCanceled;
                return t.Result;
            }
            else
            {
                return GetEnvironmentalRangesOfAreasFullVarModeIntern(operationList, mapproperties, ref EnvironmentalVarRanges,
                    ClearTmpValues, ShowProgress, AllowCancel, out  Canceled);
            }
        }
        /// <summary>
        /// Builds the habitat mask from GetValidHabitats(true) and consolidates the operations into
        /// polygons. For each polygon and each area-applicable variable, it sweeps latitude strips
        /// one variable cell tall and intersects each strip with the polygon. It then steps across
        /// each intersection in cell-width longitudes and adds a value where the mask has a set
        /// bit. Polygons, variables and strips are all processed in parallel.
        /// </summary>
        private static EnvironmentalVarRangeList GetEnvironmentalRangesOfAreasFullVarModeIntern(MapMacroOperationList operationList, MapProperties mapproperties,
            ref EnvironmentalVarRangeList EnvironmentalVarRanges, bool ClearTmpValues, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            Canceled = false;
            if (EnvironmentalVarRanges == null) return null;
            //create habitat masks
            HashSet<PolygonType> habitats = operationList.GetValidHabitats(true);
            ModestRBitMatrixDB habMatrix = new ModestRBitMatrixDB(mapproperties.WorldMatrixDB);
            World1x1MinBitMatrix Habitatsmask = habMatrix.GetMatrixFor(habitats);


            MapMacroOperationList ListConsolidated = operationList.Consolidate();
            List<ExPolygonF> SelectedAreas = ListConsolidated.GetAllExPolygons();

            int numareaIndex = 0;
            EnvironmentalVarRangeList lEnvironmentalVarRanges = EnvironmentalVarRanges;
            // The denominator sums each polygon's minute width plus 5. The numerator counts
            // latitude strips across all variables, so the bar is approximate.
            int totalOps = SelectedAreas.Select(op=>CoordsRectangle.From(op,CoordsRectangleRound.RoundToMinute).ToZoneInMinuteCells().Width+5).
                Sum();
            Parallel.ForEach(SelectedAreas, (SelectedArea) =>
            {
                // A cancel requested before a polygon starts skips that polygon.
                if (AllowCancel && ActiveWaitForm.Cancel) {}
                else
                {

                    List<ExPolygon> pgSelection = new List<ExPolygon>();
                    // The polygon is scaled to integer coordinates with DefaultIFactorGradesToInt,
                    // the same factor used for the strips below, so both Clipper inputs share one
                    // grid.
                    pgSelection.Add(SelectedArea.ToExPolygon(MapProperties.DefaultIFactorGradesToInt));
                    CoordsRectangle rect = CoordsRectangle.From(SelectedArea, CoordsRectangleRound.RoundToMinute);
                    ZoneInMinuteCells minuteBounds = rect.ToZoneInMinuteCells();
                    // Clamps to the last minute index of a 360-degree span (21599) and of a
                    // 180-degree span (10799).
                    if (minuteBounds.MinuteRight >= 360 * 60)
                    {
                        minuteBounds.MinuteRight = (360 * 60) - 1;
                    }

                    if (minuteBounds.MinuteUp >= 180 * 60)
                    {
                        minuteBounds.MinuteUp = (180 * 60) - 1;
                    }
                    
                    // The sweep runs from one minute below the bounds to two above. For example,
                    // MinuteDown 0 and MinuteUp 30 give 0 to 32. With 5-minute cells, iterlatMax
                    // is ceil(32/5) = 7, and strips start at 0, 5, ..., 30.
                    int minuteLatInit = Math.Max(minuteBounds.MinuteDown - 1 , 0);
                    int minuteLatEnd = Math.Min(minuteBounds.MinuteUp + 2 , 180*60);
                    Parallel.ForEach(lEnvironmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnAreas), (envVarsummary) =>
                    {
                        double CellSizeMinutes = envVarsummary.variableAmbiental.CellSizeMinutes;
                        double cellsizedegrees = envVarsummary.variableAmbiental.CellSizeMinutes / 60;
                        int iterlatMax = (int)Math.Ceiling((minuteLatEnd - minuteLatInit) / CellSizeMinutes);
                        Parallel.For(0, iterlatMax, (iterlat) =>
                        {
                            int minutelat = (int)(minuteLatInit + (((double)(iterlat)) * CellSizeMinutes));
                            // Strips starting past 180*60 minutes are skipped.
                            if (minutelat > 180 * 60) return;
                            System.Threading.Interlocked.Increment(ref numareaIndex);

                            // Progress is drawn only on strips whose start minute is a multiple of
                            // 100.
                            if (ShowProgress && (minutelat % 100 == 0)) ActiveWaitForm.SetPanelProgressBar("Getting ranges . Please wait...",
                            totalOps, numareaIndex,
                            AllowCancel, AllowCancel);
                            if (AllowCancel && ActiveWaitForm.Cancel) return;
                            float latdeg = (float)CoordsUtils.LinearMinuteToCoord(minutelat, CoordType.Latitude, -1);
                            CoordsRectangle rectLat = new CoordsRectangle(0, 0, 0, 0);
                            rectLat.Left = CoordsUtils.LinearMinuteToCoord(minuteBounds.MinuteLeft, CoordType.Longitude, -1);
                            // The right edge uses MinuteRight + 1, so the last minute column lies
                            // inside the strip.
                            rectLat.Right = CoordsUtils.LinearMinuteToCoord(minuteBounds.MinuteRight + 1, CoordType.Longitude, -1);
                            rectLat.Down = latdeg;
                            // The strip height is one cell of this variable. A 5-minute cell gives
                            // 5/60, about 0.0833 degrees.
                            rectLat.Up = latdeg + cellsizedegrees;
                            IntPoint pos0I64;
                            IntPoint pos1I64;

                            List<IntPoint> rectsel = GeoGUIHelper.PointFArrayToI64Pg(rectLat.ToPointList(), out pos0I64, out pos1I64, MapProperties.DefaultIFactorGradesToInt);
                            // An empty or null intersection means the strip misses the polygon,
                            // and no values are added.
                            List<ExPolygon> intersection = Clipping.GetIntersection(rectsel, pgSelection);
                            if ((intersection != null) && intersection.Count > 0)
                            {
                                foreach (ExPolygon pIntersection in intersection)
                                {
                                    List<PointF> ipg = ExPolygonUtils.ExpolygonToPointF(pIntersection, MapProperties.DefaultIFactorGradesToInt);
                                    CoordsRectangle rectBounds = CoordsRectangle.From(ipg, CoordsRectangleRound.None);
                                    rectBounds.ApplyConstraints();
                                    ZoneInMinuteCells lmbounds = rectBounds.ToZoneInMinuteCells();
                                    // Longitude advances by repeated float addition from
                                    // CoordLeft, and CoordRight is included.
                                    for (double lon = lmbounds.CoordLeft; lon <= lmbounds.CoordRight; lon += cellsizedegrees)
                                    {
                                        CoordsRectangle cellRect = new CoordsRectangle(lon, lon + cellsizedegrees, latdeg, latdeg + cellsizedegrees);
                                        // A value is added only when at least one habitat bit is
                                        // set inside the cell rectangle. A cell covered by several
                                        // intersection pieces or polygons is visited once per
                                        // piece.
                                        if (Habitatsmask.HasOneIn(cellRect ))
                                        {
                                            envVarsummary.AddValueAtCoords(lon, latdeg);
                                        }
                                        if (AllowCancel && ActiveWaitForm.Cancel)
                                        {
                                            // This returns from the current strip's iteration
                                            // only. Other strips stop at their own cancel checks.
                                            return; 
                                        }
                                    }
                                }
                            }
                        }
                        );
                        // UpdateRange runs once per variable for each polygon, after all of that
                        // polygon's strips for the variable are done.
                        envVarsummary.UpdateRange();
                    }
                );
                }
            }
            );
            // Temporary values are cleared after every polygon is processed, and also when the
            // pass was canceled.
            if (ClearTmpValues)
            {
                foreach (var envVarRange in lEnvironmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnAreas))
                {
                    envVarRange.ClearTmpValues(false);
                }
            }
            // A cancel returns null, although the range objects in the shared list were already
            // updated and possibly cleared.
            if (AllowCancel && ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }

            if (AllowCancel && ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }

            return EnvironmentalVarRanges;
        }

        #endregion


    }
}
