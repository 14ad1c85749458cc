/*
 * Clips 2D and 3D environmental rasters to an area, given either as polygons or as a map operation
 * list, and can export the clipped rasters or build presence rasters from that area. Each entry
 * point first turns the area into a RasteredMapSparseMatrix with GDIRasterizer, or takes one
 * ready-made. GetClippedVariable then samples the variable at every occupied one-minute cell
 * inside a snapped envelope and writes the values into a NaN-filled matrix. A shared
 * RasterClipExportingStatus object carries Status, Step, MaxSteps and the cancel state between the
 * worker code, the rasterizer (through its Cancelraster field) and background tasks that drive
 * ActiveWaitForm. The Showprogress overloads start such a task, run the plain overload, and then
 * cancel the task and wait briefly for it in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorleNo;
using ModestRLib.Geometry;

namespace ModestRLib.Rasters
{
    /// <summary>
    /// Holds no fields, and all members are static, so calls share state only through their
    /// arguments and the static ActiveWaitForm.
    /// </summary>
    public class RasterClipping
    {
        /// <summary>
        /// Starts a polling task that copies the status's real Status, MaxSteps and Step onto the
        /// wait form's main progress bar every 200 ms. It runs until the form's Cancel flag is set
        /// or cts is canceled. When the user cancels on the form, the task calls CancelTask on the
        /// shared status so the worker loops see Canceled, and then leaves. While the status is
        /// canceled, each pass only shows a canceling message.
        /// </summary>
        private static Task ShowWaitTask(ref RasterClipExportingStatus exportingStatus, ref CancellationTokenSource cts)
        {
            // Ref parameters cannot be captured by a lambda, so the status and the token are
            // copied into locals. The status is a reference type (it is used with lock elsewhere),
            // so the task still sees every update the worker makes through the original reference.
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            CancellationToken stopupdateToken = cts.Token;
            Task t = new Task(() =>
            {
                while (!ActiveWaitForm.Cancel && !stopupdateToken.IsCancellationRequested)
                {
                    // The token is rechecked at most one sleep plus one form update after it is
                    // canceled, so the callers' Wait(1000) normally sees the task end.
                    Thread.Sleep(200);
                    if (!localexportingStatus.Canceled)
                    {
                        ActiveWaitForm.SetMainProgressBar(localexportingStatus.Status, localexportingStatus.MaxSteps, localexportingStatus.Step, true, true);
                        if (ActiveWaitForm.Cancel)
                        {
                            // Pushes the form's cancel into the shared status so the clipping
                            // loops stop at their next Canceled check.
                            localexportingStatus.CancelTask();
                            break;
                        }
                    }
                    else
                    {
                        ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                    }
                }
            });
            t.Start();
            return t;
        }
        /// <summary>
        /// Runs the same polling loop as ShowWaitTask, but drives the form's panel bar and takes no
        /// token. It ends only when the form is canceled or this status becomes Canceled. Whoever
        /// starts it must therefore cancel the status to stop it, which the 3D clipping loops do
        /// for every sub-status after their Parallel.For.
        /// </summary>
        private static Task ShowSecondaryWaitTask(ref RasterClipExportingStatus exportingStatus)
        {
            // A local copy is needed because a lambda cannot capture the ref parameter. Both names
            // point to the same status object.
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            Task t = new Task(() =>
            {
                while (!ActiveWaitForm.Cancel && !localexportingStatus.Canceled)
                {
                    Thread.Sleep(200);
                    if (!localexportingStatus.Canceled)
                    {
                        ActiveWaitForm.SetPanelProgressBar(localexportingStatus.Status, localexportingStatus.MaxSteps, localexportingStatus.Step, true, true);
                        if (ActiveWaitForm.Cancel)
                        {
                            localexportingStatus.CancelTask();
                            break;
                        }
                    }
                    else
                    {
                        ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                    }
                }
            });
            t.Start();
            return t;
        }
        /// <summary>
        /// Shows an estimated rather than measured progress on the panel bar. The bar's maximum is
        /// fixed at wmax = 2000, and the value grows by a step that starts at 100 and is divided by
        /// 1.5 on each tick once the value passes 200, at most ten times. Status text and cancel
        /// handling use the shared status, as in ShowWaitTask, and the loop stops when cts is
        /// canceled.
        /// </summary>
        private static Task RunWaitTask(ref RasterClipExportingStatus exportingStatus, ref CancellationTokenSource cts)
        {
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            CancellationToken stopupdateToken = cts.Token;
            Task t = new Task(() =>
            {
                // Trace: ticks 1 and 2 raise tvalue to 101 and 201. From tick 3 on, 2000 / tvalue
                // < 10 holds, so the step falls to 66.7, 44.4 and so on. After ten reductions it
                // is 100 / 1.5^10 ≈ 1.73, tvalue is about 397, and from then on the bar creeps up
                // by about 1.73 per 200 ms tick.
                double tvalue = 1;
                double step = 100.0;
                int wmaxevalues = 10;
                int wmax = 2000;

                while (!ActiveWaitForm.Cancel && !stopupdateToken.IsCancellationRequested)
                {
                    Thread.Sleep(200);
                    // wmaxevalues counts the reductions still allowed. Once it reaches 0 the step
                    // stays fixed for the rest of the run.
                    if (wmaxevalues > 0 && wmax / tvalue < wmaxevalues)
                    {
                        step = step / 1.5;
                        wmaxevalues--;
                    }
                    tvalue += step;
                    if (!localexportingStatus.Canceled)
                    {
                        // Only the status text comes from the shared status here. The bar's value
                        // and maximum are the estimated tvalue and wmax, not Step and MaxSteps.
                        ActiveWaitForm.SetPanelProgressBar(localexportingStatus.Status, wmax, (int)tvalue, true, true);
                        if (ActiveWaitForm.Cancel)
                        {
                            localexportingStatus.CancelTask();
                            break;
                        }
                    }
                    else
                    {
                        ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                    }
                }
            });
            t.Start();
            return t;
        }
        /// <summary>
        /// Showprogress dispatcher for the polygon export. With false it forwards directly; with
        /// true it runs the estimated-progress task while the clipping and export run synchronously
        /// on the calling thread.
        /// </summary>
        public static EnvVarClipResult ExportEnvironmentalVarsForArea(List<IRaster2D> listaVarsAmb, List<ExPolygonF> Area, MapProperties mapproperties, string outputFolder, string fileprefix, bool Showprogress, ref RasterClipExportingStatus exportingStatus)
        {
            // localexportingStatus refers to the same status object as exportingStatus, so the
            // wait task and the worker share Canceled and Status.
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            EnvVarClipResult result = null;
            if (!Showprogress)
            {
                result = ExportEnvironmentalVarsForArea(listaVarsAmb, Area, mapproperties, outputFolder, fileprefix, ref exportingStatus);
                return result;
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            Task mytask = RunWaitTask(ref exportingStatus, ref cts);
            try
            {
                result = ExportEnvironmentalVarsForArea(listaVarsAmb, Area, mapproperties, outputFolder, fileprefix, ref localexportingStatus);
            }
            finally
            {
                // Runs even when clipping or export throws, so the wait task is always told to
                // stop. Wait(1000) gives its 200 ms loop time to notice the token, and the method
                // does not wait longer than that.
                cts.Cancel();
                mytask.Wait(1000);
            }
            return result;
        }

        /// <summary>
        /// Clips the variables to the polygons without a progress task of its own, then saves every
        /// raster found in ClippedVarsDict. Variables lying inside a rectangular area are stored
        /// mapped to themselves, so they are saved unchanged. A cancel at any stage gives null.
        /// </summary>
        public static EnvVarClipResult ExportEnvironmentalVarsForArea(List<IRaster2D> listaVarsAmb, List<ExPolygonF> Area, MapProperties mapproperties, string outputFolder, string fileprefix, ref RasterClipExportingStatus exportingStatus)
        {
            EnvVarClipResult environmentalVarsForAreaWithoutProgress = GetEnvironmentalVarsForArea(listaVarsAmb, Area, mapproperties, false, ref exportingStatus, true);
            // Cancelling during rasterising leaves the result with a null ClippedVarsDict, so this
            // check must come before .Values is read for the export.
            if (exportingStatus.Canceled)
                return null;
            ExportVariables(environmentalVarsForAreaWithoutProgress.ClippedVarsDict.Values.ToList<IRaster2D>(), outputFolder, fileprefix, ref exportingStatus);
            return environmentalVarsForAreaWithoutProgress;
        }

        /// <summary>
        /// Builds the output path without an extension. For example, name "bio1.tif" with prefix
        /// "run" gives "run_bio1", which is made a valid file name, joined to outputFolder and
        /// passed to Utils.FindNoExistingFileWithName, whose answer is returned.
        /// </summary>
        internal static string GetFilename(string varAmbName, string fileprefix, string outputFolder)
        {
            string filename = varAmbName;
            filename = System.IO.Path.GetFileNameWithoutExtension(filename);
            filename = StringUtils.ConvertToValidFilename(fileprefix + "_" + filename);
            filename = System.IO.Path.Combine(outputFolder, filename);
            filename = Utils.FindNoExistingFileWithName(filename);
            return filename;
        }
        /// <summary>
        /// Saves the rasters in list order and advances Step by one after each save. Cancellation
        /// is checked before every save, so a cancel keeps the files already written and skips the
        /// rest. An exception from SaveTo is not caught here and ends the loop.
        /// </summary>
        public static void ExportVariables(List<IRaster2D> clippedvars, string outputFolder, string fileprefix, ref RasterClipExportingStatus exportingStatus)
        {
            // Trailing '\' or '/' characters are stripped so outputFolder ends at its last folder
            // name before GetFilename combines it.
            outputFolder = outputFolder.TrimEnd('\\', '/');
            foreach (IRaster2D varAmbclipped in clippedvars)
            {
                #region Use the clipped var for export
                // Pumps pending Windows Forms messages between saves, which keeps the form
                // responsive when this runs on the UI thread.
                System.Windows.Forms.Application.DoEvents();
                if (exportingStatus.Canceled)
                    return;
                exportingStatus.Status = "Exporting variable " + varAmbclipped.Name;
                varAmbclipped.SaveTo(GetFilename(varAmbclipped.Name, fileprefix, outputFolder));
                #endregion
                exportingStatus.Step++;
            }
        }
        /// <summary>
        /// Showprogress dispatcher for the map export, with the same wait-task pattern as the
        /// polygon export.
        /// </summary>
        public static EnvVarClipResult ExportEnvironmentalVarsForMap(List<IRaster2D> listaVarsAmb, MapMacroOperationList mapa, MapProperties mapproperties, string outputFolder, string fileprefix, bool Showprogress, ref RasterClipExportingStatus exportingStatus)
        {
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            EnvVarClipResult result = null;
            if (!Showprogress)
            {
                result = ExportEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, outputFolder, fileprefix, ref exportingStatus);
                return result;
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            Task mytask = RunWaitTask(ref exportingStatus, ref cts);
            try
            {
                result = ExportEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, outputFolder, fileprefix, ref localexportingStatus);
            }
            finally
            {
                // Always stops the estimated-progress task, whether the export returned, was
                // canceled or threw.
                cts.Cancel();
                mytask.Wait(1000);
            }
            return result;
        }

        /// <summary>
        /// Rasterises the whole map, clips the variables and exports them.
        /// </summary>
        public static EnvVarClipResult ExportEnvironmentalVarsForMap(List<IRaster2D> listaVarsAmb, MapMacroOperationList mapa, MapProperties mapproperties, string outputFolder, string fileprefix, ref RasterClipExportingStatus exportingStatus)
        {
            EnvVarClipResult environmentalVarsForMapWithoutProgress = GetEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, ref exportingStatus, true);
            if (exportingStatus.Canceled)
                return null;
            // Export is skipped for a null or empty dictionary, but the result, with its
            // errorList, is still returned to the caller.
            if (environmentalVarsForMapWithoutProgress.ClippedVarsDict != null && environmentalVarsForMapWithoutProgress.ClippedVarsDict.Count > 0)
                ExportVariables(environmentalVarsForMapWithoutProgress.ClippedVarsDict.Values.ToList(), outputFolder, fileprefix, ref exportingStatus);
            return environmentalVarsForMapWithoutProgress;
        }

        /// <summary>
        /// Rasterises a map operation list with RasterizeMap, then clips each distinct variable one
        /// after another. A variable that fails (cannot be loaded, lies outside the area, or holds
        /// only no-data values) is recorded in errorList, and the loop moves on. Calculated
        /// variables and an empty rasterised map throw for the whole call, and a cancel returns
        /// null.
        /// </summary>
        public static EnvVarClipResult GetEnvironmentalVarsForMap(List<IRaster2D> listaVarsAmb, MapMacroOperationList mapa, MapProperties mapproperties, ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            EnvVarClipResult result = new EnvVarClipResult();
            // Any variable with CalculatedFromMap set aborts the call before any rasterising work
            // is done.
            if (listaVarsAmb.Exists(delegate (IRaster2D op) { return op.CalculatedFromMap; }))
                throw new Exception("Error: cannot use calculated environmental variables in environmental clipping");
            exportingStatus.Status = "Reading data...";
            // Step accounting with 3 variables: MaxSteps is 7; rasterising sets Step to 1, the
            // three clips (one Step each inside GetClippedVariable) raise it to 4, and exporting
            // three files through ExportVariables brings it to 7.
            exportingStatus.MaxSteps = listaVarsAmb.Count * 2 + 1;

            #region Create map fileObject and Rasterize
            // The rasterizer receives the status's Cancelraster field by reference, so it works on
            // that field of the shared status and not on a copy. The rasterised map and the
            // occupied areas land directly in the result's fields.
            GDIRasterizer rasterizer = new GDIRasterizer(mapa, mapproperties, ref exportingStatus.Cancelraster);
            Dictionary<PolygonType, double> OccupiedAreas = new Dictionary<PolygonType, double>();
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            rasterizer.RasterizeMap(null, out result.rasteredMap, out result.occupiedAreas, true, out _);
            if (exportingStatus.Canceled)
                return null;
            // Tested after the cancel check, so a canceled rasterisation returns null instead of
            // throwing.
            if (result.rasteredMap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion
            #region Clip Variables to the rasterized area
            int result1 = 0;
            exportingStatus.Status = "Clipping variables. Please wait...";
            // Distinct() removes repeated entries by default equality before they become
            // dictionary keys.
            foreach (IRaster2D varAmb in listaVarsAmb.Distinct())
            {
                System.Windows.Forms.Application.DoEvents();
                if (exportingStatus.Canceled)
                    return null;
                exportingStatus.Status = "Clipping variable " + varAmb.Name;
                try
                {
                    // throwOnAllNullValues is true, so a variable with no data inside the area
                    // throws and is recorded in errorList instead of being added.
                    InMemoryRaster clippedraster = GetClippedVariable(varAmb, result.rasteredMap, ref exportingStatus, true, changeName);
                    result.ClippedVarsDict.Add(varAmb, clippedraster);
                    // A canceled clip returns null after it has already been added. Returning null
                    // here discards the whole result, so that null entry is never seen by callers.
                    if (exportingStatus.Canceled)
                        return null;
                    result1++;
                }
                catch (Exception ex)
                {
                    result.errorList.Add("Cannot export " + varAmb.Name + ": " + ex.Message);

                }
            }
            #endregion
            return result;
        }
        /// <summary>
        /// Showprogress dispatcher for the 2D map clip. The estimated-progress task shows movement
        /// while the clip runs on the calling thread.
        /// </summary>
        public static EnvVarClipResult GetEnvironmentalVarsForMap(List<IRaster2D> listaVarsAmb, MapMacroOperationList mapa, MapProperties mapproperties, bool Showprogress, ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            EnvVarClipResult result = null;
            if (!Showprogress)
            {
                result = GetEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, ref exportingStatus, changeName);
                return result;
            }
            CancellationTokenSource cts = new CancellationTokenSource();
            Task mytask = RunWaitTask(ref exportingStatus, ref cts);
            try
            {
                result = GetEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, ref localexportingStatus, changeName);
            }
            finally
            {
                cts.Cancel();
                mytask.Wait(1000);
            }
            return result;
        }
        /// <summary>
        /// 3D variant of the map clip. The variables are clipped in parallel, one Parallel.For
        /// iteration per list entry, each with its own sub-status whose progress
        /// ShowSecondaryWaitTask shows on the panel bar. The main status counts finished variables.
        /// Shared result fields are changed only under lock(result). A cancel seen through either
        /// status cancels every sub-status and the main one, and the method then returns null.
        /// </summary>
        public static EnvVarClipResult3D GetEnvironmentalVarsForMap(List<Raster3D> listaVarsAmb, MapMacroOperationList mapa, MapProperties mapproperties, ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            EnvVarClipResult3D result = new EnvVarClipResult3D();
            if (listaVarsAmb.Exists(delegate (Raster3D op) { return op.CalculatedFromMap; }))
                throw new Exception("Error: cannot use calculated environmental variables in environmental clipping");
            exportingStatus.Status = "Reading data...";
            // One step for rasterising plus one per variable; each step per variable comes from
            // the Step++ under the lock once that variable finishes.
            exportingStatus.MaxSteps = listaVarsAmb.Count + 1;

            #region Create map fileObject and Rasterize
            GDIRasterizer rasterizer = new GDIRasterizer(mapa, mapproperties, ref exportingStatus.Cancelraster);
            Dictionary<PolygonType, double> OccupiedAreas = new Dictionary<PolygonType, double>();
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            rasterizer.RasterizeMap(null, out result.rasteredMap, out result.occupiedAreas, true, out _);
            if (exportingStatus.Canceled)
                return null;
            if (result.rasteredMap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion
            #region Clip Variables to the rasterized area
            int correctas = 0;
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            // One new status per list entry, kept in the same order as listaVarsAmb so iteration i
            // always uses subExportingStatusList[i]. The list is used as given, without Distinct,
            // so a repeated variable reaches ClippedVarsDict.Add a second time and its exception
            // is caught into errorList.
            List<RasterClipExportingStatus> subExportingStatusList = (from Raster3D v in listaVarsAmb select new RasterClipExportingStatus()).ToList();

            localexportingStatus.Status = "Clipping 3D variables. Please wait...";
            Parallel.For(0, listaVarsAmb.Count, (i) =>
            {
                System.Windows.Forms.Application.DoEvents();
                Raster3D varAmb = listaVarsAmb[i];
                RasterClipExportingStatus subExportingStatus = subExportingStatusList[i];
                // Iterations that start after a cancel return immediately without clipping.
                if (localexportingStatus.Canceled) return;
                subExportingStatus.Status = "Clipping variable " + varAmb.Name;
                try
                {
                    // The returned task is not kept. It ends once this sub-status is canceled,
                    // which the loop after Parallel.For does for every sub-status.
                    ShowSecondaryWaitTask(ref subExportingStatus);
                    Raster3D clippedraster = GetClippedVariable(varAmb, result.rasteredMap, ref subExportingStatus, true, changeName);
                    // Step, the dictionary and the success counter are shared by all iterations,
                    // so they are updated under the same lock that guards errorList.
                    lock (result)
                    {
                        localexportingStatus.Step++;
                        result.ClippedVarsDict.Add(varAmb, clippedraster);
                        correctas++;

                        // A cancel in one variable's sub-status is spread to all sub-statuses and
                        // to the main status, so the other iterations stop at their next check.
                        if (subExportingStatus.Canceled || localexportingStatus.Canceled)
                        {
                            subExportingStatusList.ForEach((t) => t.CancelTask());
                            localexportingStatus.CancelTask();
                            return;
                        }

                    }
                }
                catch (Exception ex)
                {
                    lock (result)
                    {
                        result.errorList.Add("Cannot export " + varAmb.Name + ": " + ex.Message);
                    }
                }
            });
            // Runs after every iteration has finished. Canceling each sub-status is what ends the
            // secondary wait tasks started inside the loop.
            subExportingStatusList.ForEach((t) => t.CancelTask());
            if (exportingStatus.Canceled)
            {
                // exportingStatus and localexportingStatus are the same object, so a cancel raised
                // inside the loop is seen here.
                result.ClippedVarsDict = null;
                return null;
            }
            #endregion
            return result;
        }
        /// <summary>
        /// Single-variable form of the polygon clip. It returns the clipped raster, or null when
        /// the call was canceled or the variable failed, with the first error in errorMsg and the
        /// rasterised map in rasteredmap. With forceRasteringMap false and a rectangular area that
        /// covers the variable, no rasterising happens and the variable itself is returned.
        /// </summary>
        public static IRaster2D GetEnvironmentalVarForArea(IRaster2D varAmb, List<ExPolygonF> Area, MapProperties mapproperties, out RasteredMapSparseMatrix rasteredmap, bool Showprogress, out string errorMsg, ref RasterClipExportingStatus exportingStatus, bool forceRasteringMap, bool changeName = true)
        {
            errorMsg = "";
            List<IRaster2D> listaVarsAmb = new List<IRaster2D>();
            listaVarsAmb.Add(varAmb);
            EnvVarClipResult result = GetEnvironmentalVarsForAreaWithProgressInternal(listaVarsAmb, Area, mapproperties, Showprogress, ref exportingStatus, forceRasteringMap, changeName);
            // A null result comes from a cancel during clipping; rasteredmap is then reported as
            // null as well.
            if (result == null)
            {
                rasteredmap = null;
                return null;
            }
            if (result.errorList != null && result.errorList.Count > 0)
                errorMsg = result.errorList[0];
            rasteredmap = result.rasteredMap;
            // ClippedVarsDict is null when rasterising was canceled, and empty when the single
            // variable failed.
            if (result.ClippedVarsDict == null || result.ClippedVarsDict.Count == 0)
                return null;
            return result.ClippedVarsDict.First().Value;
        }
        /// <summary>
        /// Public polygon clip that always forces rasterising, so the polygons are rasterised even
        /// when every variable is already covered by a rectangular area.
        /// </summary>
        public static EnvVarClipResult GetEnvironmentalVarsForArea(List<IRaster2D> listaVariablesAmb, List<ExPolygonF> Area, MapProperties mapproperties, bool showProgress, ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            return GetEnvironmentalVarsForAreaWithProgressInternal(listaVariablesAmb, Area, mapproperties, showProgress, ref exportingStatus, true, changeName);
        }
        public static EnvVarClipResult3D GetEnvironmentalVarsForArea(List<Raster3D> listaVariablesAmb, List<ExPolygonF> Area, MapProperties mapproperties, bool showProgress, ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            return GetEnvironmentalVarsForAreaWithProgressInternal(listaVariablesAmb, Area, mapproperties, showProgress, ref exportingStatus, true, changeName);
        }
        /// <summary>
        /// Showprogress dispatcher for the 2D polygon clip, using the estimated-progress task.
        /// </summary>
        static EnvVarClipResult GetEnvironmentalVarsForAreaWithProgressInternal(List<IRaster2D> listaVarsAmb, List<ExPolygonF> Area, MapProperties mapproperties, bool Showprogress, ref RasterClipExportingStatus exportingStatus, bool forceRasteringMap, bool changeName = true)
        {
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            EnvVarClipResult result;
            if (!Showprogress)
            {
                result = GetEnvironmentalVarsForAreaInternal(listaVarsAmb, Area, mapproperties, ref exportingStatus, forceRasteringMap, changeName);
                return result;
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            Task mytask = RunWaitTask( ref exportingStatus, ref cts);
            try
            {
                result = GetEnvironmentalVarsForAreaInternal(listaVarsAmb, Area, mapproperties, ref localexportingStatus, forceRasteringMap, changeName);
            }
            finally
            {
                cts.Cancel();
                mytask.Wait(1000);
            }
            return result;
        }
        /// <summary>
        /// Showprogress dispatcher for the 3D polygon clip. Unlike the 2D dispatcher it uses
        /// ShowWaitTask, so the main bar shows the real Step and MaxSteps that the parallel 3D loop
        /// advances.
        /// </summary>
        private static EnvVarClipResult3D GetEnvironmentalVarsForAreaWithProgressInternal(List<Raster3D> listaVarsAmb, List<ExPolygonF> Area, MapProperties mapproperties, bool Showprogress, ref RasterClipExportingStatus exportingStatus, bool forceRasteringMap, bool changeName = true)
        {
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            EnvVarClipResult3D result;
            if (!Showprogress)
            {
                result = GetEnvironmentalVarsForAreaInternal(listaVarsAmb, Area, mapproperties, ref localexportingStatus, forceRasteringMap, changeName);
                return result;
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            Task mytask = ShowWaitTask(ref localexportingStatus, ref cts);
            try
            {
                result = GetEnvironmentalVarsForAreaInternal(listaVarsAmb, Area, mapproperties, ref localexportingStatus, forceRasteringMap, changeName);
            }
            finally
            {
                cts.Cancel();
                mytask.Wait(1000);
            }
            return result;
        }

        /// <summary>
        /// Clips the distinct variables to a list of polygons. A rectangular area first takes out
        /// the variables lying inside it, which are returned as themselves, and the rest are
        /// clipped in parallel against the rasterised polygons. A cancel during rasterising returns
        /// the result with a null ClippedVarsDict, while a cancel during clipping returns null.
        /// Failures of individual variables go to errorList.
        /// </summary>
        static EnvVarClipResult GetEnvironmentalVarsForAreaInternal(List<IRaster2D> listaVariablesAmb, List<ExPolygonF> Area, MapProperties mapproperties, ref RasterClipExportingStatus exportingStatus, bool forceRasteringMap, bool changeName = true)
        {
            RasterClipExportingStatus localexportingStatus;
            EnvVarClipResult result = new EnvVarClipResult();
            List<IRaster2D> listaVarsAProcesar = listaVariablesAmb.Distinct().ToList();
            if (listaVarsAProcesar.Exists(delegate (IRaster2D op) { return op.CalculatedFromMap; }))
                throw new Exception("Error: cannot use calculated environmental variables in environmental clipping");

            #region Check existence of rectangular Map
            // When the polygons form a rectangle that contains a variable's bounds (shared edges
            // allowed), the variable already lies within the area, so it is stored unchanged,
            // mapped to itself, and needs no sampling.
            if (CoordsRectangle.IsRectangle(Area))
            {
                CoordsRectangle rect = CoordsRectangle.From(Area);
                // The loop walks the original list but tests Contains on the de-duplicated one.
                // Removing the match makes a repeated entry fail the test the second time, so each
                // key is added once.
                for (int i = 0; i < listaVariablesAmb.Count; i++)
                {
                    if (listaVarsAProcesar.Contains(listaVariablesAmb[i]) && rect.ContainsOrColinear(listaVariablesAmb[i].getBounds()))
                    {
                        result.ClippedVarsDict.Add(listaVariablesAmb[i], listaVariablesAmb[i]);
                        listaVarsAProcesar.Remove(listaVariablesAmb[i]);
                    }

                }
            }
            #endregion

            // Nothing is left to clip and no map is required, so the method returns without
            // rasterising; this method does not set result.rasteredMap on this path.
            if (listaVarsAProcesar.Count == 0 && !forceRasteringMap)
                return result;

            exportingStatus.Status = "Reading data...";
            exportingStatus.MaxSteps = listaVarsAProcesar.Count + 1;
            #region Create area fileObject and Rasterize
            GDIRasterizer rasterizer = new GDIRasterizer(mapproperties, ref exportingStatus.Cancelraster);
            // TotalVertices chooses the rasteriser. Above 1,000,000 vertices FASTRasterizePolygons
            // is used directly; otherwise RasterizePolygons is tried, and FASTRasterizePolygons is
            // used if it throws.
            int totalarea = GeometryUtils.TotalVertices(Area);
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            if (totalarea > 1000000)
            {
                rasterizer.FASTRasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
            }
            else
            {
                try
                {
                    rasterizer.RasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
                }
                catch
                {
                    rasterizer.FASTRasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
                }
            }
            // Either flag counts as a cancel. CancelTask is called on the status, and the result
            // goes back with a null dictionary, which GetEnvironmentalVarForArea turns into a null
            // raster.
            if (exportingStatus.Cancelraster.Cancel || exportingStatus.Canceled)
            {
                exportingStatus.CancelTask();
                result.ClippedVarsDict = null;
                return result;
            }
            if (result.rasteredMap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion
            #region Clip Variables to the rasterized area
            localexportingStatus = exportingStatus;
            // Variables are clipped concurrently. Every iteration reads the same rasteredMap and
            // writes result fields only under lock(result). Status text is overwritten by
            // whichever iteration set it last, and Step is advanced inside GetClippedVariable
            // under a lock on the status.
            Parallel.ForEach(listaVarsAProcesar, varAmb =>
            {
                System.Windows.Forms.Application.DoEvents();
                if (localexportingStatus.Canceled)
                {
                    return;
                }
                localexportingStatus.Status = "Clipping variable " + varAmb.Name;
                try
                {
                    // All iterations pass the same shared status, so a cancel from the wait form
                    // reaches every running clip.
                    InMemoryRaster clippedraster = GetClippedVariable(varAmb, result.rasteredMap, ref localexportingStatus, true, changeName);
                    lock (result)
                    {
                        result.ClippedVarsDict.Add(varAmb, clippedraster);
                    }
                    if (localexportingStatus.Canceled)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    lock (result)
                        result.errorList.Add("Cannot export " + varAmb.Name + ": " + ex.Message);
                }
            });
            // exportingStatus and localexportingStatus are the same object, so a cancel seen by
            // any iteration is caught here.
            if (exportingStatus.Canceled)
            {
                result.ClippedVarsDict = null;
                return null;
            }
            #endregion
            return result;
        }
        /// <summary>
        /// 3D counterpart of the polygon clip. It combines the rectangle shortcut and rasterisation
        /// of the 2D version with the per-variable sub-statuses and secondary progress tasks of the
        /// 3D map clip. Returns the result with a null dictionary on a cancel during rasterising,
        /// and null on a cancel during clipping.
        /// </summary>
        static EnvVarClipResult3D GetEnvironmentalVarsForAreaInternal(List<Raster3D> listaVariablesAmb, List<ExPolygonF> Area, MapProperties mapproperties, ref RasterClipExportingStatus exportingStatus, bool forceRasteringMap, bool changeName = true)
        {
            RasterClipExportingStatus localexportingStatus;
            EnvVarClipResult3D result = new EnvVarClipResult3D();
            List<Raster3D> listaVarsAProcesar = listaVariablesAmb.Distinct().ToList();

            #region Check existence of rectangular Map
            if (CoordsRectangle.IsRectangle(Area))
            {
                CoordsRectangle rect = CoordsRectangle.From(Area);
                for (int i = 0; i < listaVariablesAmb.Count; i++)
                {
                    if (listaVarsAProcesar.Contains(listaVariablesAmb[i]) && rect.ContainsOrColinear(listaVariablesAmb[i].getBounds()))
                    {
                        result.ClippedVarsDict.Add(listaVariablesAmb[i], listaVariablesAmb[i]);
                        listaVarsAProcesar.Remove(listaVariablesAmb[i]);
                    }
                }
            }
            #endregion

            if (listaVarsAProcesar.Count == 0 && !forceRasteringMap)
                return result;

            exportingStatus.Status = "Reading data...";
            // One step for rasterising plus one per variable that still needs clipping; the
            // rectangle shortcut does not count.
            exportingStatus.MaxSteps = listaVarsAProcesar.Count + 1;
            #region Create area fileObject and Rasterize
            GDIRasterizer rasterizer = new GDIRasterizer(mapproperties, ref exportingStatus.Cancelraster);
            int totalarea = GeometryUtils.TotalVertices(Area);
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            if (totalarea > 1000000)
            {
                rasterizer.FASTRasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
            }
            else
            {
                try
                {
                    rasterizer.RasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
                }
                catch
                {
                    rasterizer.FASTRasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
                }
            }
            if (exportingStatus.Cancelraster.Cancel || exportingStatus.Canceled)
            {
                exportingStatus.CancelTask();
                result.ClippedVarsDict = null;
                return result;
            }
            if (result.rasteredMap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion
            #region Clip Variables to the rasterized area
            localexportingStatus = exportingStatus;
            // Sub-statuses are aligned by index with listaVarsAProcesar, the de-duplicated list
            // that remains after the rectangle shortcut.
            List<RasterClipExportingStatus> subExportingStatusList = (from Raster3D v in listaVarsAProcesar select new RasterClipExportingStatus()).ToList();
            localexportingStatus.Status = "Clipping 3D variables. Please wait...";
            Parallel.For(0, listaVarsAProcesar.Count, (i) =>
            {
                System.Windows.Forms.Application.DoEvents();
                Raster3D varAmb = listaVarsAProcesar[i];
                RasterClipExportingStatus subExportingStatus = subExportingStatusList[i];
                if (localexportingStatus.Canceled) return;
                subExportingStatus.Status = "Clipping variable " + varAmb.Name;
                try
                {
                    ShowSecondaryWaitTask(ref subExportingStatus);
                    Raster3D clippedraster = GetClippedVariable(varAmb, result.rasteredMap, ref subExportingStatus, true, changeName);
                    lock (result)
                    {
                        localexportingStatus.Step++;
                        result.ClippedVarsDict.Add(varAmb, clippedraster);
                        if (subExportingStatus.Canceled || localexportingStatus.Canceled)
                        {
                            subExportingStatusList.ForEach((t) => t.CancelTask());
                            localexportingStatus.CancelTask();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    lock (result)
                    {
                        result.errorList.Add("Cannot export " + varAmb.Name + ": " + ex.Message);
                    }
                }
            });
            // Canceling every sub-status after the loop ends the secondary wait tasks started for
            // each variable.
            subExportingStatusList.ForEach((t) => t.CancelTask());
            if (exportingStatus.Canceled)
            {
                result.ClippedVarsDict = null;
                return null;
            }
            #endregion
            return result;
        }
        /// <summary>
        /// Clips against a map that is already rasterised and exports the results. Returns the
        /// number of variables clipped successfully, or 0 when nothing was clipped or the status
        /// was canceled before export. Failures of individual variables are returned in errorList.
        /// </summary>
        public static int ExportEnvironmentalVarsForRasteredMap(List<IRaster2D> listaVarsAmb, RasteredMapSparseMatrix rasteredmap, string outputFolder, string fileprefix, out List<string> errorList, ref RasterClipExportingStatus exportingStatus)
        {
            List<IRaster2D> clipedresultvarList = null;
            int num = GetEnvironmentalVarsForRasteredMap(listaVarsAmb, rasteredmap, out clipedresultvarList, out errorList, ref exportingStatus);
            if (clipedresultvarList == null || clipedresultvarList.Count == 0) return 0;
            if (exportingStatus.Canceled) return 0;
            ExportVariables(clipedresultvarList, outputFolder, fileprefix, ref exportingStatus);
            return num;
        }
        /// <summary>
        /// Single-variable form for a map that is already rasterised. It returns the clipped raster
        /// or null, with the first error in errorMsg. When shown, progress comes from the
        /// estimated-progress task.
        /// </summary>
        public static IRaster2D GetEnvironmentalVarForRasteredMap(IRaster2D VarAmb, RasteredMapSparseMatrix rasteredmap, bool Showprogress, out string errorMsg, ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            errorMsg = "";
            List<IRaster2D> clipedresultvarList = new List<IRaster2D>();
            List<IRaster2D> listaVarsAmb = new List<IRaster2D>();
            List<string> errorList;
            listaVarsAmb.Add(VarAmb);
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            int r = 0;
            if (!Showprogress)
            {
                r = GetEnvironmentalVarsForRasteredMap(listaVarsAmb, rasteredmap, out clipedresultvarList, out errorList, ref exportingStatus, changeName);
            }
            else
            {
                CancellationTokenSource cts = new CancellationTokenSource();
                Task mytask = RunWaitTask(ref exportingStatus, ref cts);
                try
                {
                    r = GetEnvironmentalVarsForRasteredMap(listaVarsAmb, rasteredmap, out clipedresultvarList, out errorList, ref exportingStatus, changeName);
                }
                finally
                {
                    cts.Cancel();
                    mytask.Wait(1000);
                }
            }
            if (errorList != null && errorList.Count > 0)
                errorMsg = errorList[0];
            if (clipedresultvarList == null || clipedresultvarList.Count == 0)
                return null;
            return clipedresultvarList[0];
        }
        /// <summary>
        /// Clips every listed variable, repeats included, one after another against a given
        /// rasterised map, so no rasteriser is involved. Returns how many succeeded.
        /// clipedresultvars holds those rasters in input order, without the failures recorded in
        /// errorList. A cancel returns 0 and keeps the rasters clipped so far in clipedresultvars.
        /// </summary>
        public static int GetEnvironmentalVarsForRasteredMap(List<IRaster2D> listaVarsAmb, RasteredMapSparseMatrix rasteredmap, out List<IRaster2D> clipedresultvars, out List<string> errorList
            , ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            errorList = new List<string>();
            clipedresultvars = new List<IRaster2D>();
            if (listaVarsAmb.Exists(delegate (IRaster2D op) { return op.CalculatedFromMap; }))
                throw new Exception("Error: cannot use calculated environmental variables in environmental clipping");

            exportingStatus.Status = "Reading data...";
            exportingStatus.MaxSteps = listaVarsAmb.Count + 1;

            #region Rasterize Map
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            // Despite the status text, the map is only checked here. An empty map throws before
            // any variable is read.
            if (rasteredmap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion
            #region Clip variables to the rasterized area
            int result = 0;
            foreach (IRaster2D varAmb in listaVarsAmb)
            {
                System.Windows.Forms.Application.DoEvents();
                if (exportingStatus.Canceled)
                    return 0;
                exportingStatus.Status = "Clipping variable " + varAmb.Name;
                try
                {
                    InMemoryRaster clippedraster = GetClippedVariable(varAmb, rasteredmap, ref exportingStatus, true, changeName);
                    clipedresultvars.Add(clippedraster);
                    if (exportingStatus.Canceled)
                        return 0;
                    result++;
                }
                catch (Exception ex)
                {
                    errorList.Add("Cannot export " + varAmb.Name + ": " + ex.Message);
                }
            }
            #endregion
            return result;
        }
        /// <summary>
        /// 3D counterpart of the serial clip against a rasterised map. Each variable is clipped
        /// with the 3D GetClippedVariable using the caller's status, and failures are collected in
        /// errorList.
        /// </summary>
        public static int GetEnvironmentalVarsForRasteredMap(List<Raster3D> listaVarsAmb, RasteredMapSparseMatrix rasteredmap, out List<Raster3D> clipedresultvars, out List<string> errorList
            , ref RasterClipExportingStatus exportingStatus, bool changeName = true)
        {
            errorList = new List<string>();
            clipedresultvars = new List<Raster3D>();

            exportingStatus.Status = "Reading data...";
            exportingStatus.MaxSteps = listaVarsAmb.Count + 1;

            #region Rasterize Map
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            if (rasteredmap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion
            #region Clip variables to the rasterized area
            int result = 0;
            foreach (Raster3D varAmb in listaVarsAmb)
            {
                System.Windows.Forms.Application.DoEvents();
                if (exportingStatus.Canceled)
                    return 0;
                exportingStatus.Status = "Clipping variable " + varAmb.Name;
                try
                {
                    Raster3D clippedraster = GetClippedVariable(varAmb, rasteredmap, ref exportingStatus, true, changeName);
                    clipedresultvars.Add(clippedraster);
                    if (exportingStatus.Canceled)
                        return 0;
                    result++;
                }
                catch (Exception ex)
                {
                    errorList.Add("Cannot export " + varAmb.Name + ": " + ex.Message);
                }
            }
            #endregion
            return result;
        }
        /// <summary>
        /// Builds an in-memory copy of one variable limited to the area. The rasterised map's
        /// envelope, rounded to whole degrees and clamped to the variable's bounds, is snapped
        /// outward onto the variable's grid. Cells hit by an occupied one-minute cell take the
        /// variable's value there, and every other cell stays NaN. Throws when the variable cannot
        /// be loaded, lies outside the envelope, or (with throwOnAllNullValues) yields only no-data
        /// or NaN. Returns null on cancel and advances Step by one.
        /// </summary>
        public static InMemoryRaster GetClippedVariable(IRaster2D varAmb, RasteredMapSparseMatrix rasteredmap, ref RasterClipExportingStatus exportingStatus, bool throwOnAllNullValues = true, bool changeName = true)
        {
            CoordsRectangle rectEnvelope = new CoordsRectangle(-180, 180, 90, -90);
            // The envelope is the map's zone of occupied minute cells, converted to coordinates
            // and widened by RoundToDegree to whole degrees.
            rectEnvelope = rasteredmap.ZoneInMinuteCells.ToCoordsRectangle();
            rectEnvelope.RoundToDegree();

            double nodatavalue = varAmb.NoDataValue;
            // Loads the data on demand. A load failure is rethrown as one message naming the
            // variable, which the calling loops record in errorList.
            if (!varAmb.IsLoaded())
            {
                try
                {
                    varAmb.LoadVariable(null);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error: File data for variable '" + varAmb.Name + "' cannot be loaded. Error returned: " + 
                        ex.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                }
            }
            CoordsRectangle rectArea = new CoordsRectangle(rectEnvelope);
            // A variable that does not overlap the envelope at all is rejected with the same
            // message used for an all-no-data result.
            if (!rectArea.IntersectsWith(varAmb.getBounds()))
                throw new Exception("Error: variable " + varAmb.Name + " doesn't contain data in selected area");
            // Clamps the envelope to the variable's extent; here TopCornerLong serves as the left
            // edge and RightCornerLong as the right.
            rectArea.Left = Math.Max(varAmb.TopCornerLong, rectArea.Left);
            rectArea.Right = Math.Min(varAmb.RightCornerLong, rectArea.Right);
            rectArea.Down = Math.Max(varAmb.BottomCornerLat, rectArea.Down);
            rectArea.Up = Math.Min(varAmb.TopCornerLat, rectArea.Up);
            // lfGridSize is the cell size in degrees. Left and Down are floored, and Right and Up
            // ceiled, to multiples of it measured from the variable's corner, so rectArea grows
            // outward onto whole variable cells. Example: 5' cells give 0.08333°; with Left -10.03
            // and TopCornerLong -20, 9.97 / 0.08333 = 119.64 floors to 119, so Left becomes -20 +
            // 9.9167 = -10.0833.
            double lfGridSize = varAmb.CellSizeMinutes / 60;
            double newLeft = Math.Floor((rectArea.Left - varAmb.TopCornerLong) / lfGridSize) * lfGridSize;
            double newDown = Math.Floor((rectArea.Down - varAmb.BottomCornerLat) / lfGridSize) * lfGridSize;
            double newRight = Math.Ceiling((rectArea.Right - varAmb.TopCornerLong) / lfGridSize) * lfGridSize;
            double newHigh = Math.Ceiling((rectArea.Up - varAmb.BottomCornerLat) / lfGridSize) * lfGridSize;
            rectArea.Left = varAmb.TopCornerLong + newLeft;
            rectArea.Right = varAmb.TopCornerLong + newRight;
            rectArea.Down = varAmb.BottomCornerLat + newDown;
            rectArea.Up = varAmb.BottomCornerLat + newHigh;

            // Cell counts of the snapped rectangle. Math.Round is used instead of a cast, so a
            // width of 23.9999 cells still gives 24. Example: 2° wide with 5' cells gives 2 * 60 /
            // 5 = 24 columns.
            int ancho = (int)Math.Round((rectArea.Width * 60) / varAmb.CellSizeMinutes);
            int alto = (int)Math.Round((rectArea.Height * 60) / varAmb.CellSizeMinutes);

            // Indexed [column, row], with row 0 at the southern edge (Down). NaN marks cells
            // outside the area until they are sampled.
            double[,] datamatrix = new double[ancho, alto];
            //inicializar a NODATAVALUE
            Parallel.For(0, ancho, (x) => {
                for (int y = 0; y < alto; y++)
                {
                    datamatrix[x, y] = Double.NaN;
                }
            });
            //Obtener Ranges
            Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>> ranges = rasteredmap.GetOcuppiedRanges();
            //calcular paso por muestra: la mitad del radio de la celda de la variable ambiental a clipar.
            double step = varAmb.CellSizeMinutes / 120;
            // A local copy of the status, because the parallel lambda cannot use the ref
            // parameter.
            RasterClipExportingStatus exportingStatuslocal = exportingStatus;
            // allnullValues starts true and is cleared as soon as one sampled value is neither
            // NoDataValue nor NaN.
            bool allnullValues = true;
            // GetOcuppiedRanges groups occupied cells by polygon type, then by latitude minute,
            // with each latitude holding runs of longitude minutes from Init to End inclusive.
            // Polygon types are handled one after another, and within each type the latitude rows
            // run in parallel.
            foreach (PolygonType poly in ranges.Keys)
            {
                //Paralelizar por cada rectángulo de cada tipo de poligono
                Parallel.ForEach(ranges[poly].Keys, latitudeMin =>
                {
                    System.Windows.Forms.Application.DoEvents();
                    if (exportingStatuslocal.Canceled) return;
                    // Rows outside the snapped latitude range are skipped whole. Cancel is polled
                    // once per row and again after every longitude minute.
                    double lat = CoordsUtils.LinearMinuteToCoord(latitudeMin, CoordType.Latitude);
                    if (lat >= rectArea.Down && lat <= rectArea.Up)
                    {
                        // Moves the sample half a minute (1/120 of a degree) away from the
                        // coordinate returned for that minute index; longitude gets the same
                        // shift.
                        lat += 1.0 / 120;
                        foreach (ICoordsRange range in ranges[poly][latitudeMin])
                        {
                            for (int longitudeMin = range.Init; longitudeMin <= range.End; longitudeMin++)
                            {
                                double lon = CoordsUtils.LinearMinuteToCoord(longitudeMin, CoordType.Longitude);
                                if (lon >= rectArea.Left && lon <= rectArea.Right)
                                {
                                    //Save Value
                                    lon += 1.0 / 120;
                                    // Example with Left -10.0833 and 5' cells: the minute at -9.5
                                    // is shifted to -9.49167, and (0.59167 * 60) / 5 = 7.1, so it
                                    // falls in column 7. Several minute cells can fall in one
                                    // variable cell.
                                    int localx = (int)Math.Floor(((lon - rectArea.Left)*60)/varAmb.CellSizeMinutes);
                                    int localy = (int)Math.Floor(((lat - rectArea.Down)*60)/varAmb.CellSizeMinutes);
                                    // The bounds test catches minutes on the right or top edge of
                                    // the rectangle, where the shifted point would give an index
                                    // equal to ancho or alto.
                                    if (localx >= 0 && localx < ancho && localy >= 0 && localy < alto)
                                    {
                                        datamatrix[localx, localy] = varAmb.getValueAtCoords(lon, lat);
                                        if (allnullValues && datamatrix[localx, localy]!=varAmb.NoDataValue && !Double.IsNaN(datamatrix[localx, localy])) allnullValues = false;
                                    }
                                }
                                if (exportingStatuslocal.Canceled) return;
                            }
                        }
                    }
                });
            }
            // Parallel polygon clips share one status, so its Step is advanced under a lock on it.
            // This is the one step each clip adds.
            lock (exportingStatus) exportingStatus.Step++;
            if (exportingStatus.Canceled)
                return null;
            if (allnullValues && throwOnAllNullValues)
                throw new Exception("Error: variable " + varAmb.Name + " doesn't contain data in selected area");

            //Createlaye
            string varname = varAmb.Name;
            // With changeName, " Clipped" is appended to the variable's name for the new raster.
            if (changeName) varname += " Clipped";
            // The NaN-filled matrix is stored with the variable's NoDataValue, cell size, type and
            // Z metadata, and with the snapped rectArea as its extent.
            InMemoryRaster result = new InMemoryRaster(varname, varAmb.Type, datamatrix, rectArea, varAmb.CellSizeMinutes, nodatavalue, false, varAmb.ZValueType, varAmb.ZValue);
            return result;
        }
        /// <summary>
        /// Clips a 3D variable layer by layer. Each Z layer goes through the 2D GetClippedVariable
        /// in parallel with a private status, while the caller's status gets MaxSteps =
        /// varAmb.Count and one step per finished layer. A cancel on either status stops the loop
        /// and returns null. Layers are added under lock(result), and null ones are skipped. An
        /// exception from a layer leaves Parallel.ForEach as an AggregateException.
        /// </summary>
        public static Raster3D GetClippedVariableOLD(Raster3D varAmb, RasteredMapSparseMatrix rasteredmap, ref RasterClipExportingStatus exportingStatus, bool throwOnAllNullValues = true, bool changeName = true)
        {
            string varname = varAmb.Name;
            if (changeName) varname += " Clipped";
            Raster3D result = new Raster3D(varname);
            RasterClipExportingStatus localexportingStatus = new RasterClipExportingStatus();
            RasterClipExportingStatus mainexportingStatus = exportingStatus;
            exportingStatus.MaxSteps = varAmb.Count;
            exportingStatus.Step = 0;
            Parallel.ForEach(varAmb.ZValueList, (z, parallelLoopState) =>
            {
                // Iterations that start after Stop() return without clipping their layer.
                if (parallelLoopState.IsStopped) return;
                IRaster2D layer = varAmb[z];
                IRaster2D clippedraster = GetClippedVariable(layer, rasteredmap, ref localexportingStatus, throwOnAllNullValues, changeName);
                mainexportingStatus.Step++;
                if (localexportingStatus.Canceled || mainexportingStatus.Canceled)
                {
                    parallelLoopState.Stop();
                    localexportingStatus.CancelTask();
                    mainexportingStatus.CancelTask();
                }
                else
                {
                    lock (result)
                    {
                        if (clippedraster != null) result.Add(z, clippedraster);
                    }
                }
            });
            if (mainexportingStatus.Canceled)
                return null;
            return result;
        }
        /// <summary>
        /// Samples all Z layers in one pass. The snapped rectangle is computed as in the 2D
        /// overload, and one NaN matrix is made per Z value. Each variable cell is read through
        /// getValuesAtCoords, which fills that cell in every layer's matrix. The layers share
        /// rectArea and name and are put into a new Raster3D in ZValueList order.
        /// </summary>
        public static Raster3D GetClippedVariable(Raster3D varAmb, RasteredMapSparseMatrix rasteredmap, ref RasterClipExportingStatus exportingStatus, bool throwOnAllNullValues = true, bool changeName = true)
        {
            CoordsRectangle rectEnvelope = new CoordsRectangle(-180, 180, 90, -90);
            rectEnvelope = rasteredmap.ZoneInMinuteCells.ToCoordsRectangle();
            rectEnvelope.RoundToDegree();

            double nodatavalue = varAmb.NoDataValue;
            if (!varAmb.IsLoaded())
            {
                try
                {
                    varAmb.LoadVariable(null);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error: File data for variable '" + varAmb.Name + "' cannot be loaded. Error returned: " +
                        ex.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                }
            }
            CoordsRectangle rectArea = new CoordsRectangle(rectEnvelope);
            if (!rectArea.IntersectsWith(varAmb.getBounds()))
                throw new Exception("Error: variable " + varAmb.Name + " doesn't contain data in selected area");
            rectArea.Left = Math.Max(varAmb.TopCornerLong, rectArea.Left);
            rectArea.Right = Math.Min(varAmb.RightCornerLong, rectArea.Right);
            rectArea.Down = Math.Max(varAmb.BottomCornerLat, rectArea.Down);
            rectArea.Up = Math.Min(varAmb.TopCornerLat, rectArea.Up);
            double lfGridSize = varAmb.CellSizeMinutes / 60;
            double newLeft = Math.Floor((rectArea.Left - varAmb.TopCornerLong) / lfGridSize) * lfGridSize;
            double newDown = Math.Floor((rectArea.Down - varAmb.BottomCornerLat) / lfGridSize) * lfGridSize;
            double newRight = Math.Ceiling((rectArea.Right - varAmb.TopCornerLong) / lfGridSize) * lfGridSize;
            double newHigh = Math.Ceiling((rectArea.Up - varAmb.BottomCornerLat) / lfGridSize) * lfGridSize;
            rectArea.Left = varAmb.TopCornerLong + newLeft;
            rectArea.Right = varAmb.TopCornerLong + newRight;
            rectArea.Down = varAmb.BottomCornerLat + newDown;
            rectArea.Up = varAmb.BottomCornerLat + newHigh;

            int ancho = (int)Math.Round((rectArea.Width * 60) / varAmb.CellSizeMinutes);
            int alto = (int)Math.Round((rectArea.Height * 60) / varAmb.CellSizeMinutes);
            List<double[,]> matrixByZ = new List<double[,]>();
            double[,] signalmatrix = new double[ancho, alto];
            //inicializar a NODATAVALUE
            Parallel.For(0, ancho, (x) => {
                for (int y = 0; y < alto; y++)
                {
                    signalmatrix[x, y] = Double.NaN;
                }
            });
            // Each layer's matrix is a copy of the NaN-filled signalmatrix. The copies must be
            // made before signalmatrix is zeroed, or the layers would start at 0 instead of NaN.
            // Array.Copy treats both two-dimensional arrays as one run of ancho * alto elements.
            foreach (double z in varAmb.ZValueList)
            {
                double[,] matrixZ = new double[ancho, alto];
                Array.Copy(signalmatrix, matrixZ, matrixZ.Length);
                matrixByZ.Add(matrixZ);
            }

            // From here on, signalmatrix marks variable cells already sampled (0 = not yet, 1 =
            // done), so later minute cells falling in a sampled cell are skipped instead of read
            // again.
            MatrixUtils.MatrixCalculus.MatrixFillWithValue(signalmatrix, 0);
            //Obtener Ranges
            Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>> ranges = rasteredmap.GetOcuppiedRanges();
            double step = varAmb.CellSizeMinutes / 120;
            RasterClipExportingStatus exportingStatuslocal = exportingStatus;
            bool allnullValues = true;
            foreach (PolygonType poly in ranges.Keys)
            {
                // Unlike the 2D overload, cancel is also checked between polygon types.
                if (exportingStatuslocal.Canceled) break;
                //Paralelizar por cada rectángulo de cada tipo de poligono
                Parallel.ForEach(ranges[poly].Keys, latitudeMin =>
                {
                    System.Windows.Forms.Application.DoEvents();
                    if (exportingStatuslocal.Canceled) return;
                    double lat = CoordsUtils.LinearMinuteToCoord(latitudeMin, CoordType.Latitude);
                    if (lat >= rectArea.Down && lat <= rectArea.Up)
                    {
                        lat += 1.0 / 120;
                        foreach (ICoordsRange range in ranges[poly][latitudeMin])
                        {
                            for (int longitudeMin = range.Init; longitudeMin <= range.End; longitudeMin++)
                            {
                                double lon = CoordsUtils.LinearMinuteToCoord(longitudeMin, CoordType.Longitude);
                                if (lon >= rectArea.Left && lon <= rectArea.Right)
                                {
                                    //Save Value
                                    lon += 1.0 / 120;
                                    int localx = (int)Math.Floor(((lon - rectArea.Left) * 60) / varAmb.CellSizeMinutes);
                                    int localy = (int)Math.Floor(((lat - rectArea.Down) * 60) / varAmb.CellSizeMinutes);
                                    if (localx >= 0 && localx < ancho && localy >= 0 && localy < alto && signalmatrix[localx, localy] == 0)
                                    {
                                        List<double> varvalues = varAmb.getValuesAtCoords(lon, lat);
                                        // varvalues[i] goes to matrixByZ[i]. The final loop pairs
                                        // matrixByZ[i2] with the i2-th entry of ZValueList, so
                                        // both are taken to follow the same order.
                                        for (int i = 0; i < varvalues.Count; i++)
                                        {
                                            matrixByZ[i][localx, localy] = varvalues[i];
                                        }
                                        signalmatrix[localx, localy] = 1;
                                        // The cell counts as data if any layer holds a value that
                                        // is neither NoDataValue nor NaN.
                                        if (allnullValues && varvalues.Any((v) => v != varAmb.NoDataValue && !Double.IsNaN(v))) allnullValues = false;
                                    }
                                }
                                if (exportingStatuslocal.Canceled) return;
                            }
                        }
                    }
                });
            }
            // The parallel 3D loops give each call its own sub-status, so this Step++ runs without
            // a lock.
            exportingStatus.Step++;
            if (exportingStatus.Canceled)
                return null;
            if (allnullValues && throwOnAllNullValues)
                throw new Exception("Error: variable " + varAmb.Name + " doesn't contain data in selected area");

            //Createlaye
            string varname = varAmb.Name;
            if (changeName) varname += " Clipped";
            Raster3D result = new Raster3D(varname);
            int i2 = 0;
            foreach (double z in varAmb.ZValueList)
            {
                // Each layer keeps the Type of varAmb[z] and takes z as its Z value.
                InMemoryRaster iraster = new InMemoryRaster(varname, varAmb[z].Type, matrixByZ[i2], rectArea, varAmb.CellSizeMinutes, nodatavalue, false, varAmb.ZValueType, z);
                result.Add(z, iraster);
                i2++;
            }
            return result;
        }
        /// <summary>
        /// Wraps the variable in a ModifiableRaster and sets every occupied one-minute cell within
        /// the latitude band of the map's rounded envelope to NaN, so the area is removed and the
        /// rest keeps its values. If the envelope misses the variable, the wrapper is returned
        /// untouched. Throws when no non-null value remains and throwOnAllNullValues is set.
        /// Returns null on cancel and advances Step by one.
        /// </summary>
        public static ModifiableRaster GetNMaskedVariable(IRaster2D varAmb, RasteredMapSparseMatrix rasteredmap, ref RasterClipExportingStatus exportingStatus, bool throwOnAllNullValues = true)
        {
            CoordsRectangle rectEnvelope = new CoordsRectangle(-180, 180, 90, -90);
            rectEnvelope = rasteredmap.ZoneInMinuteCells.ToCoordsRectangle();
            rectEnvelope.RoundToDegree();

            double nodatavalue = varAmb.NoDataValue;
            CoordsRectangle rectArea = new CoordsRectangle(rectEnvelope);
            ModifiableRaster result = new ModifiableRaster(varAmb);
            if (!rectArea.IntersectsWith(varAmb.getBounds()))
                return result;
            //Obtener Ranges
            Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>> ranges = rasteredmap.GetOcuppiedRanges();
            //calcular paso por muestra: la mitad del radio de la celda de la variable ambiental a clipar.
            double step = varAmb.CellSizeMinutes / 120;
            RasterClipExportingStatus exportingStatuslocal = exportingStatus;
            foreach (PolygonType poly in ranges.Keys)
            {
                //Paralelizar por cada rectángulo de cada tipo de poligono
                Parallel.ForEach(ranges[poly].Keys, latitudeMin =>
                {
                    System.Windows.Forms.Application.DoEvents();
                    // Only the row latitude is tested against the envelope, which is built from
                    // the same map's zone; longitudes go straight to SetValueAtCoords.
                    double lat = CoordsUtils.LinearMinuteToCoord(latitudeMin, CoordType.Latitude);
                    if (lat >= rectArea.Down && lat <= rectArea.Up)
                    {
                        lat += 1.0 / 120;
                        foreach (ICoordsRange range in ranges[poly][latitudeMin])
                        {
                            for (int longitudeMin = range.Init; longitudeMin <= range.End; longitudeMin++)
                            {
                                double lon = CoordsUtils.LinearMinuteToCoord(longitudeMin, CoordType.Longitude);
                                //Save Value
                                lon += 1.0 / 120;
                                // The half-minute shift matches the sample point used by
                                // GetClippedVariable, so masking and clipping address the same
                                // raster cells.
                                result.SetValueAtCoords(lon, lat, Double.NaN);
                                if (exportingStatuslocal.Canceled) return;
                            }
                        }
                    }
                });
            }
            exportingStatus.Step++;
            if (exportingStatus.Canceled)
                return null;
            // The check runs after the masking, so it tests what is left outside the area.
            if (result.CountNonNullValues() == 0 && throwOnAllNullValues)
                throw new Exception("Error: variable " + result.Name + " doesn't contain data in selected area");
            return result;
        }
        /// <summary>
        /// Masks each Z layer independently with the 2D overload into a new Raster3D of the same
        /// name. Each layer advances Step once, a canceled layer is added as null, and an exception
        /// from a layer ends the loop.
        /// </summary>
        public static Raster3D GetNMaskedVariable(Raster3D varAmb, RasteredMapSparseMatrix rasteredmap, ref RasterClipExportingStatus exportingStatus, bool throwOnAllNullValues = true)
        {
            Raster3D result = new Raster3D(varAmb.Name);
            foreach (double z in varAmb.ZValueList)
            {
                result.Add(z, GetNMaskedVariable(varAmb[z], rasteredmap, ref exportingStatus, throwOnAllNullValues));
            }
            return result;
        }
        /// <summary>
        /// Showprogress dispatcher for building a presence raster from polygons, using the
        /// estimated-progress task.
        /// </summary>
        public static bool GetRasterFromArea(List<ExPolygonF> Area, MapProperties mapproperties, out IRaster2D resultraster, out RasteredMapSparseMatrix rasteredmap, out Dictionary<TorleNo.PolygonType, double> OccupiedAreas, double CellSizeMinutes, double presenceValue
            , bool Showprogress, ref RasterClipExportingStatus exportingStatus, double NODATAVALUE = -9999)
        {
            bool result = true;
            if (!Showprogress)
            {
                result = GetRasterFromArea(Area, mapproperties, out resultraster, out rasteredmap, out OccupiedAreas, CellSizeMinutes, presenceValue, ref exportingStatus, NODATAVALUE);
                return result;
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            Task mytask = RunWaitTask(ref exportingStatus, ref cts);
            try
            {
                result = GetRasterFromArea(Area, mapproperties, out resultraster, out rasteredmap, out OccupiedAreas, CellSizeMinutes, presenceValue, ref exportingStatus, NODATAVALUE);
            }
            finally
            {
                cts.Cancel();
                mytask.Wait(1000);
            }
            return result;
        }
        /// <summary>
        /// Rasterises the polygons and turns the result into a presence raster at CellSizeMinutes.
        /// Step is set to 2 after rasterising, and GetRasterFromRasteredMap adds one, against
        /// MaxSteps 4. Returns false on a cancel before the raster is built. After that point it
        /// returns true even when GetRasterFromRasteredMap returned null because of a late cancel.
        /// </summary>
        public static bool GetRasterFromArea(List<ExPolygonF> Area, MapProperties mapproperties, out IRaster2D resultraster, out RasteredMapSparseMatrix rasteredmap, out Dictionary<TorleNo.PolygonType, double> OccupiedAreas, double CellSizeMinutes, double presenceValue
            , ref RasterClipExportingStatus exportingStatus, double NODATAVALUE = -9999)
        {
            resultraster = null;
            OccupiedAreas = null;
            exportingStatus.Status = "Reading data...";
            exportingStatus.MaxSteps = 4;

            #region Rasterize area
            GDIRasterizer rasterizer = new GDIRasterizer(mapproperties, ref exportingStatus.Cancelraster);
            rasteredmap = null;
            int totalarea = GeometryUtils.TotalVertices(Area);
            exportingStatus.Status = "Rasterizing current map data...";
            // Same choice of rasteriser as in the polygon clip: FAST above 1,000,000 vertices,
            // otherwise RasterizePolygons with FAST as the fallback when it throws.
            if (totalarea > 1000000)
            {
                rasterizer.FASTRasterizePolygons(null, Area, ref rasteredmap, ref OccupiedAreas);
            }
            else
            {
                try
                {
                    rasterizer.RasterizePolygons(null, Area, ref rasteredmap, ref OccupiedAreas);
                }
                catch
                {
                    rasterizer.FASTRasterizePolygons(null, Area, ref rasteredmap, ref OccupiedAreas);
                }
            }
            exportingStatus.Step = 2;
            if (exportingStatus.Canceled)
                return false;
            // Tested after the cancel check, so a canceled rasterisation returns false instead of
            // throwing.
            if (rasteredmap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion

            #region Obtain raster from rasteredmap
            System.Windows.Forms.Application.DoEvents();
            if (exportingStatus.Canceled)
                return false;
            exportingStatus.Status = "Generating raster";
            //ObtainRaster
            resultraster = GetRasterFromRasteredMap(rasteredmap, CellSizeMinutes, presenceValue, ref exportingStatus, NODATAVALUE);
            return true;
            #endregion
        }
        /// <summary>
        /// Short form: absence cells get NaN, and the raster is limited to the map's envelope.
        /// </summary>
        public static IRaster2D GetRasterFromRasteredMap(RasteredMapSparseMatrix rasteredmap, double CellSizeMinutes, double presenceValue,  ref RasterClipExportingStatus exportingStatus, double NODATAVALUE = -9999)
        {
            return GetRasterFromRasteredMap(rasteredmap, CellSizeMinutes, presenceValue, Double.NaN, true, ref exportingStatus, NODATAVALUE);
        }
        /// <summary>
        /// Fills a raster with presenceValue, covering either the whole world or the map's
        /// degree-rounded envelope. It then passes the map's World1x1MinBitMatrix and absenceValue
        /// to GetMaskedVariable and returns that raster under the name "Map". Returns null for a
        /// null or empty map and on cancel, and advances Step by one.
        /// </summary>
        public static IRaster2D GetRasterFromRasteredMap(RasteredMapSparseMatrix rasteredmap, double CellSizeMinutes, double presenceValue, double absenceValue, bool clipToMapBounds, 
            ref RasterClipExportingStatus exportingStatus, double NODATAVALUE = -9999)
        {
            if (rasteredmap == null || rasteredmap.IsEmpty())
                return null;
            // World rectangle, kept as the extent when clipToMapBounds is false.
            CoordsRectangle rectEnvelope = new CoordsRectangle(-180, 180, 90, -90);

            if (clipToMapBounds)
            {
                rectEnvelope = rasteredmap.ZoneInMinuteCells.ToCoordsRectangle();
                rectEnvelope.RoundToDegree();
            }
            CoordsRectangle rectArea = new CoordsRectangle(rectEnvelope);
            double lfGridSize = CellSizeMinutes / 60;
            // Example: the full world with 5' cells gives 360 * 60 / 5 = 4320 columns and 180 * 60
            // / 5 = 2160 rows.
            int ancho = (int)Math.Round((rectArea.Width * 60) / CellSizeMinutes);
            int alto = (int)Math.Round((rectArea.Height * 60) / CellSizeMinutes);
            RasterClipExportingStatus exportingStatuslocal = exportingStatus;
            // Every cell starts at presenceValue, and NODATAVALUE is stored as the raster's
            // no-data marker.
            IRaster2D resultraster1 = new InMemoryRaster("Map","",MatrixUtils.MatrixCalculus.MatrixInitTo<double>(alto,ancho,presenceValue),rectArea,CellSizeMinutes,NODATAVALUE, true, RasterZValueMeaning.Other);
            World1x1MinBitMatrix map = rasteredmap.GetWorldBitMatrix();
            resultraster1 = resultraster1.GetMaskedVariable(map, absenceValue, "Map");
            exportingStatus.Step++;
            if (exportingStatus.Canceled)
                return null;
            return resultraster1;
        }
        /// <summary>
        /// Showprogress dispatcher whose work is done by GetRasterVarsForMap, with the
        /// estimated-progress task when shown.
        /// </summary>
        public static bool GetRasterFromMap(MapMacroOperationList mapa, MapProperties mapproperties, out IRaster2D resultraster, out RasteredMapSparseMatrix rasteredmap, double CellSizeMinutes, double presenceValue
            , bool Showprogress, ref RasterClipExportingStatus exportingStatus, double NODATAVALUE = -9999)
        {
            bool result = true;
            if (!Showprogress)
            {
                result = GetRasterVarsForMap(mapa, mapproperties, out resultraster, out rasteredmap, CellSizeMinutes, presenceValue, ref exportingStatus, NODATAVALUE);
                return result;
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            Task mytask = RunWaitTask( ref exportingStatus, ref cts);
            try
            {
                result = GetRasterVarsForMap(mapa, mapproperties, out resultraster, out rasteredmap, CellSizeMinutes, presenceValue, ref exportingStatus, NODATAVALUE);
            }
            finally
            {
                cts.Cancel();
                mytask.Wait(1000);
            }
            return result;
        }
        /// <summary>
        /// Rasterises a map operation list and builds its presence raster. MaxSteps is 2:
        /// rasterising sets Step to 1, and GetRasterFromRasteredMap adds the second. Returns false
        /// on cancel, and an empty rasterised map throws.
        /// </summary>
        public static bool GetRasterVarsForMap(MapMacroOperationList mapa, MapProperties mapproperties, out IRaster2D resultraster, out RasteredMapSparseMatrix rasteredmap, double CellSizeMinutes, double presenceValue
            , ref RasterClipExportingStatus exportingStatus, double NODATAVALUE = -9999)
        {
            exportingStatus.Status = "Reading data...";
            exportingStatus.MaxSteps = 2;

            #region Create map fileObject and Rasterize
            GDIRasterizer rasterizer = new GDIRasterizer(mapa, mapproperties, ref exportingStatus.Cancelraster);
            rasteredmap = null;
            resultraster = null;
            Dictionary<TorleNo.PolygonType, double> OccupiedAreas = new Dictionary<TorleNo.PolygonType, double>();
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            // The occupied areas from RasterizeMap are kept only in the local dictionary and are
            // not returned to the caller.
            rasterizer.RasterizeMap(null, out rasteredmap, out OccupiedAreas, true, out _);
            if (exportingStatus.Canceled) return false;
            if (rasteredmap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #endregion
            if (exportingStatus.Canceled)
                return false;
            if (rasteredmap.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect presence areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }
            #region Obtain raster from rasteredmap
            System.Windows.Forms.Application.DoEvents();
            if (exportingStatus.Canceled)
                return false;
            exportingStatus.Status = "Generating raster";
            //ObtainRaster
            resultraster = GetRasterFromRasteredMap(rasteredmap, CellSizeMinutes, presenceValue, ref exportingStatus, NODATAVALUE);
            return true;
            #endregion
        }
    }
}
