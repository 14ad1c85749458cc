/*
 * Gathers static raster helpers that sit between environmental-variable storage, rescaling and
 * merging of grids, and the Windows Forms export and selection dialogs. Loading and rescaling run
 * on a background task using Parallel.ForEach, while the UI thread polls the task every 200 ms to
 * update progress and pass on a cancel request through a shared volatile flag. The export entry
 * points run in one order: dialogs for variables, folder and overwrite confirmation, then a
 * clip-and-export call per area or map, whose per-variable stats are prefixed with the area or map
 * name and gathered into one CSV report written to a file name not yet in use. The CSV report
 * helpers build an area header section followed by a per-variable statistics table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using ModestRLib.Geometry;
using System.Drawing;
using System.Threading.Tasks;
using TorleNo;

namespace ModestRLib.Rasters
{
    /// <summary>
    /// Stateless holder of static methods; the only nested state is the private CancelTask flag
    /// object shared between the UI thread and workers in LoadAndReScaleVars.
    /// </summary>
    public class RasterUtils
    {
        public enum EnvVarFileFormat
        {
            CSV,
            ESRIASC
        }

        public enum TagsRasters
        {
            LoadedFromFile
        }

        /// <summary>
        /// Rewrites the matrix in place, one row per parallel iteration, so each thread touches a
        /// distinct row and needs no locking. The test uses ==, so a NaN NoDataValue never matches
        /// anything and leaves the matrix unchanged.
        /// </summary>
        public static void SetNoDataValueToNaN(double[,] matrix, double NoDataValue)
        {
            Parallel.For(0, matrix.GetLength(0), i => { for (int a = 0; a < matrix.GetLength(1); a++) { if (matrix[i, a] == NoDataValue) matrix[i, a] = double.NaN;} });
        }

        /// <summary>
        /// Delegates straight to the environmental data store; the names in the list select which
        /// variables come back.
        /// </summary>
        public static List<IRaster2D> LoadEnvironmentalVariables(MapProperties mapProperties, IEnumerable<string> ListaSeleccionada)
        {
            return ModestREnvDataDB.LoadEnvironmentalVariables(mapProperties, ListaSeleccionada);
        }

        /// <summary>
        /// Any exception while opening the store or reading its variable list is treated as "no
        /// variables", so this returns false rather than throwing. The information message is shown
        /// only when nothing was found and showMessage is true.
        /// </summary>
        public static bool AvailableVarsExist(MapProperties mapProperties, Form ownerForm, bool showMessage)
        {
            bool exist = false;
            try
            {
                ModestREnvDataDB db = new ModestREnvDataDB(mapProperties);
                if (db == null || db.getVariablesList(-1).Count == 0) exist = false; else exist = true;
            }
            catch { exist = false; }

            if (!exist&&showMessage) TorleNo.MessageBoxWF.Show(ownerForm, "Warning: there aren't any environmental data currently integrated in ModestR. Go to Options/Manage Environmental Variables to add new variables.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return exist;
        }
        /// <summary>
        /// Same pattern as AvailableVarsExist, but checks the list of 3D type IDs instead of the
        /// variable list.
        /// </summary>
        public static bool Available3DVarsExist(MapProperties mapProperties, Form ownerForm, bool showMessage)
        {
            bool exist = false;
            try
            {
                ModestREnvDataDB db = new ModestREnvDataDB(mapProperties);
                if (db == null || db.Get3DTypeIDs().Count == 0) exist = false; else exist = true;
            }
            catch { exist = false; }

            if (!exist &&showMessage) TorleNo.MessageBoxWF.Show(ownerForm, "Warning: there aren't any environmental 3D datasets currently integrated in ModestR. Go to Options/Manage Environmental Variables to add new variables.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return exist;
        }

        /// <summary>
        /// Returns the same instance when the cell sizes are equal (the remainder is then zero as
        /// well) and a new rescaled raster otherwise. For example, a 5-minute raster asked for 10
        /// minutes is rescaled and, with no newName, is called the original name plus "R".
        /// </summary>
        public static IRaster2D RescaleVarIfNeeded(IRaster2D v, double newCellSizeMinutes, MatrixUtils.MatrixRescale.MatrixRescaleMode rescaleMode, string newName = null)
        {
            if (v.CellSizeMinutes != newCellSizeMinutes || v.CellSizeMinutes % newCellSizeMinutes != 0)
            {
                if (newName == null) { newName = v.Name + "R"; }
                v = v.Rescale(newCellSizeMinutes, newName, rescaleMode);
            }
            return v;
        }

        /// <summary>
        /// Maps each input raster to its result, which is either the input itself or a rescaled
        /// copy when forceCopy is set or the cell size differs. The same raster appearing twice in
        /// the list makes Add throw inside the parallel loop.
        /// </summary>
        public static Dictionary<IRaster2D, IRaster2D> ReScaleVars(List<IRaster2D> InitialselectedVars, double newCellSizeMinutes, MatrixUtils.MatrixRescale.MatrixRescaleMode rescaleMode, bool forceCopy = false)
        {
            Dictionary<IRaster2D, IRaster2D> scaledVars = new Dictionary<IRaster2D, IRaster2D>();
            // Rescaling runs in parallel, so the dictionary writes are serialized with a lock
            // because Dictionary is not thread safe.
            Parallel.ForEach(InitialselectedVars, currentvar =>
            {
                IRaster2D v = currentvar;
                // The GUID keeps each rescaled name unique even when the same variable is rescaled
                // several times to the same size.
                if (forceCopy || currentvar.CellSizeMinutes != newCellSizeMinutes) v = currentvar.Rescale(newCellSizeMinutes, currentvar.Name + " Rescaled to " + newCellSizeMinutes.ToString() + " " + Guid.NewGuid().ToString(), rescaleMode);
                lock (scaledVars)
                {
                    scaledVars.Add(currentvar, v);
                }

            });
            
            return scaledVars;
        }

        /// <summary>
        /// Loads every unloaded variable and rescales it on a background task while the calling UI
        /// thread pumps messages and updates the progress bar. The result maps each input to its
        /// rescaled or original raster, or is null when the input is empty or the user canceled. A
        /// load or rescale failure is rethrown on the calling thread after the task ends.
        /// </summary>
        public static Dictionary<IRaster2D, IRaster2D> LoadAndReScaleVars(List<IRaster2D> selectedVars, double newCellSizeMinutes, MatrixUtils.MatrixRescale.MatrixRescaleMode rescaleMode, bool forceCopy, bool ShowProgress, bool AllowCancel,out bool Canceled)
        {
            Dictionary<IRaster2D, IRaster2D> loadedVars = new Dictionary<IRaster2D, IRaster2D>();

            Canceled = false;

            if (selectedVars == null || selectedVars.Count == 0) return null;
            // Shared with the workers and advanced only through Interlocked.Increment; it starts
            // at 1, so after n finished variables it reads n + 1.
            int progressindex = 1;
            // Holds the volatile cancel flag that the UI loop sets and that each worker checks
            // before it starts a variable.
            CancelTask CancelTask = new CancelTask();

            string CurrentStatuslocalVar = selectedVars[0].Name;

            // The task returns the exception it collected instead of faulting, so the caller can
            // rethrow it unwrapped rather than as an AggregateException.
            Task<Exception> LoadAndRescaleTask = new Task<Exception>(delegate
            {
                Exception resultExcept = null;
                // Each variable is loaded and rescaled independently. After a cancel request,
                // variables already in progress still finish and only the ones not yet started are
                // skipped.
                Parallel.ForEach(selectedVars, v =>
                {
                    Dictionary<IRaster2D, IRaster2D> res = null;
                    try
                    {
                        // A return inside the ForEach body only ends this item; the loop keeps
                        // visiting the remaining items, which all leave at once here.
                        if (CancelTask.LocalCanceled) return;
                        CurrentStatuslocalVar = v.Name;
                        if (!v.IsLoaded()) 
                        {
                            // Wraps the loader's error in a message naming the variable and
                            // pointing the user to the variable manager.
                            try { v.LoadVariable(null); }
                            catch (Exception ex)
                            {throw new Exception("Error: File data for variable '" + v.Name + "' cannot be loaded. Error returned: " + ex.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");}
                        }
                        // Reuses ReScaleVars on a one-item list so the forceCopy and cell-size
                        // rules stay the same. The result is looked up by the same reference v.
                        res = ReScaleVars(new List<IRaster2D> { v }, newCellSizeMinutes, rescaleMode, forceCopy);
                        // Several workers add at the same time, so the shared dictionary is
                        // locked.
                        lock (loadedVars) { loadedVars.Add(v, res[v]); }
                        System.Threading.Interlocked.Increment(ref progressindex);
                    }
                    catch(Exception ex)
                    {
                        // Each failing item overwrites this shared variable, so when several fail,
                        // only one of their exceptions reaches the caller.
                        resultExcept = ex;
                    }
                    });
                return resultExcept;
            });

            LoadAndRescaleTask.Start();

            // Wait(200) returns false while the task is still running, giving a 200 ms polling
            // cycle. Application.DoEvents keeps the form responsive and lets the wait form's
            // cancel button be clicked.
            while (!LoadAndRescaleTask.Wait(200))
            {
                // Progress stops updating once a cancel has been seen, so the "Canceling" text set
                // below is not overwritten.
                if (ShowProgress&&!Canceled) WaitformThreaded.SetPanelProgressBar("Loading data. Please wait...", selectedVars.Count, progressindex, AllowCancel, AllowCancel);
                if (AllowCancel && ActiveWaitForm.Cancel)
                {
                    Canceled = true;
                    CancelTask.LocalCanceled = true;
                    ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                }
                Application.DoEvents();
            }

            // Errors take priority over cancellation, so a failure is thrown even if the user also
            // canceled.
            if (LoadAndRescaleTask.Result !=null)
            {
                throw LoadAndRescaleTask.Result;
            }

            //At end, if there is Canceled, return null
            if (Canceled) return null;

            return loadedVars;
        }

        /// <summary>
        /// Header overload: pulls the cell size and top-left corner from both ASC headers and
        /// applies the numeric check below.
        /// </summary>
        public static bool CheckCanBeMerged(ESRIASCMatrix.ESRIASCHeader var1, ESRIASCMatrix.ESRIASCHeader var2, out string errMsg)
        {
            return CheckCanBeMerged(var1.CellSizeMinutes, var1.LeftCornerLong, var1.TopCornerLat, var2.CellSizeMinutes, var2.LeftCornerLong, var2.TopCornerLat,out errMsg);
        }

        /// <summary>
        /// Two rasters can be merged only if they share a cell size and their top-left corners are
        /// offset by a whole number of cells in both directions. Longitude and latitude are in
        /// degrees and are multiplied by 60 to compare against cell sizes in minutes.
        /// </summary>
        public static bool CheckCanBeMerged(double var1CellSizeMinutes, double var1LeftCornerLong, double var1TopCornerLat,
            double var2CellSizeMinutes, double var2LeftCornerLong, double var2TopCornerLat, out string errMsg)
        {
            errMsg = "";

            // Exact double comparison, so sizes that differ only by floating-point rounding are
            // rejected.
            if (var1CellSizeMinutes != var2CellSizeMinutes)
            {
                errMsg = "Cannot combine rasters with different cell size";
                return false;
            }

            //Check X
            double DifMinutesLeftCorner = ((var1LeftCornerLong - var2LeftCornerLong) * 60.0);
            double DifMinutesTopCorner = ((var1TopCornerLat - var2TopCornerLat) * 60.0);
            // Rounding the remainder to 5 decimals absorbs floating error from the
            // degree-to-minute conversion. For example, with corners at -10.0 and -9.5 degrees the
            // offset is -30 minutes: with 10-minute cells the remainder is 0 and the rasters fit,
            // with 20-minute cells it is -10 and they are rejected. Both sizes are already known
            // to be equal here.
            if ((Math.Round(DifMinutesLeftCorner % var1CellSizeMinutes, 5) != 0) || Math.Round(DifMinutesTopCorner % var2CellSizeMinutes, 5) != 0)
            {
                errMsg = "Cannot combine rasters with not fitting cell limits";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a new in-memory raster covering the union of all rasters' bounds, with cell
        /// values combined by mergeMode and NaNAction. The type, cell size, NoData value and Z
        /// settings are taken from the first raster. Any raster that fails the merge check aborts
        /// the whole merge with an exception carrying the check's message.
        /// </summary>
        public static IRaster2D MergeRasters(List<IRaster2D> rasterList, string newName, MatrixUtils.MatrixListMerge.MatrixMergeMode mergeMode, MatrixUtils.MatrixListMerge.NaNPresentAction NaNAction)
        {
            if (rasterList == null || rasterList.Count == 0) return null;
            // A single raster is returned as is, not copied, so the caller gets the same instance
            // it passed in.
            if (rasterList.Count == 1) return rasterList[0];

            //Just some testing, all supplied rasters should have the same cell size and coordinates fitting the cell limits
            //Also all variables should be loaded

            string errMsg = "";
            IRaster2D finalRaster = rasterList[0];
            // The first raster is loaded only when needed. The others below are loaded
            // unconditionally after each passes its merge check against the first.
            if (!finalRaster.IsLoaded()) finalRaster.LoadVariable();

            for (int a = 1; a < rasterList.Count; a++)
            {
                if (!finalRaster.CheckCanBeMergedWith(rasterList[a], out errMsg))
                {
                    if (string.IsNullOrWhiteSpace(errMsg)) errMsg = "Unknown error";
                    throw new Exception(errMsg);
                }

                rasterList[a].LoadVariable();
            }

            //finalRaster is loaded with rasterList[0] data, now we have to extend it to include all data from list


            //First we need to create the new Rectangle coords

            CoordsRectangle finalHabitat = new CoordsRectangle(0,0,0,0);
            // The union rectangle takes the highest top, the rightmost right, the lowest bottom
            // and the leftmost left across all rasters, then has ApplyConstraints applied.
            finalHabitat.Up = rasterList.Max(r => r.TopCornerLat);
            finalHabitat.Right = rasterList.Max(r => r.RightCornerLong);
            finalHabitat.Down = rasterList.Min(r => r.BottomCornerLat);
            finalHabitat.Left = rasterList.Min(r => r.LeftCornerLong);
            finalHabitat.ApplyConstraints();

            //Then the list with absolute positions for each variable on the final matrix
            MatrixUtils.MatrixListMerge.MatrixMergeParams mergeParams = new MatrixUtils.MatrixListMerge.MatrixMergeParams();
            mergeParams.ActionForNaN = NaNAction;
            mergeParams.MergeMode = mergeMode;

            //First we check the bottom left corner, we will need it later..
            double baseLeft = rasterList[0].LeftCornerLong;
            double baseBottom = rasterList[0].BottomCornerLat;

            for (int a = 0; a < rasterList.Count; a++)
            {
                MatrixUtils.MatrixListMerge.MatrixParam param = new MatrixUtils.MatrixListMerge.MatrixParam();
                param.Matrix = rasterList[a].GetDataMatrixCopy();
                // Converts the corner difference from degrees to minutes and divides by cell size
                // to get whole cells. For example, a raster starting 1 degree east of the base
                // with 30-minute cells gives (1 × 60) / 30 = 2 columns. Ceiling turns
                // near-integers just below a whole number upward.
                int XtoCenter = (int)(Math.Ceiling((((rasterList[a].LeftCornerLong) - baseLeft) * 60.0) / rasterList[a].CellSizeMinutes));
                int YtoCenter = (int)(Math.Ceiling((rasterList[a].BottomCornerLat - baseBottom) * 60.0 / rasterList[a].CellSizeMinutes));
                // The Point is built with the latitude-based offset in its X slot and the
                // longitude-based offset in its Y slot, matching the (row, column) order
                // MergeMatrices receives.
                param.MatrixLeftTopCorner = new Point(YtoCenter, XtoCenter);
                mergeParams.MatrixList.Add(param);
            }

            // A copy of each data matrix goes into the merge, so the source rasters' data are not
            // altered by it.
            double[,] mergedData = MatrixUtils.MatrixListMerge.MergeMatrices(mergeParams);

            //Now we use the merged matrix to clone finalRaster
            InMemoryRaster newMergedRaster = new InMemoryRaster(newName, finalRaster.Type, mergedData, finalHabitat, finalRaster.CellSizeMinutes,
                finalRaster.NoDataValue, true, finalRaster.ZValueType, finalRaster.ZValue);
            
            return newMergedRaster;
        }

        /// <summary>
        /// Clips the selected variables to the polygons, writes them under the output path, and
        /// returns how many were clipped correctly, or 0 on cancel or on most errors. The stats
        /// report comes back through report only when at least one variable was clipped and
        /// building the report did not throw; otherwise it stays null.
        /// </summary>
        public static int ExportListVarsClippedToPolys(Form owner, List<IRaster2D> variablesSeleccionadas, List<ModestRLib.Geometry.ExPolygonF> PolygonList, string OutputFolderOrFile, MapProperties worldMapProperties,
            string fileprefix, string fieldSeparator, string decimalSeparator, out List<string> report, ref RasterClipExportingStatus exportingStatus)
        {
            report = null;
            // No polygons means nothing to clip: returns 0 with a null report and does not call
            // the clipper.
            if (PolygonList == null || PolygonList.Count == 0) return 0;

            EnvVarClipResult stat;
            try
            {
                    stat = RasterClipping.ExportEnvironmentalVarsForArea(variablesSeleccionadas, PolygonList, worldMapProperties, OutputFolderOrFile, fileprefix, true, ref exportingStatus);
                    //Now we need to make the report if there isn't a cancel
                    if (stat.CorrectlyClippedVarsFrom(variablesSeleccionadas) > 0)
                    {
                        try
                        {
                            report = getClippedVarListStatsCSVReport(stat, fieldSeparator, decimalSeparator);
                        }
                        catch{ }
                    }
                // After a cancel the count is reported as 0 even though a report may already have
                // been built.
                if(!exportingStatus.Canceled)
                {
                    return stat.CorrectlyClippedVarsFrom(variablesSeleccionadas);
                }
                return 0;
               
            }
            catch(PathTooLongException)
            {
                // A path that is too long is passed on so the caller can show its message. Every
                // other exception becomes a silent 0.
                throw;
            }
            catch (Exception)
            {
                return 0;
            }
            
        }

        /// <summary>
        /// Lets the user pick variables, a target folder and confirm overwriting, then clips those
        /// variables to each selection in TemplateList and saves one combined CSV report. Returning
        /// early from any dialog ends the method with nothing written.
        /// </summary>
        public static void ExportEnvDataForAreas(Form owner, VisualUserSelectionList TemplateList, MapProperties worldMapProperties, string fieldSeparator, string decimalSeparator, string fileprefix)
        {
            // Created outside the try blocks so the chosen SelectedPath is still readable after
            // the dialog section ends.
            FolderBrowserDialog FilesaveDialog = new FolderBrowserDialog();
            List<IRaster2D> selectedVars=null;
            string directory;
            try
            {
                // Nothing is asked of the user when there are no selections or none of them holds
                // polygons.
                if (TemplateList == null || TemplateList.Count == 0 || TemplateList.PolygonCount == 0)
                {
                    return;
                }
                SelectEnvVarsDBForm selDBForm = new SelectEnvVarsDBForm(worldMapProperties, false);
                selDBForm.ShowSaveAsDefault = false;
                selDBForm.CheckBoxesOnTypes = true;
                selDBForm.Title = "Select environmental variables";

                if (DialogControlerWF.ShowDialogWF(selDBForm, owner) != DialogResult.OK) return;
                selectedVars = selDBForm.GetSelectedVars();

                if (selectedVars == null || selectedVars.Count == 0) return;

                FilesaveDialog.Description = "Select a folder to save all data files ";
                if (DialogControlerWF.ShowDialogWF(FilesaveDialog) != DialogResult.OK) return;

                if (MessageBoxWF.Show(owner, "Clipped raster files will be named with the prefix '" + fileprefix + "'" + Environment.NewLine + 
                    "Existing data files in the selected folder with same names will be OVERWRITTEN. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return;
            }
            finally
            {
                // Runs on every exit from the dialog phase, including the early returns, so no
                // wait form stays open while the export starts.
                ActiveWaitForm.CloseWaitForm(owner);
            }

            directory = FilesaveDialog.SelectedPath;

            try
            {
                WaitformDoubleBar.ShowWaitForm("Exporting data", "Exporting variables. Please wait...", owner, false, false);
                owner.Cursor = Cursors.WaitCursor;
                RasterClipExportingStatus exportStatus = new RasterClipExportingStatus();
                List<string> fullReport = new List<string>();
                
                int totalExported = 0;
                int totalPossible=0;

                // total is the number of selections, and the progress call receives the index
                // before it is incremented, so the bar shows 0 to total - 1.
                int total = TemplateList.Count;
                int currentIndex = 0;
                foreach (VisualUserSelection currentTempl in TemplateList)
                {
                    WaitformDoubleBar.SetMainProgressBar("Exporting variables for " + currentTempl.SelectionName + ". Please wait...", total, currentIndex, true, true);
                    currentIndex++;

                    List<ExPolygonF> templList = currentTempl.GetPolySelectionList();
                    // Selections without polygons are skipped and do not count toward
                    // totalPossible, so they cannot turn a full export into a partial one.
                    if(templList == null||templList.Count == 0)
                    {
                        continue;
                    }

                    // totalPossible is the number of selections with polygons times the number of
                    // variables, used below to tell a complete export from a partial one.
                    totalPossible += selectedVars.Count;

                    List<string> report;
                    // Each selection's files get the shared prefix plus "_" and the selection
                    // name, so different selections do not overwrite each other.
                    int exported = ExportListVarsClippedToPolys(owner, selectedVars, templList, directory, worldMapProperties, fileprefix + "_" + currentTempl.SelectionName, 
                        fieldSeparator, decimalSeparator, out report, ref exportStatus);
                    totalExported += exported;

                    if (!exportStatus.Canceled && report != null)
                    {
                        // The selection name is CSV-encoded and added as a first column to every
                        // report line, and a blank line separates selections in the combined
                        // report.
                        string csvname = CSVUtils.DataToCSV(new object[] { currentTempl.SelectionName }, fieldSeparator, decimalSeparator);
                        report = report.Select(l => (csvname + fieldSeparator + l)).ToList();
                        fullReport.AddRange(report);
                        fullReport.Add("");
                    }
                    // exportStatus is passed by reference into every call, so a cancel inside any
                    // selection ends the loop.
                    if(exportStatus.Canceled)
                    {
                        break;
                    }
                }

                // If a report with the chosen name already exists, a different, unused file name
                // is found, so earlier reports are kept.
                if (!exportStatus.Canceled && totalExported > 0)
                {
                    //Report is saved in all cases
                    string pathAndReport = System.IO.Path.Combine(directory, fileprefix + "_report.CSV");
                    pathAndReport = Utils.FindNoExistingFileWithName(pathAndReport);
                    Utils.WriteToTextFile(pathAndReport, fullReport);

                    WaitformDoubleBar.CloseWaitForm(owner);
                    // Full success and partial success get different messages, and both offer to
                    // open the saved report. After a cancel, no report is written and no message
                    // is shown.
                    if (totalExported == totalPossible)
                        MessageBoxFileSavedOptionOpen.Show("Information", "Selected variables clipped have been exported and a report has been saved",
                            pathAndReport, owner, false, true);
                    else
                        if (totalExported > 0)
                        MessageBoxFileSavedOptionOpen.Show("Information", "Some variables have not been exported because they don't contain data on the selected area. A report has been saved",
                            pathAndReport, owner, false, true);
                }
                else if (!exportStatus.Canceled && totalExported == 0)
                {
                    //No variables
                    WaitformDoubleBar.CloseWaitForm(owner);
                    // Zero exported variables, with no cancel, shows an error and writes no report
                    // file.
                    MessageBoxWF.Show(owner, "No data have been exported. This is usually  because selected variables don't contain data on the selected area. " +
                        " Or because an unexpected error ocurred while exporting data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            catch (Exception ex)
            {
                //Mostrar mensaje de error
                MessageBoxWF.Show(owner, "An error ocurred while exporting data. Error:" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Closes the wait form and restores the cursor however the export ends, even
                // though the success paths have already closed it.
                WaitformDoubleBar.CloseWaitForm(owner);
                owner.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Clips a single raster to the given polygons after the user picks a folder and confirms
        /// overwriting, then saves its stats report named after the raster.
        /// </summary>
        public static void ExportClippedRasterForPolys(Form owner, IRaster2D rasterToClip, List<ModestRLib.Geometry.ExPolygonF> polyList, MapProperties worldMapProperties, string fieldSeparator, string decimalSeparator)
        {
            FolderBrowserDialog FilesaveDialog = new FolderBrowserDialog();
            // Renames the passed raster itself to a file-safe name without extension. The new name
            // also serves as the file prefix in the confirmation text and the report name, and the
            // caller sees the change.
            rasterToClip.Name = StringUtils.ConvertToValidFilename(Path.GetFileNameWithoutExtension(rasterToClip.Name));
            
            if(string.IsNullOrWhiteSpace(rasterToClip.Name))
            {
                // Sanitizing can leave an empty name, so a fixed fallback keeps the output names
                // non-empty.
                rasterToClip.Name = "envVar";
            }

            try
            {
                if (polyList == null || polyList.Count == 0|| rasterToClip == null)
                {
                    return;
                }
                
                FilesaveDialog.Description = "Select a folder to save all data files ";
                if (DialogControlerWF.ShowDialogWF(FilesaveDialog) != DialogResult.OK) return;

                if (MessageBoxWF.Show(owner, "Clipped raster file will be named with the prefix '" + rasterToClip.Name+ "'" + Environment.NewLine +
                    "Existing data files in the selected folder with same name will be OVERWRITTEN. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return;
            }
            finally
            {
                // Closes any wait form on every exit from the dialog phase, including the early
                // returns.
                ActiveWaitForm.CloseWaitForm(owner);
            }

            string directory = FilesaveDialog.SelectedPath;
            int VariablesExported = 0;

            try
            {
                WaitformDoubleBar.ShowWaitForm("Exporting data", "Exporting variable. Please wait...", owner, false, false);
                owner.Cursor = Cursors.WaitCursor;
                RasterClipExportingStatus exportStatus = new RasterClipExportingStatus();
                
                List<string> report=new List<string>();
                List<IRaster2D> rasterInList = new List<IRaster2D>();
                rasterInList.Add(rasterToClip);
                // The file prefix is empty here, so the exported file names come only from the
                // clipping routine, while the report uses the raster name.
                VariablesExported = ExportListVarsClippedToPolys(owner, rasterInList, polyList, directory, worldMapProperties, "", fieldSeparator, decimalSeparator,out report, ref exportStatus);
                // On cancel the method returns without writing a report or showing a message. The
                // finally block still closes the wait form and resets the cursor.
                if(exportStatus.Canceled)
                {
                    return;
                }
                if (!exportStatus.Canceled && VariablesExported > 0)
                {
                    //Report is saved in all cases
                    string pathAndReport = System.IO.Path.Combine(directory, rasterToClip.Name + "_report.CSV");
                    pathAndReport = Utils.FindNoExistingFileWithName(pathAndReport);
                    // The report list is replaced by the out value, which can be null if the
                    // report could not be built.
                    Utils.WriteToTextFile(pathAndReport, report);

                    WaitformDoubleBar.CloseWaitForm(owner);
                    MessageBoxFileSavedOptionOpen.Show("Information", "Selected variables clipped have been exported and a report has been saved",
                        pathAndReport, owner, false, true);
                }
                else if (!exportStatus.Canceled && VariablesExported == 0)
                {
                    //No variables
                    WaitformDoubleBar.CloseWaitForm(owner);
                    MessageBoxWF.Show(owner, "No data have been exported. This is usually  because selected variables don't contain data on the selected area. " +
                        " Or because an unexpected error ocurred while exporting data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            catch (Exception ex)
            {
                //Mostrar mensaje de error
                MessageBoxWF.Show(owner, "An error ocurred while exporting data. Error:" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                WaitformDoubleBar.CloseWaitForm(owner);
                owner.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Wraps the single map in a list and runs the same flow as for several maps; with one map,
        /// the file prefix is not extended by the map name.
        /// </summary>
        public static void ExportEnvDataForMap(Form owner, MapMacroOperationList Map, MapProperties worldMapProperties, 
            string fieldSeparator, string decimalSeparator, string fileprefix)
        {
            List<MapMacroOperationList> maps = new List<MapMacroOperationList>();
            maps.Add(Map);

            ExportEnvDataForMaps(owner, maps, worldMapProperties, 
            fieldSeparator, decimalSeparator, fileprefix);
        }

        /// <summary>
        /// Turns each customizable map into a MapMacroOperationList with a taxonomy that is never
        /// null and a species name that falls back to the map's own Name, so every map gets a
        /// readable label in file names and the report.
        /// </summary>
        public static void ExportEnvDataForMaps(Form owner, CustomizableMapMacroOpCollection MapList, MapProperties worldMapProperties,
            string fieldSeparator, string decimalSeparator, string fileprefix)
        {
            List<MapMacroOperationList> maps = new List<MapMacroOperationList>();
            foreach(CustomizableMapMacroOpList mp in MapList)
            {
                MapMacroOperationList m = mp;
                // When the map has no taxonomy, a new empty Taxonomia object is set on m.
                if (mp.MapTaxonomy!= null) m.MapTaxonomy = mp.MapTaxonomy; else m.MapTaxonomy = new Taxonomia();
                if (string.IsNullOrWhiteSpace(m.MapTaxonomy.Especie)) m.MapTaxonomy.Especie = mp.Name;
                maps.Add(m);
                }

            ExportEnvDataForMaps(owner, maps, worldMapProperties,
            fieldSeparator, decimalSeparator, fileprefix);
        }

        /// <summary>
        /// Core multi-map export: after the variable, folder and overwrite dialogs, each map with
        /// selection data or samples is clipped in turn and its report lines are gathered into one
        /// CSV report saved in the chosen folder.
        /// </summary>
        public static void ExportEnvDataForMaps(Form owner, List<MapMacroOperationList> MapList, MapProperties worldMapProperties,
            string fieldSeparator, string decimalSeparator, string fileprefix)
        {
            FolderBrowserDialog FilesaveDialog = new FolderBrowserDialog();
            List<IRaster2D> selectedVars = null;
            string directory;
            try
            {
                if (MapList == null || MapList.Count == 0)
                {
                    return;
                }
                SelectEnvVarsDBForm selDBForm = new SelectEnvVarsDBForm(worldMapProperties, false);
                selDBForm.ShowSaveAsDefault = false;
                selDBForm.CheckBoxesOnTypes = true;
                selDBForm.Title = "Select environmental variables";

                if (DialogControlerWF.ShowDialogWF(selDBForm, owner) != DialogResult.OK) return;
                selectedVars = selDBForm.GetSelectedVars();

                if (selectedVars == null || selectedVars.Count == 0) return;

                FilesaveDialog.Description = "Select a folder to save all data files ";
                if (DialogControlerWF.ShowDialogWF(FilesaveDialog) != DialogResult.OK) return;

                if (MessageBoxWF.Show(owner, "Clipped raster files will be named with the prefix '" + fileprefix + "'" + Environment.NewLine +
                    "Existing data files in the selected folder with same names will be OVERWRITTEN. Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return;
            }
            finally
            {
                // Runs on every exit from the dialog phase, including all early returns.
                ActiveWaitForm.CloseWaitForm(owner);
            }

            directory = FilesaveDialog.SelectedPath;

            try
            {
                WaitformDoubleBar.ShowWaitForm("Exporting data", "Exporting variables. Please wait...", owner, false, false);
                owner.Cursor = Cursors.WaitCursor;
                RasterClipExportingStatus exportStatus = new RasterClipExportingStatus();
                List<string> fullReport = new List<string>();

                int totalExported = 0;
                int totalPossible = 0;

                // The counter is incremented before the progress call, so the bar goes from 1 to
                // MapList.Count and never reaches total, which is one higher.
                int total = MapList.Count+1;
                int currentIndex = 0;
                foreach (MapMacroOperationList currentMap in MapList)
                {
                    currentIndex++;

                    // Maps without a species name are labelled by their 1-based position, for
                    // example the third one becomes "Species_3".
                    string currentMapName = "Species_" + currentIndex;
                    if (currentMap.MapTaxonomy != null && !string.IsNullOrWhiteSpace(currentMap.MapTaxonomy.Especie))
                    {
                        currentMapName = currentMap.MapTaxonomy.Especie;
                    }

                    WaitformDoubleBar.SetMainProgressBar("Exporting variables for " + currentMapName + ". Please wait...", total, currentIndex, true, true);

                    // Maps with neither selection data nor samples are skipped and, like skipped
                    // templates, are not counted in totalPossible.
                    if (currentMap == null || (!currentMap.ContainsSelectionData() && !currentMap.ContainsSamples(true)))
                    {
                        continue;
                    }

                    totalPossible += selectedVars.Count;

                    List<string> report;

                    // The map name goes into the file prefix only when several maps are exported,
                    // so single-map exports keep the plain prefix.
                    string prefix = MapList.Count > 1 ? fileprefix + "_" + currentMapName : fileprefix;

                    int exported = ExportListVarsClippedToMap(owner, selectedVars, currentMap, directory, worldMapProperties, prefix,
                        fieldSeparator, decimalSeparator, out report, ref exportStatus);
                    totalExported += exported;

                    if (!exportStatus.Canceled && report != null)
                    {
                        // Each report line gets the map name as an extra first column, and a blank
                        // line closes each map's block.
                        string csvname = CSVUtils.DataToCSV(new object[] { currentMapName }, fieldSeparator, decimalSeparator);
                        report = report.Select(l => (csvname + fieldSeparator + l)).ToList();
                        fullReport.AddRange(report);
                        fullReport.Add("");
                    }
                    if (exportStatus.Canceled)
                    {
                        break;
                    }
                }

                if (!exportStatus.Canceled && totalExported > 0)
                {
                    //Report is saved in all cases
                    string pathAndReport = System.IO.Path.Combine(directory, fileprefix + "_report.CSV");
                    pathAndReport = Utils.FindNoExistingFileWithName(pathAndReport);
                    Utils.WriteToTextFile(pathAndReport, fullReport);

                    WaitformDoubleBar.CloseWaitForm(owner);
                    // Equal counts mean every variable was exported for every non-skipped map; a
                    // lower nonzero count switches to the partial-export message.
                    if (totalExported == totalPossible)
                        MessageBoxFileSavedOptionOpen.Show("Information", "Selected variables clipped and a report have been exported to seleted folder",
                            pathAndReport, owner, false, true);
                    else
                        if (totalExported > 0)
                        MessageBoxFileSavedOptionOpen.Show("Information", "Some variables have not been exported because they don't contain data on the selected area. A report has been saved",
                            pathAndReport, owner, false, true);
                }
                else if (!exportStatus.Canceled && totalExported == 0)
                {
                    //No variables
                    WaitformDoubleBar.CloseWaitForm(owner);
                    MessageBoxWF.Show(owner, "No data have been exported. This is usually  because selected variables don't contain data on the selected area. " +
                        " Or because an unexpected error ocurred while exporting data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            catch (Exception ex)
            {
                //Mostrar mensaje de error
                MessageBoxWF.Show(owner, "An error ocurred while exporting data. Error:" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Always undoes the wait form and cursor changes, even after a caught error or a
                // cancel.
                WaitformDoubleBar.CloseWaitForm(owner);
                owner.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Map counterpart of ExportListVarsClippedToPolys: returns the number of correctly clipped
        /// variables, or 0 for an empty map, a cancel or any exception. report is filled only when
        /// something was clipped and the report builder did not throw.
        /// </summary>
        public static int ExportListVarsClippedToMap(Form owner, List<IRaster2D> variablesSeleccionadas, MapMacroOperationList map, 
            string OutputFolderOrFile, MapProperties worldMapProperties,
            string fileprefix, string fieldSeparator, string decimalSeparator, out List<string> report, ref RasterClipExportingStatus exportingStatus)
        {
            report = null;
            // A map needs samples or selection data to clip against; otherwise nothing is
            // attempted.
            if (map == null || (!map.ContainsSamples(true)&&!map.ContainsSelectionData())) return 0;

            EnvVarClipResult stat;
            try
            {
                stat = RasterClipping.ExportEnvironmentalVarsForMap(variablesSeleccionadas, map, worldMapProperties, OutputFolderOrFile, fileprefix, 
                    true, ref exportingStatus);
                //Now we need to make the report if there isn't a cancel
                if (stat.CorrectlyClippedVarsFrom(variablesSeleccionadas) > 0)
                {
                    try
                    {
                        report = getClippedVarListStatsCSVReport(stat, fieldSeparator, decimalSeparator);
                    }
                    catch { }
                }
                if (!exportingStatus.Canceled)
                {
                    return stat.CorrectlyClippedVarsFrom(variablesSeleccionadas);
                }
                return 0;

            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// Holder for the cancel flag. volatile makes a write from the UI thread visible to worker
        /// threads that read it without locking.
        /// </summary>
        private class CancelTask
        {
            public volatile bool LocalCanceled = false;
        }

        /// <summary>
        /// Collects summary stats per raster in enumeration order. A raster whose getStats throws
        /// is recorded with a null entry instead of failing the whole list, and the same raster
        /// given twice makes Add throw.
        /// </summary>
        public static Dictionary<IRaster2D, MathUtils.StatsSummaryRecord> getVarListStats(IEnumerable<IRaster2D> varList)
        {
            Dictionary<IRaster2D, MathUtils.StatsSummaryRecord> Stats = new Dictionary<IRaster2D, MathUtils.StatsSummaryRecord>();

            //Fill the list with stats for each variable
            foreach (var v in varList)
            {
                try
                {
                    MathUtils.StatsSummaryRecord newRec = v.getStats();
                    Stats.Add(v, newRec);
                }
                catch
                {
                    Stats.Add(v, null);
                }
            }
            return Stats;

        }

        /// <summary>
        /// Builds a CSV table with a header line and one line per raster. Rasters without stats
        /// produce a line holding only their name, and quartiles, when present, are added as extra
        /// columns after the seven base fields.
        /// </summary>
        public static List<string> getVarListStatsCSVReport(IEnumerable<IRaster2D> varList, string fieldSeparator, string decimalSeparator)
        {
            // The lookups below use the same raster references as keys, so varList must give the
            // same instances each time it is enumerated.
            Dictionary<IRaster2D, MathUtils.StatsSummaryRecord> Stats = getVarListStats(varList);

            List<string> CSVList = new List<string>();
            CSVList.Add(CSVUtils.DataToCSV(new object[]{"Variable", "Num.Values",  "Min", "Max", "Mean", "Std", "Sum", 
                "Quartile.1","Quartile.2","Quartile.3"}, fieldSeparator, decimalSeparator,2));
             
            foreach (IRaster2D v in varList)
            {

                if (Stats[v] != null)
                {
                    string valuestr = CSVUtils.DataToCSV(new object[] { v.Name, Stats[v].NumValores, Stats[v].Minimo, Stats[v].Maximo,
                    Stats[v].Media,  Stats[v].DesvEst, Stats[v].SumaValores }, fieldSeparator, decimalSeparator, 5);

                    if(Stats[v].Cuartiles!=null)
                    {
                        for(int a=0;a<Stats[v].Cuartiles.Length;a++)
                        {
                            // Each quartile is encoded on its own and joined with fieldSeparator,
                            // so the number of trailing columns follows the length of Cuartiles.
                            valuestr += fieldSeparator + CSVUtils.DataToCSV(new object[] { Stats[v].Cuartiles[a]},
                                    fieldSeparator, decimalSeparator,5);
                        }
                    }
                    CSVList.Add(valuestr);
                }    else
                {
                    CSVList.Add(CSVUtils.DataToCSV(new object[]{ v.Name}, fieldSeparator, decimalSeparator,2));
                }
            }
            return CSVList;
        }

        /// <summary>
        /// Builds the clip report: a header line and a value line for the total area and each
        /// selection polygon type's area, then a blank line, then the statistics table of the
        /// clipped rasters. Empty or null results give an empty list.
        /// </summary>
        public static List<string> getClippedVarListStatsCSVReport(EnvVarClipResult clippedVarResults, string fieldSeparator, string decimalSeparator)
        {
            if (clippedVarResults == null || clippedVarResults.ClippedVarsDict.Count==0)
            {
                return new List<string>();
            }

            List<string> CSVList = new List<string>();

            string firstLine = "Total.Area";
            // A custom NumberFormatInfo applies the user's decimal separator to the area values,
            // independent of the current culture.
            System.Globalization.NumberFormatInfo nf = new System.Globalization.NumberFormatInfo();
            nf.NumberDecimalSeparator=decimalSeparator;

            List<PolygonType> PolytypesUsed = PolygonTypeUtils.GetSelectionPolyTypes().ToList();
            foreach(PolygonType pType in PolytypesUsed)
            {
                // Column names come from each type's habitat name, with spaces replaced by dots
                // and ".Area" appended.
                firstLine += fieldSeparator + CSVUtils.DataToCSV(new object[] { PolygonTypeUtils.GetHabitatNameForSelectionType(pType).Replace(" ", ".") + ".Area" }, fieldSeparator, nf,2) ;
            }

            CSVList.Add(firstLine);

            string secondLine = "";
            // The total adds every entry in occupiedAreas, including types not listed as selection
            // types. For example, areas of 2.5 and 1 with "," as decimal separator and ";" as
            // field separator begin the line with "3,5;2,5;1".
            double totalArea = clippedVarResults.occupiedAreas != null ? clippedVarResults.occupiedAreas.Values.Sum() : 0;
            secondLine = totalArea.ToString(nf);
            foreach (PolygonType pType in PolytypesUsed)
            {
                if( clippedVarResults.occupiedAreas != null && clippedVarResults.occupiedAreas.ContainsKey(pType))
                { 
                    secondLine += fieldSeparator + (clippedVarResults.occupiedAreas[pType]).ToString(nf);
                }
                else
                {
                    // Types with no recorded area are written as a literal "0" so the value line
                    // keeps the same column count as the header.
                    secondLine += fieldSeparator + "0";
                }
            }

            CSVList.Add(secondLine);
            CSVList.Add("");

            // The stats table uses the clipped rasters (the dictionary values), not the original
            // variables, so the figures describe only the clipped area.
            CSVList.AddRange(getVarListStatsCSVReport(clippedVarResults.ClippedVarsDict.Values, fieldSeparator, decimalSeparator));

            return CSVList;
        }
        /// <summary>
        /// Lets the user choose which environmental variables are shown at the mouse position,
        /// optionally saves the choice as default, then updates the form's variable list by name:
        /// unselected variables are removed and newly selected ones are loaded and added.
        /// </summary>
        public static void ShowEnvironmentalVariablesAtMouseOption(ModestRGISMainForm modestRGISMainForm, MapProperties worldMapProperties)
        {
            try
            {
                WaitformThreaded.ShowWaitForm("Loading data", "Loading data. Please wait....", modestRGISMainForm.getForm(), false,false);
                // Returning here still runs the outer finally, which closes the wait form opened
                // just above.
                if (!RasterUtils.AvailableVarsExist(worldMapProperties, modestRGISMainForm.getForm(), true)) return;
                WaitformThreaded.CloseWaitForm(modestRGISMainForm.getForm());
                SelectEnvVarsDBForm selDBForm = new SelectEnvVarsDBForm(worldMapProperties, false);
                // Pre-checks the variables already shown so the dialog opens with the current
                // choice.
                selDBForm.SetSelectedVars(modestRGISMainForm.VariablesMedioAmbientalesEnCursor);

                selDBForm.Title = "Select environmental variables";

                if (DialogControlerWF.ShowDialogWF(selDBForm, modestRGISMainForm.getForm()) != DialogResult.OK) return;

                List<IRaster2D> selectedVars = selDBForm.GetSelectedVars();
                List<IRaster2D> variablesNOSeleccionadas = selDBForm.GetNotSelectedVars();

                if (selDBForm.SaveAsDefault)
                {
                    List<string> nombresVarsSeleccionadas =
                        selectedVars.Select(op => op.Name).ToList();
                    // Only names are stored as defaults, and only when the default options object
                    // is a MapMakerDefaultOpts; SaveDefaults is called either way.
                    if(modestRGISMainForm.getDefaultOptions() is MapMakerDefaultOpts) (modestRGISMainForm.getDefaultOptions() as MapMakerDefaultOpts).EnvironmentalVariables = nombresVarsSeleccionadas;
                    modestRGISMainForm.SaveDefaults();
                }
                try
                {
                    // The main form is blocked during loading and re-enabled in the inner finally,
                    // including on the early returns below.
                    modestRGISMainForm.EnableDisableAndBlock(false);
                    WaitformThreaded.ShowWaitForm("Loading data", "Loading variables. Please wait...", modestRGISMainForm.getForm(), false, false);
                    modestRGISMainForm.getForm().Cursor = Cursors.WaitCursor;
                    if (modestRGISMainForm.VariablesMedioAmbientalesEnCursor == null)
                    {
                        modestRGISMainForm.VariablesMedioAmbientalesEnCursor = new List<IRaster2D>();
                    }
                    else
                    {
                        // Removal matches by Name, not by reference, so a different instance of
                        // the same variable is removed too.
                        if (variablesNOSeleccionadas != null)
                        {
                            //Remove those variables not selected
                            modestRGISMainForm.VariablesMedioAmbientalesEnCursor.RemoveAll(
                                v => variablesNOSeleccionadas.Exists(t => t.Name == v.Name));
                        }
                    }

                    // With nothing selected, the list ends up holding only the variables that were
                    // not removed, or empty if it was just created.
                    if (selectedVars == null || selectedVars.Count == 0)
                    {
                        return;
                    }

                    foreach (IRaster2D v in selectedVars)
                        try
                        {
                            // Skips variables already present by name, so re-selecting a shown
                            // variable does not load or add it again.
                            if (!modestRGISMainForm.VariablesMedioAmbientalesEnCursor.Exists(t => t.Name == v.Name))
                            {
                                if (!v.IsLoaded())
                                {
                                    try { v.LoadVariable(null); }
                                    catch (Exception ex)
                                    {
                                        MessageBoxWF.Show(modestRGISMainForm.getForm(),
                                        "Error: File data for variable '" + v.Name + "' cannot be loaded. Error returned: " + ex.Message
                                        + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        // A load failure ends the whole method: variables already
                                        // added stay, and later ones are not processed.
                                        return;
                                    }
                                }
                                modestRGISMainForm.VariablesMedioAmbientalesEnCursor.Add(v);
                            }
                        }
                        catch { }
                }
                finally
                {
                    WaitformThreaded.CloseWaitForm(modestRGISMainForm.getForm());
                    modestRGISMainForm.EnableDisableAndBlock(true);
                    modestRGISMainForm.getForm().Cursor = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                MessageBoxWF.Show(modestRGISMainForm.getForm(), "Unexpected error:" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                WaitformThreaded.CloseWaitForm(modestRGISMainForm.getForm());
            }
        }

        /// <summary>
        /// Keyed by variable name, so two variables with the same name make Add throw.
        /// </summary>
        public static Dictionary<string, MathUtils.NumericRangeD> GetMinMaxRangeDict(List<IRaster2D> VarList)
        {
            Dictionary<string, MathUtils.NumericRangeD> dict = new Dictionary<string, MathUtils.NumericRangeD>();
            foreach (IRaster2D v in VarList) { dict.Add(v.Name, new MathUtils.NumericRangeD(v.MinValue, v.MaxValue)); }

            return dict;
        }

        /// <summary>
        /// Same ranges as GetMinMaxRangeDict, but kept in input order and without name keys, so
        /// duplicate names are allowed.
        /// </summary>
        public static List<MathUtils.NumericRangeD> GetMinMaxRangeList(List<IRaster2D> VarList)
        {
            List<MathUtils.NumericRangeD> dict = new List<MathUtils.NumericRangeD>();
            foreach (IRaster2D v in VarList) { dict.Add(new MathUtils.NumericRangeD(v.MinValue, v.MaxValue)); }

            return dict;
        }
    }

    
}
