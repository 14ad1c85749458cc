/*
 * Cleans species occurrence data and builds potential niches by testing environmental raster
 * variables on a global grid of one-minute cells. GetEnvironmentalRangesOfPresence loads the
 * selected variables in parallel and creates or resets one range object per variable. It then
 * gathers values at occurrence points and at cells covered by drawn areas, so each range can
 * compute its accepted interval. CheckSamplesWithEnvironmentalRule uses those ranges to mark
 * occurrences valid or invalid, CheckAreasWithEnvironmentalRule cuts failing cells out of fill
 * areas, and GetPotencialNicheWithEnvironmentalRule scans the whole world for cells that pass.
 * Several long runs execute on a task while the calling thread pumps Windows Forms events and
 * polls ActiveWaitForm for progress and cancellation, and failing cells become polygons through
 * AddRangeToClean and Clipper unions.
 */
using TorleNo;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClipperLib;
using ModestRLib;
using ModestRLib.Rasters;
using System.Reflection;
using ModestRLib.Properties;
using ModestRLib.Geometry;

namespace TorleNo
{
    public class DataCleaningAndNiche
    {
        /// <summary>
        /// One row of the occurrence-cleaning report: the occurrence, the variable it failed, and
        /// either the value read there or an error text. The constructors differ only in where the
        /// variable name comes from (a plain string, a raster's Name or the range's variable) and
        /// in whether a value or an error text is stored. Fields that a constructor does not set
        /// keep their defaults: 0 for the value and empty strings for the texts.
        /// </summary>
        public class DataCleaningSampleItemReportStruct
        {
            public MapFillSampleOperation Sample;
            public double ValueAtSample;
            /// <summary>
            /// Defaults to an empty string, so the constructors that take no variable still produce
            /// an empty column rather than null.
            /// </summary>
            public string NotCompliedEnvironmentalVar = "";
            public string OtherError = "";

            public DataCleaningSampleItemReportStruct(MapFillSampleOperation Sample, string NotCompliedEnvironmentalVar, double ValueAtSample)
            {
                this.Sample = Sample;
                this.NotCompliedEnvironmentalVar = NotCompliedEnvironmentalVar;
                this.ValueAtSample = ValueAtSample;
            }

            public DataCleaningSampleItemReportStruct(MapFillSampleOperation Sample, IRaster2D NotCompliedEnvironmentalVar, double ValueAtSample)
            {
                this.Sample = Sample;
                this.NotCompliedEnvironmentalVar = NotCompliedEnvironmentalVar.Name;
                this.ValueAtSample = ValueAtSample;
            }

            public DataCleaningSampleItemReportStruct(MapFillSampleOperation Sample, EnvironmentalVarRange NotCompliedEnvironmentalVar, double ValueAtSample)
            {
                this.Sample = Sample;
                this.NotCompliedEnvironmentalVar = NotCompliedEnvironmentalVar.variableAmbiental.Name;
                this.ValueAtSample = ValueAtSample;
            }

            public DataCleaningSampleItemReportStruct(MapFillSampleOperation Sample, EnvironmentalVarRange NotCompliedEnvironmentalVar, string OtherError)
            {
                this.Sample = Sample;
                this.NotCompliedEnvironmentalVar = NotCompliedEnvironmentalVar.variableAmbiental.Name;
                this.OtherError = OtherError;
            }

            /// <summary>
            /// Used for failures that concern no single variable, such as too many missing values;
            /// the variable column stays empty.
            /// </summary>
            public DataCleaningSampleItemReportStruct(MapFillSampleOperation Sample, string OtherError)
            {
                this.Sample = Sample;
                this.OtherError = OtherError;
            }

            /// <summary>
            /// Builds the report table: a fixed header row, then one row per item giving the
            /// occurrence longitude (PointSampleF.X) and latitude (Y). Every row goes through
            /// CSVUtils.DataToCSV with the caller's field and decimal separators. An empty list
            /// yields just the header row.
            /// </summary>
            public static List<String> CSVReport(List<DataCleaningSampleItemReportStruct> itemsList, string FieldSep, string DecimalSep)
            {
                List<String> DataOut = new List<String>();
                object[] Headers = { "Occurrence Longitude", "Occurrence Latitude", "Not complied var", "Value at occurrence", "Other errors" };
                DataOut.Add(CSVUtils.DataToCSV(Headers, FieldSep, DecimalSep, 7));

                foreach (var item in itemsList)
                {
                    string notCompliedVar = item.NotCompliedEnvironmentalVar;
                    object[] dataToAdd = null;

                    // Rows that carry an error text leave the value column blank, because the
                    // error constructors never set ValueAtSample and it would otherwise print as
                    // 0.
                    if (!String.IsNullOrEmpty(item.OtherError))
                    {
                        dataToAdd = new object[] { item.Sample.PointSampleF.X, item.Sample.PointSampleF.Y, notCompliedVar, "", item.OtherError };
                    }
                    else
                        dataToAdd = new object[] { item.Sample.PointSampleF.X, item.Sample.PointSampleF.Y, notCompliedVar, item.ValueAtSample, item.OtherError };

                    DataOut.Add(CSVUtils.DataToCSV(dataToAdd, FieldSep, DecimalSep, 7));
                }


                return DataOut;
            }
        }

        /// <summary>
        /// Full cleaning report. It starts with a block, fixed at construction, that lists each
        /// variable's effective validation mode and accepted range. It ends with the per-occurrence
        /// rows from TaskReport, which is public and is filled after construction.
        /// </summary>
        public class DataCleaningReport
        {
            List<string> HeaderData;
            public List<DataCleaningSampleItemReportStruct> TaskReport;
            string FieldSep;
            string DecimalSep;

            /// <summary>
            /// Reads each range's effective min and max through GetEffectiveAcceptedRange once, at
            /// construction, so later changes to the ranges do not show in this block. A blank line
            /// closes the block to separate it from the occurrence table.
            /// </summary>
            public DataCleaningReport(EnvironmentalVarRangeList envVarsRangeList, string FieldSep, string DecimalSep)
            {
                this.FieldSep = FieldSep;
                this.DecimalSep = DecimalSep;

                HeaderData = new List<string>();

                object[] Headers = { "Variable", "Validation Mode", "Accepted min", "Accepted max" };
                HeaderData.Add(CSVUtils.DataToCSV(Headers, FieldSep, DecimalSep, 7));
                foreach (var envVar in envVarsRangeList)
                {
                    double minVal, maxVal;
                    envVar.GetEffectiveAcceptedRange(out minVal, out maxVal);
                    string ValidationMode = EnvironmentalVarRange.ValidationModeToString(envVar.EffectiveValidationStyle);
                    object[] dataToAdd = { envVar.variableAmbiental.Name, ValidationMode, minVal, maxVal };
                    HeaderData.Add(CSVUtils.DataToCSV(dataToAdd, FieldSep, DecimalSep, 7));
                }
                HeaderData.Add("");
            }

            public List<string> getCSVReport()
            {
                // Starts from a copy of the header lines, so repeated calls never grow HeaderData.
                List<string> FullReport = new List<string>(HeaderData);

                // A null or empty TaskReport gives the header block plus one message line instead
                // of an empty occurrence table.
                if (TaskReport == null || TaskReport.Count == 0)
                {
                    FullReport.Add("No data cleaning has been reported");
                    return FullReport;
                }

                FullReport.AddRange(DataCleaningSampleItemReportStruct.CSVReport(TaskReport, FieldSep, DecimalSep));

                return FullReport;
            }
        }

        /// <summary>
        /// Entry point for computing accepted ranges, and the order of its steps matters. Variables
        /// are loaded and their ranges created or reset first, then the samples pass runs, then the
        /// areas pass. The areas pass skips any cell the samples pass already read, so each
        /// one-minute cell contributes once. Returns null when no variables are selected, on
        /// cancel, or when loading yields no list; Canceled tells the cancel case apart. On cancel
        /// during loading, the ref argument itself is set to null.
        /// </summary>
        public static EnvironmentalVarRangeList GetEnvironmentalRangesOfPresence(MapMacroOperationList operationList, MapProperties mapproperties, List<IRaster2D> selectedVars, ref EnvironmentalVarRangeList EnvironmentalVarRanges, World1x1MinBitMatrix MinuteCellsToExclude, EnvironmentalVarRange.ValidationMode DefaultValidationMode, EnvironmentalVarRange.RangeEvalMode evalMode, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            Canceled = false;

            if (selectedVars == null || selectedVars.Count == 0)
                return null;


            EnvironmentalVarRanges = LoadVariablesAndCreateRangeList(operationList, selectedVars, ref EnvironmentalVarRanges, DefaultValidationMode, ShowProgress, AllowCancel, out Canceled);
            
            if (Canceled || EnvironmentalVarRanges == null)
                return null;

            //Cells to check and to exclude of the calculation.
            World1x1MinBitMatrix CellsToCheck = new World1x1MinBitMatrix();
            // CellsToCheck starts as an empty matrix; without an exclusion matrix nothing is
            // skipped at first.
            if (MinuteCellsToExclude != null)
                CellsToCheck = CellsToCheck.DoOrWith(MinuteCellsToExclude);

            // Each pass needs three things: its eval mode (or All), matching data in the list, and
            // at least one selected variable applicable to it. For example, OnlySamples never runs
            // the areas pass, even when areas exist.
            bool checkSampleEnvRanges = (evalMode == EnvironmentalVarRange.RangeEvalMode.OnlySamples || evalMode == EnvironmentalVarRange.RangeEvalMode.All) &&
                                        operationList.ContainsSamples(true) && selectedVars.Exists(op => op.AppliableOnSamples);
            bool checkAreasEnvRanges = (evalMode == EnvironmentalVarRange.RangeEvalMode.OnlyAreas || evalMode == EnvironmentalVarRange.RangeEvalMode.All) &&
                                        operationList.ContainsSelectionData() && selectedVars.Exists(op => op.AppliableOnAreas);

            //Get ranges of valid samples:
            if (checkSampleEnvRanges)
            {
                // Temporary values are cleared here only when no areas pass follows. Otherwise
                // they are kept, and the areas pass adds more values to the same range objects
                // before it calls UpdateRange again and clears them.
                EnvironmentalVarRanges = GetEnvironmentalRangesOfSamples(operationList, ref EnvironmentalVarRanges, CellsToCheck, !checkAreasEnvRanges, ShowProgress, AllowCancel, out Canceled);
                if (Canceled)
                    return null;

                // Cells that held a read sample join the skip set, so the areas pass does not read
                // the same cell a second time.
                CellsToCheck = CellsToCheck.DoOrWith(EnvironmentalVarRanges.MinuteCellsChecked);

            }

            //Get ranges of valid areas:
            if (checkAreasEnvRanges)
            {
                // The areas pass is the last step, so it always clears temporary values.
                EnvironmentalVarRanges = GetEnvironmentalRangesOfAreas(operationList, mapproperties, ref EnvironmentalVarRanges, CellsToCheck, true, ShowProgress, AllowCancel, out Canceled);
                if (Canceled)
                    return null;
            }

            return EnvironmentalVarRanges;
        }
       
        /// <summary>
        /// Wraps plain coordinates into sample operations so a point list can go through the same
        /// pipeline. Each point becomes a MapFillSampleOperation with an empty polygon-type list
        /// and NaN for the three trailing numeric arguments.
        /// </summary>
        public static EnvironmentalVarRangeList GetEnvironmentalRangesOfPresence(List<PointF> samplesList, MapProperties mapproperties, List<IRaster2D> selectedVars, ref EnvironmentalVarRangeList EnvironmentalVarRanges, World1x1MinBitMatrix MinuteCellsToExclude, EnvironmentalVarRange.ValidationMode DefaultValidationMode, EnvironmentalVarRange.RangeEvalMode evalMode, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            MapMacroOperationList operationList = new MapMacroOperationList();
            foreach (var point in samplesList)
            {
                MapFillSampleOperation sampleOp = new MapFillSampleOperation(point, new List<PolygonType>(), false, 1, true, Double.NaN, Double.NaN, Double.NaN);
                operationList.AddOp(sampleOp);
            }
           return GetEnvironmentalRangesOfPresence(operationList, mapproperties, selectedVars, ref EnvironmentalVarRanges, MinuteCellsToExclude, DefaultValidationMode, evalMode, ShowProgress, AllowCancel, out Canceled);
        }

        //Load environmental variables and create range list:
        private static EnvironmentalVarRangeList LoadVariablesAndCreateRangeList(MapMacroOperationList operationList, List<IRaster2D> selectedVars, ref EnvironmentalVarRangeList EnvironmentalVarRanges, EnvironmentalVarRange.ValidationMode DefaultValidationMode, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            // The caller's list is reused with its ranges reset, or a new list is created. This
            // happens before the empty-selection check, so even the null return leaves the ref
            // argument holding an existing, reset list.
            Canceled = false;

            if (EnvironmentalVarRanges == null)
                EnvironmentalVarRanges = new EnvironmentalVarRangeList();
            else
                EnvironmentalVarRanges.ResetRanges();

            if (selectedVars == null || selectedVars.Count == 0)
                return null;

            // Ranges of variables that are no longer selected are dropped. Still-selected ranges
            // keep their settings, and ranges for newly selected variables are added by the
            // workers below.
            EnvironmentalVarRanges.RemoveAll(op => !selectedVars.Contains(op.variableAmbiental));

            MapMacroOperationList ConsolidatedOperationList = operationList.Consolidate();

            CancelTask CancelTask;
            string CurrentStatuslocalVar;
            EnvironmentalVarRangeList localEnvironmentalVarRanges;

            // progressindex starts at 1 and grows once per loaded variable, so after loading 3 of
            // 3 variables it holds 4.
            int progressindex = 1;
            CancelTask = new CancelTask();
            CurrentStatuslocalVar = selectedVars[0].Name;
            // A ref parameter cannot be captured by a lambda, so the list is copied to a local
            // that refers to the same list object.
            localEnvironmentalVarRanges = EnvironmentalVarRanges;

            // The whole parallel load runs inside a task that returns an exception recorded by a
            // worker, which lets the calling thread keep pumping UI events while it waits.
            Task<Exception> t = new Task<Exception>(() =>
            {
                Exception resultExcept = null;
                Parallel.ForEach(selectedVars, v =>
                {
                    try
                    {
                        // Cancellation is checked only when a worker starts a variable; a load
                        // already under way runs to its end.
                        if (CancelTask.LocalCanceled)
                            return;

                        #region Load data
                        CurrentStatuslocalVar = v.Name;

                        EnvironmentalVarRange EnvironmentalVarRange_V;

                        // Variables calculated from the map are reloaded from operationList on
                        // every call, even when already loaded; file-backed variables load only if
                        // not yet loaded. Load failures are rethrown with the variable name and a
                        // hint for the user.
                        if (!v.IsLoaded() || v.CalculatedFromMap)
                        {
                            if (v.CalculatedFromMap)
                            {
                                try
                                {
                                    v.LoadVariable(operationList);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Error: File data for variable '" + v.Name + "' cannot be loaded. Error returned: " + ex.Message +
                                        Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                                }
                            }
                            else
                            {
                                try
                                {
                                    v.LoadVariable(operationList);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Error: File data for variable '" + v.Name + "' cannot be loaded. Error returned: " + ex.Message +
                                        Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                                }
                            }
                        }

                        EnvironmentalVarRange_V = null;
                        // The lock makes the check-then-add step atomic across workers, because
                        // List<T> is not built for concurrent reads and writes. A new range takes
                        // DefaultValidationMode; an existing one keeps its settings.
                        lock (localEnvironmentalVarRanges)
                        {
                            if (!localEnvironmentalVarRanges.Exists(op => op.variableAmbiental == v))
                            {
                                EnvironmentalVarRange_V = new EnvironmentalVarRange(v);
                                EnvironmentalVarRange_V.SelectedValidationStyle = DefaultValidationMode;
                                localEnvironmentalVarRanges.Add(EnvironmentalVarRange_V);
                            }
                            else
                                EnvironmentalVarRange_V = localEnvironmentalVarRanges.First(op => op.variableAmbiental == v);
                        }

                        #endregion
                        System.Threading.Interlocked.Increment(ref progressindex);
                        
                    }
                    catch (Exception Except)
                    {
                        // Errors are stored instead of thrown, so Parallel.ForEach does not wrap
                        // them in an AggregateException. If several workers fail, the caller sees
                        // the one stored last.
                        resultExcept = Except;
                    }
                }
                );
                return resultExcept;
            });

            t.Start();
            // Waits in 200 ms slices. Between slices it refreshes the progress panel, turns a
            // Cancel click into the shared flag, and calls Application.DoEvents so the form keeps
            // responding.
            while (!t.Wait(200))
            {
                if (ShowProgress && !Canceled)
                    ActiveWaitForm.SetPanelProgressBar("Loading data. Please wait...", selectedVars.Count, progressindex, AllowCancel, AllowCancel);

                if (AllowCancel && ActiveWaitForm.Cancel)
                {
                    Canceled = true;
                    CancelTask.LocalCanceled = true;
                    ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                }
                Application.DoEvents();
            }

            // A worker's exception is rethrown on the calling thread, and only after the task has
            // finished.
            if (t.Result != null)
                throw t.Result;

            // On cancel the ref list already holds the ranges created so far, but the method
            // returns null.
            if (Canceled)
                return null;

            return EnvironmentalVarRanges;

        }

        /// <summary>
        /// Feeds every sample-applicable range with the raster value at each sample point that is
        /// not in CellsToExclude, then calls UpdateRange to derive its accepted interval. Each
        /// sample read also sets its cell in the shared MinuteCellsChecked matrix, which the caller
        /// uses to keep the areas pass off those cells. Returns null when there are no samples or
        /// no list, and on cancel returns null with Canceled set.
        /// </summary>
        private static EnvironmentalVarRangeList GetEnvironmentalRangesOfSamples(MapMacroOperationList operationList, ref EnvironmentalVarRangeList EnvironmentalVarRanges, World1x1MinBitMatrix CellsToExclude, bool ClearTmpValues, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            Canceled = false;
            List<MapFillSampleOperation> allSampleOps = operationList.GetSampleOps(true);
            if (allSampleOps == null || allSampleOps.Count == 0)
                return null;

            if (EnvironmentalVarRanges == null)
                return null;

            #region Processing

            int index = 0, totalcount = EnvironmentalVarRanges.Count;

            foreach (var EnvVarRange_V in EnvironmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnSamples))
            {
                index++;
                // The bar updates only when the variable counter is a multiple of 100, measured
                // against the count of all ranges.
                if (ShowProgress && index % 100 == 0)
                    ActiveWaitForm.SetPanelProgressBar("Getting ranges for " + EnvVarRange_V.variableAmbiental.Name + ". Please wait...", totalcount, index, AllowCancel, AllowCancel);

                foreach (var sample in allSampleOps)
                {

                    // When cancelling is allowed, events are pumped once per sample per variable.
                    // A cancel returns at once, and the values already added to ranges stay where
                    // they are.
                    if (AllowCancel)
                    {
                        Application.DoEvents();
                        if (ActiveWaitForm.Cancel)
                        {
                            Canceled = true;
                            return null;
                        }
                    }


                    if (CellsToExclude != null && CellsToExclude.GetValueAtCoords(sample.PointSampleF.X, sample.PointSampleF.Y))
                        continue;

                    // The cell is marked again for every variable; setting a bit that is already
                    // set changes nothing.
                    EnvironmentalVarRanges.MinuteCellsChecked.SetValueAtCoords(sample.PointSampleF.X, sample.PointSampleF.Y, true);
                    EnvVarRange_V.AddValueAtCoords(sample.PointSampleF.X, sample.PointSampleF.Y);
                }

                EnvVarRange_V.UpdateRange();
                if (ClearTmpValues)
                    EnvVarRange_V.ClearTmpValues(true);
            }

            #endregion

            return EnvironmentalVarRanges;
        }

        //For debug:
        static int SAVETODEBUGIndex = 0;
        /// <summary>
        /// Writes each value of the range's ListOfValuesByCell, one per line with ';' and ','
        /// separators, to a CSV file beside the executable. The file is named from the variable and
        /// species names plus a static counter, which grows on every call so successive dumps get
        /// new names.
        /// </summary>
        private static void SaveTMPDataToDebug(EnvironmentalVarRange envrange, MapMacroOperationList operationList)
        {
            string specName = "";
            if (operationList.MapTaxonomy != null)
                specName = operationList.MapTaxonomy.Especie;

            string filename = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "0" + envrange.variableAmbiental.Name + "_" + specName + SAVETODEBUGIndex + ".CSV");
            SAVETODEBUGIndex++;

            List<string> Data = new List<string>();

            foreach (var val in envrange.ListOfValuesByCell)
            {
                Data.Add(CSVUtils.DataToCSV(new object[] { val }, ";", ",", 10));
            }

            Utils.WriteToTextFile(filename, Data);
        }

        /// <summary>
        /// With progress on, runs the work on a task and pumps events every 200 ms so the wait form
        /// can repaint. The ref and out parameters cannot be used inside the lambda, so locals
        /// stand in for them, and the out flag is copied back once the task ends. Without progress
        /// the work runs inline on the caller's thread.
        /// </summary>
        private static EnvironmentalVarRangeList GetEnvironmentalRangesOfAreas(MapMacroOperationList operationList, MapProperties mapproperties, ref EnvironmentalVarRangeList EnvironmentalVarRanges, World1x1MinBitMatrix CellsToExclude, bool ClearTmpValues, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            bool localCanceled = false;
            EnvironmentalVarRangeList localEnvironmentalVarRanges = EnvironmentalVarRanges;

            if (ShowProgress)
            {
                Task<EnvironmentalVarRangeList> t = new Task<EnvironmentalVarRangeList>(() => GetEnvironmentalRangesOfAreasIntern(operationList, mapproperties, ref localEnvironmentalVarRanges, CellsToExclude, ClearTmpValues, ShowProgress, AllowCancel, out localCanceled));
                t.Start();
                while (!t.Wait(200))
                {
                    Application.DoEvents();
                }

                Canceled = localCanceled;
                return t.Result;
            }
            else
                return GetEnvironmentalRangesOfAreasIntern(operationList, mapproperties, ref EnvironmentalVarRanges, CellsToExclude, ClearTmpValues, ShowProgress, AllowCancel, out Canceled);

        }

        /// <summary>
        /// Works in three phases. First it marks each one-minute cell whose centre falls within any
        /// consolidated drawn area. Then it fetches the habitat matrix for the list's valid
        /// habitats. Finally, for each area-applicable variable, it reads the value at every marked
        /// cell with valid habitat and recomputes the range. Returns null for a null list or on
        /// cancel; a worker error is rethrown after the loop.
        /// </summary>
        private static EnvironmentalVarRangeList GetEnvironmentalRangesOfAreasIntern(MapMacroOperationList operationList, MapProperties mapproperties, ref EnvironmentalVarRangeList EnvironmentalVarRanges, World1x1MinBitMatrix CellsToExclude, bool ClearTmpValues, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            int numareaIndex, totalOps;

            Canceled = false;

            if (EnvironmentalVarRanges == null)
                return null;

            MapMacroOperationList ConsolidatedOperationList = operationList.Consolidate();

            #region Clean cells calculation

            // Cells to read for all areas, written by every area and latitude worker.
            World1x1MinBitMatrix ListaCeldasACheckear = new World1x1MinBitMatrix();
            var selexpolAll = ConsolidatedOperationList.GetAllExPolygons();

            numareaIndex = 0;
            int celdasACheckear = 0;
            // Progress total: each area's width in minutes plus 5, summed over all areas.
            totalOps = selexpolAll.Select(op => CoordsRectangle.From(op, CoordsRectangleRound.RoundToMinute).ToZoneInMinuteCells().Width + 5).Sum();

            Parallel.ForEach(selexpolAll,
                SelectedArea =>
                {
                    // A cancel before an area starts skips that area; the check after the loop
                    // reports the cancel.
                    if (AllowCancel && ActiveWaitForm.Cancel)
                        return;

                    // Clipper works on integer coordinates, so degrees are scaled by this factor
                    // before intersecting.
                    long intFactor = MapProperties.DefaultIFactorGradesToInt;

                    List<ClipperLib.ExPolygon> pgSelection = new List<ClipperLib.ExPolygon>();
                    pgSelection.Add(SelectedArea.ToExPolygon(intFactor));
                    CoordsRectangle rect = CoordsRectangle.From(SelectedArea, CoordsRectangleRound.RoundToMinute);

                    ZoneInMinuteCells minuteBounds = rect.ToZoneInMinuteCells();

                    // Clamps the right and upper bounds to the last column 21599 and row 10799 of
                    // the 21600 by 10800 minute grid, so the row rectangle built with +1 below
                    // stays on the globe.
                    if (!(minuteBounds.MinuteRight < 21600))
                        minuteBounds.MinuteRight = 21599;
                    if (!(minuteBounds.MinuteUp < 10800))
                        minuteBounds.MinuteUp = 10799;


                    // Scans one row below the bounds and up to one row above them, kept within
                    // 0..10799 because final is exclusive. For example, MinuteDown 100 and
                    // MinuteUp 120 scan rows 99 to 121.
                    int init = Math.Max(minuteBounds.MinuteDown - 1, 0);
                    int final = Math.Min(minuteBounds.MinuteUp + 2, 10800);

                    Parallel.For(init, final, lat =>
                    {

                        System.Threading.Interlocked.Increment(ref numareaIndex);

                        if (ShowProgress)
                        {
                            if (lat % 100 == 0)
                                ActiveWaitForm.SetPanelProgressBar("Getting ranges . Please wait...", totalOps, numareaIndex, AllowCancel, AllowCancel);
                        }

                        if (AllowCancel && ActiveWaitForm.Cancel)
                            return;

                        // Latitude of this row's cell centres: the row's lower edge plus
                        // 0.008333334 degrees, half of one minute (1/60 degree).
                        float baseCoord1 = (float)CoordsUtils.LinearMinuteToCoord(lat, CoordType.Latitude) + 0.008333334f;

                        // A strip one minute tall spanning the area's full width in this row;
                        // intersecting it with the area gives the pieces of the area inside the
                        // row.
                        var row = new CoordsRectangle()
                        {
                            Left = CoordsUtils.LinearMinuteToCoord(minuteBounds.MinuteLeft, CoordType.Longitude),
                            Right = CoordsUtils.LinearMinuteToCoord(minuteBounds.MinuteRight + 1, CoordType.Longitude),
                            Down = CoordsUtils.LinearMinuteToCoord(lat, CoordType.Latitude),
                            Up = CoordsUtils.LinearMinuteToCoord(lat + 1, CoordType.Latitude)
                        };

                        ClipperLib.IntPoint offset, Factors;
                        var cellSubject = GeoGUIHelper.PointFArrayToI64Pg(row.ToPointList(), out offset, out Factors, intFactor);
                        List<ClipperLib.ExPolygon> intersection = Clipping.GetIntersection(cellSubject, pgSelection);

                        if (intersection != null && intersection.Count > 0)
                        {

                            foreach (ClipperLib.ExPolygon expol in intersection)
                            {
                                List<PointF> polyF = ExPolygonUtils.ExpolygonToPointF(expol, intFactor);
                                // Each piece is reduced to its bounding rectangle, and a cell is
                                // taken when its centre lies inside that rectangle. The test
                                // therefore uses bounds, not the exact shape.
                                CoordsRectangle polyHorBounds = CoordsRectangle.From(polyF);
                                polyHorBounds.ApplyConstraints();

                                ZoneInMinuteCells horMinuteBounds = polyHorBounds.ToZoneInMinuteCells();
                                for (int lon = horMinuteBounds.MinuteLeft; lon <= horMinuteBounds.MinuteRight; lon++)
                                {
                                    // Skips cells excluded by the caller or already read by the
                                    // samples pass.
                                    if (CellsToExclude != null && CellsToExclude.GetValueAtMinutes(lon, lat))
                                        continue;

                                    float posToTestLongit = (float)CoordsUtils.LinearMinuteToCoord(lon, CoordType.Longitude) + 0.008333334f;

                                    if (!polyHorBounds.Contains(posToTestLongit, baseCoord1))
                                        continue;

                                    // Several areas may set the same bit, which is harmless.
                                    // celdasACheckear is used only for the progress total further
                                    // down.
                                    ListaCeldasACheckear.SetValueAtMinutes(lon, lat, true);

                                    celdasACheckear++;

                                    if (AllowCancel)
                                        Application.DoEvents();
                                    if (AllowCancel && ActiveWaitForm.Cancel)
                                        return;
                                }
                            }
                        }
                    }); //Foreach latitude
                }); //Foreach area

            // Workers only return early on cancel, so the cancel is reported once, here, after all
            // of them end.
            if (AllowCancel && ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }

            // Adds this pass's cells to the list-wide record of checked cells.
            EnvironmentalVarRanges.MinuteCellsChecked = EnvironmentalVarRanges.MinuteCellsChecked.DoOrWith(ListaCeldasACheckear);

            #endregion

            #region Getting valid habitat

            // The map's valid habitats are turned into habitat polygon types and then into a
            // one-minute bit matrix. Marked cells outside it are skipped when values are read.
            HashSet<PolygonType> validHabitats = new HashSet<PolygonType>(operationList.GetValidHabitats(true).ToList().Select(op => PolygonTypeUtils.GetHabitatTypeForSelectionType(op)));

            World1x1MinBitMatrix habitatsCheckMatrix = ModestRBitMatrixDB.GetMatrixFor(mapproperties, validHabitats);

            #endregion

            #region Check environmental variables

            // Progress total: marked cells times the number of ranges, plus a margin of 1000.
            totalOps = celdasACheckear * EnvironmentalVarRanges.Count + 1000;
            numareaIndex = 0;
            Exception throwedException = null;
            // Variables run in parallel, and each worker fills only its own range, so the ranges
            // need no lock between them.
            Parallel.ForEach(EnvironmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnAreas), envVarsummary =>
            {

                if (AllowCancel && ActiveWaitForm.Cancel)
                    return;

                try
                {
                    #region Load variable data
                    // Loads the variable only if it is not loaded yet, rethrowing failures with
                    // its name.
                    if (!envVarsummary.variableAmbiental.IsLoaded())
                    {
                        try
                        {
                            envVarsummary.variableAmbiental.LoadVariable(operationList);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Error: File data for variable '" + envVarsummary.variableAmbiental.Name + "' cannot be loaded. Error returned: " + ex.Message +
                                Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                        }
                    }
                    #endregion

                    // Walks the whole matrix and reads only set bits. pointX serves as the
                    // longitude index and pointY as the latitude index, both in GetValueAtMinutes
                    // and in LinearMinuteToCoord.
                    for (int pointX = 0; pointX < ListaCeldasACheckear.RowCount; pointX++)
                    {

                        float baseCoord1 = (float)CoordsUtils.LinearMinuteToCoord(pointX, CoordType.Longitude) + 0.008333334f;

                        for (int pointY = 0; pointY < ListaCeldasACheckear.ColCount; pointY++)
                        {
                            if (!ListaCeldasACheckear.GetValueAtMinutes(pointX, pointY))
                                continue;

                            float baseCoord2 = (float)CoordsUtils.LinearMinuteToCoord(pointY, CoordType.Latitude) + 0.008333334f;
                            PointF pointF = new PointF(baseCoord1, baseCoord2);

                            System.Threading.Interlocked.Increment(ref numareaIndex);
                            if (ShowProgress)
                            {
                                if (numareaIndex % 10000 == 0)
                                    ActiveWaitForm.SetPanelProgressBar("Getting values for " + envVarsummary.variableAmbiental.Name + ". Please wait...", totalOps, numareaIndex, AllowCancel, AllowCancel);
                            }

                            // Habitat validity is looked up at the cell-centre coordinates.
                            bool valid = habitatsCheckMatrix.GetValueAtCoords(pointF.X, pointF.Y);

                            if (valid)
                            {
                                envVarsummary.AddValueAtCoords(pointF.X, pointF.Y);
                            }

                            if (AllowCancel && ActiveWaitForm.Cancel)
                                return;
                        }
                    }

                    // UpdateRange turns the gathered values into the range; with ClearTmpValues
                    // set, the per-cell values are then released.
                    envVarsummary.UpdateRange();

                    if (ClearTmpValues)
                        envVarsummary.ClearTmpValues(true);
                }
                catch (System.Exception x)
                {
                    // Only one error is kept, and it is rethrown once all workers finish.
                    throwedException = x;
                }
            });

            if (throwedException != null)
            {
                throw throwedException;
            }

            // A cancel while values are being read returns null, but ranges already updated by
            // finished workers keep their new values.
            if (AllowCancel && ActiveWaitForm.Cancel)
            {
                Canceled = true;
                return null;
            }
            else
                return EnvironmentalVarRanges;

            #endregion
        }

        /// <summary>
        /// Public wrapper for area cleaning. With progress on, it runs the internal method on a
        /// task and pumps events every 200 ms, then copies the list and templates back from locals,
        /// since lambdas cannot capture ref or out parameters. Without progress it runs inline. It
        /// returns false only when cancelled with progress shown.
        /// </summary>
        public static bool CheckAreasWithEnvironmentalRule(ref MapMacroOperationList operationList, MapProperties mapproperties, EnvironmentalVarRangeList environmentalVarRanges, out VisualUserSelectionList VisualTemplates, bool ShowProgress = false)
        {
            MapMacroOperationList localoperationList = operationList;
            VisualUserSelectionList localVisualTemplates = null;

            if (ShowProgress)
            {
                Task<bool> t = new Task<bool>(() => CheckAreasWithEnvironmentalRuleInternal(ref localoperationList, mapproperties, environmentalVarRanges, out localVisualTemplates, ShowProgress));
                t.Start();
                while (!t.Wait(200))
                {
                    Application.DoEvents();
                }

                operationList = localoperationList;
                VisualTemplates = localVisualTemplates;
                return t.Result;
            }
            else
                return CheckAreasWithEnvironmentalRuleInternal(ref operationList, mapproperties, environmentalVarRanges, out VisualTemplates, ShowProgress);
        }

        /// <summary>
        /// Cuts the one-minute cells that fail the ranges out of every fill area. For each polygon
        /// of each non-null fill operation, cells near its bounds that have valid habitat are
        /// tested. Failing cells are merged into polygons, subtracted from the area, and optionally
        /// shown as a template. The operations edited belong to the consolidated copy, which
        /// becomes the caller's list at the end. Returns true without changes when no variable
        /// applies to areas.
        /// </summary>
        private static bool CheckAreasWithEnvironmentalRuleInternal(ref MapMacroOperationList operationList, MapProperties mapproperties, EnvironmentalVarRangeList environmentalVarRanges, out VisualUserSelectionList VisualTemplates, bool ShowProgress = false)
        {
            int maxCount;
            int progressindicator;
            VisualTemplates = null;

            if (!environmentalVarRanges.Exists(op => op.variableAmbiental.AppliableOnAreas))
            {
                return true;
            }
            #region Habitat check

            // Unlike the niche scan, cells without valid habitat are skipped here, so they are
            // never cut out.
            HashSet<PolygonType> validHabitats = new HashSet<PolygonType>(operationList.GetValidHabitats(true).ToList().Select(op => PolygonTypeUtils.GetHabitatTypeForSelectionType(op)));
            World1x1MinBitMatrix habitatsCheckMatrix = ModestRBitMatrixDB.GetMatrixFor(mapproperties, validHabitats);

            #endregion

            var NewTemplates = new VisualUserSelectionList();

            MapMacroOperationList ConsolidatedOperationList = operationList.Consolidate();
            // Holds the non-null fill operations of the consolidated list, not only samples; these
            // are the objects edited below.
            var allSamples = ConsolidatedOperationList.getList().Where(op => OperationTypeUtils.IsNotNullFillOperation(op)).ToList();

            progressindicator = 0;
            // maxCount is an open-ended progress total: it grows by 100 each time the counter
            // passes half of it (at 51 steps it becomes 200), so the bar never fills.
            maxCount = 100;

            Parallel.ForEach(allSamples, //CheckArea
                MapOperationFillarea =>
                {
                    // Failing cells of this fill operation, merged across all of its polygons.
                    List<ClipperLib.ExPolygon> CellsToInvalidateInArea = new List<ClipperLib.ExPolygon>();
                    foreach (var expol in MapOperationFillarea.ExPolygonList)
                    {
                        CoordsRectangle rect = CoordsRectangle.From(expol);
                        // Inflating the bounds by two minutes, together with the extra loop
                        // margins, makes the scan cover cells that the polygon only partly
                        // touches.
                        rect.InflateMinutes(2);
                        ZoneInMinuteCells polyBounds = rect.ToZoneInMinuteCells();
                        
                        // After a cancel, the remaining polygons are skipped.
                        if (ActiveWaitForm.Cancel)
                            continue;

                        // Longitudes from one column left of the bounds to one right of them, kept
                        // within 0..21599 because final is exclusive.
                        int init = Math.Max(polyBounds.MinuteLeft - 1, 0);
                        int final = Math.Min(polyBounds.MinuteRight + 2, 21600);

                        // Each thread keeps its own polygon list, adds rectangles to it longitude
                        // by longitude, and hands it to the final delegate, which merges it into
                        // the shared list under a lock.
                        Parallel.For(init, final, 
                                     () => { return new List<ClipperLib.ExPolygon>(); }, 
                                     (longitude, loop, subtotalToInvalidate) =>
                                     {
                                         if (!ActiveWaitForm.Cancel)
                                         {
                                            if (ShowProgress)
                                            {
                                                if (longitude % 1000 == 0)
                                                    ActiveWaitForm.SetPanelProgressBar("Checking areas. Please wait...", maxCount, progressindicator, true, true);
                                            }

                                            System.Threading.Interlocked.Increment(ref progressindicator);
                                            if (progressindicator > maxCount/2)
                                                maxCount += 100;

                                            // Run-length state for this longitude. Starting at
                                            // Int16.MinValue makes End+1 never equal a real
                                            // latitude, so the first failing cell always starts a
                                            // new run.
                                            CoordsRange actualranges = new CoordsRange(Int16.MinValue, Int16.MinValue);
                                            Dictionary<int, List<CoordsRange>> tolerateCoordsLatValue = new Dictionary<int, List<CoordsRange>>();
                                            int initLatitude = Math.Max(polyBounds.MinuteDown - 1, 0);
                                            // Latitudes from one below the bounds to one above
                                            // them, kept within rows 0..10799 inclusive.
                                            int maxlatitude = Math.Min(polyBounds.MinuteUp + 1, 10799);

                                            for (int latitude = initLatitude; latitude <= maxlatitude; latitude++)
                                            {
                                                if (ShowProgress && ActiveWaitForm.Cancel)
                                                    break;

                                                bool valid = habitatsCheckMatrix.GetValueAtMinutes(longitude, latitude);
                                                if (!valid)
                                                    continue;

                                                int OutlayerTolerateCountLocal = 0;
                                                int missingCountLocal = 0;
                                                bool cellIsValid = true;

                                                // Only area-applicable ranges with at least one
                                                // valid value take part, so a range with no values
                                                // never fails a cell. The list is rebuilt for each
                                                // cell.
                                                List<EnvironmentalVarRange> envrangesLocal = environmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnAreas && op.NumValidValues > 0).ToList();
                                                foreach (EnvironmentalVarRange EnvVarRange_V in envrangesLocal)
                                                {
                                                    double value = EnvVarRange_V.variableAmbiental.getValueAtCoords(CoordsUtils.LinearMinuteToCoord(longitude, CoordType.Longitude), CoordsUtils.LinearMinuteToCoord(latitude, CoordType.Latitude));

                                                    // NaN or infinity counts as missing. A range set to
                                                    // CleanAreaWhenMissing fails the cell at once;
                                                    // otherwise missing values are counted against
                                                    // AllowedMissingVars.
                                                    if (double.IsNaN(value) || double.IsInfinity(value))
                                                    {
                                                        if (EnvVarRange_V.MissingValueOption == EnvironmentalVarRange.MissingValueOptions.CleanAreaWhenMissing)
                                                        {
                                                            cellIsValid = false;
                                                            break;
                                                        }

                                                        missingCountLocal++;
                                                        if (missingCountLocal > environmentalVarRanges.CleanSettings.AllowedMissingVars)
                                                        {
                                                            cellIsValid = false;
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A value outside its range counts as an outlier,
                                                        // and the cell fails when outliers exceed
                                                        // AllowedOutlierVars. For example, with 1 allowed,
                                                        // the second outlier fails the cell.
                                                        if (!EnvVarRange_V.IsValidValue(value))
                                                            OutlayerTolerateCountLocal++;

                                                        if (OutlayerTolerateCountLocal > environmentalVarRanges.CleanSettings.AllowedOutlierVars)
                                                        {
                                                            cellIsValid = false;
                                                            break;
                                                        }
                                                    }
                                                }

                                                if (!ActiveWaitForm.Cancel && !cellIsValid)
                                                {
                                                    // A failing latitude right after the current run
                                                    // extends it; a gap starts a new run stored under
                                                    // this longitude. For example, failing rows 5, 6, 7
                                                    // and 10 start a run at 5, extend it to 7, then
                                                    // start another at 10.
                                                    if (actualranges.End + 1 == latitude)
                                                        actualranges.End = (short)latitude;
                                                    else
                                                    {
                                                        actualranges = new CoordsRange((short)latitude, (short)latitude);
                                                        if (!tolerateCoordsLatValue.ContainsKey(longitude))
                                                            tolerateCoordsLatValue.Add(longitude, new List<CoordsRange>());
                                                        tolerateCoordsLatValue[longitude].Add(actualranges);
                                                    }
                                                }
                                            }

                                            // Each run becomes one rectangle, one minute wide,
                                            // unioned into the thread's polygon list by
                                            // AddRangeToClean.
                                            foreach (int key in tolerateCoordsLatValue.Keys)
                                            {
                                                if (ShowProgress && ActiveWaitForm.Cancel)
                                                    break;
                                                foreach (CoordsRange range in tolerateCoordsLatValue[key])
                                                {
                                                    if (ShowProgress && ActiveWaitForm.Cancel)
                                                        break;

                                                    subtotalToInvalidate = AddRangeToClean(subtotalToInvalidate, range, key);
                                                }
                                            }
                                        }

                                        return subtotalToInvalidate;
                            
                                     },
                                     (areasCell) =>
                                     {
                                         if (ShowProgress && ActiveWaitForm.Cancel)
                                             return;

                                         // ConsolidatedOperationList serves as the lock object
                                         // that guards CellsToInvalidateInArea across threads.
                                         lock (ConsolidatedOperationList)
                                         {
                                             CellsToInvalidateInArea = Clipping.GetUnion(CellsToInvalidateInArea, areasCell);
                                         }

                                     });
                    }

                    if (CellsToInvalidateInArea.Count > 0 && !ActiveWaitForm.Cancel)
                    {
                        // The area's polygons are converted to Clipper integer polygons with the
                        // same scale as the cell rectangles, so the differences line up.
                        List<ClipperLib.ExPolygon> originalPolygons = ExPolygonF.ExPolygonFListToExpolygonList(MapOperationFillarea.ExPolygonList, MapProperties.DefaultIFactorGradesToInt);
                        List<ClipperLib.ExPolygon> remainingPolygons = new List<ClipperLib.ExPolygon>();
                        foreach (ClipperLib.ExPolygon polygon in originalPolygons)
                        {
                            // Removes the failing cells from each polygon, then subtracts the
                            // polygon's own holes from the result.
                            List<ClipperLib.ExPolygon> difference = Clipping.GetDifference(polygon, CellsToInvalidateInArea);
                            difference = Clipping.GetDifference(difference, polygon.holes);
                            remainingPolygons.AddRange(difference);
                        }

                        // If nothing is left, the operation's polygon list becomes null rather
                        // than an empty list.
                        if (remainingPolygons != null && remainingPolygons.Count > 0)
                            MapOperationFillarea.ExPolygonList = ExPolygonF.ExPolygonListToExPolygonFList(remainingPolygons, MapProperties.DefaultIFactorGradesToInt);
                        else
                            MapOperationFillarea.ExPolygonList = null;

                        MapOperationFillarea.Consolidated = true;

                        if (environmentalVarRanges.CleanSettings.AreasValidationOptions.AddVisualTemplate)
                        {
                            // The template is the original polygons minus the remaining ones,
                            // which are the parts removed, drawn with the configured line and fill
                            // colours.
                            List<ClipperLib.ExPolygon> invalidatedPolygons = Clipping.GetDifference(originalPolygons, remainingPolygons);
                            if (invalidatedPolygons != null && invalidatedPolygons.Count > 0)
                            {
                                VisualUserSelection template = new VisualUserSelection("[InvalidatedAreas]", "[InvalidatedAreas]", ExPolygonF.ExPolygonListToExPolygonFList(invalidatedPolygons, MapProperties.DefaultIFactorGradesToInt));
                                template.LineSelectionColor = environmentalVarRanges.CleanSettings.AreasValidationOptions.TemplateColor;
                                template.FillSelectionColor = environmentalVarRanges.CleanSettings.AreasValidationOptions.FillTemplateColor();
                                // Templates from different fill operations are added under a lock,
                                // because the outer loop is parallel.
                                lock (NewTemplates)
                                {
                                    NewTemplates.Add(template);
                                }
                            }
                        }
                    }
                });


            // A cancel with progress shown returns false, leaving VisualTemplates null and the
            // caller's list reference unreplaced.
            if (ShowProgress && ActiveWaitForm.Cancel)
                return false;

            VisualTemplates = NewTemplates;
            // The edited consolidated list is consolidated again and replaces the caller's list.
            operationList = ConsolidatedOperationList.Consolidate();

            return true;
        }

        /// <summary>
        /// Scans all 21600 by 10800 one-minute cells and builds polygons of the cells that pass:
        /// valid habitat, and within the ranges under the same missing and outlier rules as area
        /// cleaning. The globe is split into 60 longitude strips of 360 minutes (6 degrees),
        /// processed in parallel. In each strip, failing cells are merged and subtracted from the
        /// full strip, leaving the passing area. Returns false and sets Canceled on cancel;
        /// PotencialNiche stays null on cancel or when no cell passes.
        /// </summary>
        public static bool GetPotencialNicheWithEnvironmentalRule(EnvironmentalVarRangeList environmentalVarRanges, MapProperties mapproperties, HashSet<PolygonType> validhabs, out List<ExPolygonF> PotencialNiche, out VisualUserSelection visualTemplate, bool ShowProgress, bool AllowCancel, out bool Canceled)
        {
            PotencialNiche = null;
            visualTemplate = null;

            // Loads only file-backed area variables, with no operation list; this method does not
            // load variables calculated from the map.
            foreach (var EnvVarRange_V in environmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnAreas && !op.variableAmbiental.CalculatedFromMap))
            {
                if (!EnvVarRange_V.variableAmbiental.IsLoaded())
                {
                    try
                    {
                        EnvVarRange_V.variableAmbiental.LoadVariable();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error: File data for variable '" + EnvVarRange_V.variableAmbiental.Name + "' cannot be loaded. Error returned: " + ex.Message +
                            Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue checking.");
                    }
                }
            }

            int NUMDivisiones = 60;
            List<ClipperLib.ExPolygon>[] CellsToInvalidate = new List<ClipperLib.ExPolygon>[NUMDivisiones];
            for (int i = 0; i < NUMDivisiones; i++)
                CellsToInvalidate[i] = new List<ClipperLib.ExPolygon>();

            int index = 0;
            World1x1MinBitMatrix habitatsCheckMatrix = ModestRBitMatrixDB.GetMatrixFor(mapproperties, validhabs);

            Parallel.For(0, NUMDivisiones,
                division =>
                {
                    // Strip bounds in minutes; for example, division 2 covers longitudes 720 to
                    // 1080.
                    int initLon = (21600 / NUMDivisiones) * division;
                    int endLon = (21600 / NUMDivisiones) * (division + 1);

                    
                    // Rectangle of the whole strip from latitude 90 to -90; the failing cells are
                    // later subtracted from it.
                    ClipperLib.ExPolygon pgcompleto = ExPolygonUtils.PointFListToExPolygon( new CoordsRectangle(CoordsUtils.LinearMinuteToCoord(initLon, CoordType.Longitude), CoordsUtils.LinearMinuteToCoord(endLon, CoordType.Longitude), 90, -90).ToPointList(), MapProperties.DefaultIFactorGradesToInt);
                    List<ClipperLib.ExPolygon> listpgcompleto = new List<ClipperLib.ExPolygon>();
                    listpgcompleto.Add(pgcompleto);

                    // Each thread collects its own failing rectangles for this strip and merges
                    // them in the final delegate.
                    Parallel.For(initLon, endLon, () => { return new List<ClipperLib.ExPolygon>(); },
                        (longitude, loop, subtotal) =>
                        {
                            index++;
                            if (!ActiveWaitForm.Cancel)
                            {
                                if (ShowProgress)
                                    ActiveWaitForm.SetPanelProgressBar("Checking areas. Please wait...", 21600, index, AllowCancel, AllowCancel);

                                CoordsRange actualranges = new CoordsRange(Int16.MinValue, Int16.MinValue);
                                Dictionary<int, List<CoordsRange>> tolerateCoordsLatValue = new Dictionary<int, List<CoordsRange>>();
                                int maxlatitude = 10800;
                                for (int latitude = 0; latitude < maxlatitude; latitude++)
                                {
                                    if (ShowProgress &&  ActiveWaitForm.Cancel)
                                        break;
                                    int OutlayerTolerateCountLocal = 0;
                                    int missingCountLocal = 0;
                                    bool cellIsValid = true;

                                    // Cell centres: the lower-left corner plus half a minute in
                                    // each direction.
                                    double baseLatit = CoordsUtils.LinearMinuteToCoord(latitude, CoordType.Latitude) + 0.008333333767950535;
                                    double baseLongit = CoordsUtils.LinearMinuteToCoord(longitude, CoordType.Longitude) + 0.008333333767950535;

                                    // Here a cell without valid habitat fails, so it is cut out of
                                    // the niche.
                                    bool valid = habitatsCheckMatrix.GetValueAtMinutes(longitude, latitude);
                                    if (!valid)
                                    {
                                        cellIsValid = false;
                                    }
                                    else
                                    {
                                        // Same membership rule as area cleaning: area-applicable
                                        // ranges that have values, rebuilt for each cell.
                                        List<EnvironmentalVarRange> envrangesLocal = environmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnAreas && op.NumValidValues > 0).ToList();
                                        foreach (EnvironmentalVarRange EnvVarRange_V in envrangesLocal)
                                        {
                                            double value = EnvVarRange_V.variableAmbiental.getValueAtCoords(baseLongit, baseLatit);

                                            if (double.IsNaN(value) || double.IsInfinity(value))
                                            {
                                                if (EnvVarRange_V.MissingValueOption == EnvironmentalVarRange.MissingValueOptions.CleanAreaWhenMissing)
                                                {
                                                    cellIsValid = false;
                                                    break;
                                                }

                                                missingCountLocal++;
                                                if (missingCountLocal > environmentalVarRanges.CleanSettings.AllowedMissingVars)
                                                {
                                                    cellIsValid = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                if (!EnvVarRange_V.IsValidValue(value))
                                                    OutlayerTolerateCountLocal++;

                                                if (OutlayerTolerateCountLocal > environmentalVarRanges.CleanSettings.AllowedOutlierVars)
                                                {
                                                    cellIsValid = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (!ActiveWaitForm.Cancel && !cellIsValid)
                                    {
                                        // Same run-length grouping as in area cleaning:
                                        // consecutive failing latitudes share one rectangle.
                                        if (actualranges.End + 1 == latitude)
                                            actualranges.End = (short)latitude;
                                        else
                                        {
                                            actualranges = new CoordsRange((short)latitude, (short)latitude);
                                            if (!tolerateCoordsLatValue.ContainsKey(longitude))
                                                tolerateCoordsLatValue.Add(longitude, new List<CoordsRange>());
                                            tolerateCoordsLatValue[longitude].Add(actualranges);
                                        }
                                    }
                                }

                                foreach (int key in tolerateCoordsLatValue.Keys)
                                {
                                    if (AllowCancel && ActiveWaitForm.Cancel)
                                        break;
                                    foreach (CoordsRange range in tolerateCoordsLatValue[key])
                                    {

                                        if (AllowCancel && ActiveWaitForm.Cancel)
                                            break;

                                        // Each run of failing latitudes is unioned into the
                                        // thread's subtotal as one rectangle.
                                        subtotal = AddRangeToClean(subtotal, range, key);
                                    }
                                }
                            }
                            return subtotal;
                        },
                        (areasCell) =>
                        {
                            if (AllowCancel && ActiveWaitForm.Cancel) 
                                return;

                            // A single lock object for all strips; each thread merges into its own
                            // strip's slot.
                            lock (CellsToInvalidate)
                            {
                                CellsToInvalidate[division] = Clipping.GetUnion(CellsToInvalidate[division], areasCell);
                            }
                        });

                    // The strip minus its failing cells is the passing area, so from here on the
                    // slot holds passing polygons, not failing ones.
                    CellsToInvalidate[division] = Clipping.GetDifference(listpgcompleto, CellsToInvalidate[division]);
                });

            // This list gathers the passing areas of all strips, whatever its name.
            List<ClipperLib.ExPolygon> TotalInvalidatedPolygon = new List<ClipperLib.ExPolygon>();
            for (int i = 0; i < NUMDivisiones; i++)
                TotalInvalidatedPolygon.AddRange(CellsToInvalidate[i]);

            // The template is built even when the list is empty or the run was cancelled.
            visualTemplate = new VisualUserSelection("[ValidatedAreas]", "[ValidatedAreas]", ExPolygonF.ExPolygonListToExPolygonFList(TotalInvalidatedPolygon, MapProperties.DefaultIFactorGradesToInt));

            if (TotalInvalidatedPolygon.Count > 0 && !ActiveWaitForm.Cancel)
            {
                PotencialNiche = ExPolygonF.ExPolygonListToExPolygonFList(TotalInvalidatedPolygon, MapProperties.DefaultIFactorGradesToInt);
            }

            // Canceled and the return value both depend only on AllowCancel together with the
            // form's Cancel flag at the end.
            Canceled = AllowCancel && ActiveWaitForm.Cancel;
            return !(AllowCancel && ActiveWaitForm.Cancel);
        }

        /// <summary>
        /// Unions into FullSolution the rectangle of one longitude column covering latitude rows
        /// range.Init to range.End: longitude minute longitIndex to longitIndex+1, latitude minute
        /// range.Init to range.End+1. The edges are pushed out by 0.00001 degree so neighbouring
        /// rectangles overlap and merge in the union, then clamped to ±180 and ±90. Returns the
        /// union.
        /// </summary>
        public static List<ClipperLib.ExPolygon> AddRangeToClean(List<ClipperLib.ExPolygon> FullSolution, CoordsRange range, int longitIndex)
        {
            List<ClipperLib.IntPoint> invalidatedPoly = new List<ClipperLib.IntPoint>();

            double minLongitude;
            double maxLongitude;
            double minLatitude;
            double maxLatitude;
            double Epsilon = 0.00001;

            minLongitude = CoordsUtils.LinearMinuteToCoord(longitIndex, CoordType.Longitude) - Epsilon;
            maxLongitude = CoordsUtils.LinearMinuteToCoord(longitIndex + 1, CoordType.Longitude) + Epsilon;
            minLatitude = CoordsUtils.LinearMinuteToCoord(range.Init, CoordType.Latitude) - Epsilon;
            maxLatitude = CoordsUtils.LinearMinuteToCoord(range.End + 1, CoordType.Latitude) + Epsilon;

            if (minLongitude > 180) minLongitude = 180;
            if (minLongitude < -180) minLongitude = -180;
            if (maxLongitude > 180) maxLongitude = 180;
            if (maxLongitude < -180) maxLongitude = -180;
            if (minLatitude > 90) minLatitude = 90;
            if (minLatitude < -90) minLatitude = -90;
            if (maxLatitude > 90) maxLatitude = 90;
            if (maxLatitude < -90) maxLatitude = -90;

            //4 clockwise polygon points
            invalidatedPoly.Add(GeoGUIHelper.PointDToIntPoint(new PointD(minLongitude, minLatitude), MapProperties.DefaultIFactorGradesToInt));
            invalidatedPoly.Add(GeoGUIHelper.PointDToIntPoint(new PointD(minLongitude, maxLatitude), MapProperties.DefaultIFactorGradesToInt));
            invalidatedPoly.Add(GeoGUIHelper.PointDToIntPoint(new PointD(maxLongitude, maxLatitude), MapProperties.DefaultIFactorGradesToInt));
            invalidatedPoly.Add(GeoGUIHelper.PointDToIntPoint(new PointD(maxLongitude, minLatitude), MapProperties.DefaultIFactorGradesToInt));
            // The first point is repeated to close the ring.
            invalidatedPoly.Add(GeoGUIHelper.PointDToIntPoint(new PointD(minLongitude, minLatitude), MapProperties.DefaultIFactorGradesToInt));

            ClipperLib.ExPolygon polAddToClean = new ClipperLib.ExPolygon();
            polAddToClean.outer = invalidatedPoly;
            // One outer ring and no holes.
            polAddToClean.holes = null;

            var polAddToCleanList = new List<ClipperLib.ExPolygon>();
            polAddToCleanList.Add(polAddToClean);
            FullSolution = Clipping.GetUnion(polAddToCleanList, FullSolution);

            return FullSolution;
        }
        
        /// <summary>
        /// Shared cancel flag. The field is volatile so workers read the value written by the
        /// waiting thread rather than a cached one, and the class wrapper lets all lambdas share
        /// one instance.
        /// </summary>
        private class CancelTask
        {
            public volatile bool LocalCanceled = false;
        }

        /// <summary>
        /// Tests non-deleted samples against every sample-applicable range that has values and
        /// records failures in TaskReport. Settings decide which samples are checked, whether
        /// results change IsValid (only when ValidationEffects is Real), and whether placemarks
        /// mark the results. It returns true on every path; counts come back through
        /// MuestrasValidas and MuestrasInvalidas, and message is set only when a filter leaves
        /// nothing to check.
        /// </summary>
        public static bool CheckSamplesWithEnvironmentalRule(Form owner, ref MapMacroOperationList operationList, EnvironmentalVarRangeList environmentalVarRanges, out List<DataCleaningSampleItemReportStruct> TaskReport, out int MuestrasValidas, 
          out int MuestrasInvalidas, out string message, bool ShowProgress, bool showMessages)
        {
            TaskReport = new List<DataCleaningSampleItemReportStruct>();

            MuestrasValidas = 0;
            MuestrasInvalidas = 0;
            message = "";
            #region result



            // Takes only AddSample operations not marked Deleted; the cast to
            // MapFillSampleOperation relies on that operation type.
            List<MapFillSampleOperation> allSamples = operationList.getList().Where(sample => (sample.OperationType == OperationType.AddSample) && (!(sample as MapFillSampleOperation).Deleted)).Select(sample => sample as MapFillSampleOperation).ToList();

            if (allSamples == null || allSamples.Count == 0)
                return true;

            // With no sample-applicable variable, or with checking set to None, every sample
            // counts as valid and nothing changes.
            if (!environmentalVarRanges.Exists(op => op.variableAmbiental.AppliableOnSamples))
            {
                MuestrasValidas = allSamples.Count;
                return true;
            }

            EnvironmentVarsCheckingOptions CheckingOptions = environmentalVarRanges.CleanSettings;
            if (CheckingOptions.SamplesValidationOptions.SamplesToCheck == SamplesToCheckEnvironmentVars.None)
            {
                MuestrasValidas = allSamples.Count;
                return true;
            }


            // OnlyInvalid and OnlyValid narrow the set by each sample's current IsValid. An empty
            // result sets an informational message, shown in a box only when showMessages is on.
            if (CheckingOptions.SamplesValidationOptions.SamplesToCheck == SamplesToCheckEnvironmentVars.OnlyInvalid)
            {
                allSamples = allSamples.Where(sample => !sample.IsValid).ToList();
                if (allSamples == null || allSamples.Count == 0)
                {
                    message = "This map does not contain invalid occurrences to be checked.";
                    if (showMessages)
                        MessageBoxWF.Show(owner, message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                    return true;
                }

            }

            if (CheckingOptions.SamplesValidationOptions.SamplesToCheck == SamplesToCheckEnvironmentVars.OnlyValid)
            {
                allSamples = allSamples.Where(sample => sample.IsValid).ToList();
                if (allSamples == null || allSamples.Count == 0)
                {
                    message = "This map does not contain valid occurrences to be checked.";
                    if (showMessages)
                        MessageBoxWF.Show(owner, message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }

            }

            // Old placemarks (Point operations) are removed before new ones are added, so repeated
            // runs do not stack them.
            if (CheckingOptions.SamplesValidationOptions.DeletePreviousPlacemarks)
            {
                operationList.RemoveOperationsOfType(OperationType.Point);
            }

            int maxCount = allSamples.Count;
            int index = 0;

            foreach (MapFillSampleOperation sample in allSamples)
            {
                // Progress updates every 100 samples, with cancelling turned off on the panel.
                if (ShowProgress && index % 100 == 0)
                    ActiveWaitForm.SetPanelProgressBar("Checking occurrences. Please wait...", maxCount, index, false, false);
                index++;

                // Counts this sample's outlier variables, whatever its name.
                int AllowedOutlierVars = 0;

                bool checkPassed = true;
                #region Check environmental variables

                int missingCount = 0;
                List<EnvironmentalVarRange> envrangesLocal = environmentalVarRanges.Where(op => op.variableAmbiental.AppliableOnSamples && op.NumValidValues > 0).ToList();
                foreach (var envVarsummary in envrangesLocal)
                {
                    double value = envVarsummary.variableAmbiental.getValueAtCoords(sample.PointSampleF.X, sample.PointSampleF.Y);

                    // A missing value under CleanAreaWhenMissing fails the sample with a "Missing
                    // value" row. Otherwise it counts toward AllowedMissingVars and skips the
                    // outlier test for that variable.
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        if (envVarsummary.MissingValueOption == EnvironmentalVarRange.MissingValueOptions.CleanAreaWhenMissing)
                        {
                            checkPassed = false;
                            TaskReport.Add(new DataCleaningSampleItemReportStruct(sample, envVarsummary, "Missing value"));
                            break;
                        }

                        ++missingCount;
                        if (missingCount > environmentalVarRanges.CleanSettings.AllowedMissingVars)
                        {
                            checkPassed = false;
                            TaskReport.Add(new DataCleaningSampleItemReportStruct(sample, "Too many missing values"));
                            break;
                        }
                        continue;
                    }

                    // Every outlier adds a report row, even if the sample ends up passing. For
                    // example, with AllowedOutlierVars at 1, a single outlier is reported but the
                    // sample passes; a second outlier fails it.
                    if (!envVarsummary.IsValidValue(value))
                    {
                        TaskReport.Add(new DataCleaningSampleItemReportStruct(sample, envVarsummary.variableAmbiental.Name, value));
                        ++AllowedOutlierVars;
                    }

                    if (AllowedOutlierVars > environmentalVarRanges.CleanSettings.AllowedOutlierVars)
                    {
                        checkPassed = false;
                        break;
                    }
                }
                #endregion


                if (!checkPassed)
                {
                    MuestrasInvalidas++;
                    // Only Real effects change the sample: a failing sample gets IsValid and
                    // SetDynamicMarker set to false. Otherwise only the counts and the report
                    // change.
                    if (environmentalVarRanges.CleanSettings.ValidationEffects == ValidationEffectsOp.Real)
                    {
                        sample.SetDynamicMarker = false;
                        sample.IsValid = false;
                    }

                    if (environmentalVarRanges.CleanSettings.SamplesValidationOptions.AddPlacemarkToInvalidated)
                    {
                        var placemarkOp = MapOperationReg.CreatePlacemarkOp(sample.PointSampleF, (float)environmentalVarRanges.CleanSettings.SamplesValidationOptions.PlacemarkSize, environmentalVarRanges.CleanSettings.SamplesValidationOptions.PlacemarkInvalidatedColor.ToArgb());
                        operationList.AddOp(placemarkOp);
                    }
                }
                else
                {
                    MuestrasValidas++;
                    if (environmentalVarRanges.CleanSettings.ValidationEffects == ValidationEffectsOp.Real)
                    {
                        // A passing sample is set valid only if ManuallySet; other samples keep
                        // their current IsValid.
                        if (sample.ManuallySet)
                            sample.IsValid = true;
                    }

                    // Validated placemarks go only to samples that are valid after this step.
                    if (sample.IsValid && environmentalVarRanges.CleanSettings.SamplesValidationOptions.AddPlacemarkToValidated)
                    {
                        var placemarkOp = MapOperationReg.CreatePlacemarkOp(sample.PointSampleF, (float)environmentalVarRanges.CleanSettings.SamplesValidationOptions.PlacemarkSize, environmentalVarRanges.CleanSettings.SamplesValidationOptions.PlacemarkValidatedColor.ToArgb());
                        operationList.AddOp(placemarkOp);
                    }
                }


            }

            #endregion

            return true;
        }

        /// <summary>
        /// Runs occurrence cleaning with dispersal measures in place of environmental rasters. It
        /// creates one variable for each chosen dispersal type and computes their ranges from the
        /// samples only. It then checks the currently valid samples with no tolerance for missing
        /// or outlier values, changing their IsValid and placing markers on invalidated ones.
        /// </summary>
        public static void ApplyDispersalDataCleaningToMap(Form owner, HashSet<DispersalCapacityType> selectedTypes, MapMacroOperationList operationList, MapProperties mapproperties, bool ShowProgress, bool showMessages, bool AllowCancel, out bool Canceled, out int MuestrasValidas, out int MuestrasInvalidas, out string message)
        {
            // With no types chosen, the method returns here and reports every sample as valid.
            MuestrasValidas = operationList.GetAllSamples(true).Count;
            MuestrasInvalidas = 0;
            message = "";
            Canceled = false;

            if (selectedTypes == null || selectedTypes.Count == 0)
            {
                return;
            }

            List<IRaster2D> selectedVars = new List<IRaster2D>();

            //Add selected vars to a list
            if (selectedTypes.Contains(DispersalCapacityType.MeanDistanceBetweenSamples))
            {
                selectedVars.Add(new MeanDistanceBetweenSamples());
            }
            if (selectedTypes.Contains(DispersalCapacityType.LatitudinalDispersion))
            {
                selectedVars.Add(new LatitudinalDispersion());
            }
            if (selectedTypes.Contains(DispersalCapacityType.LongitudinalDispersion))
            {
                selectedVars.Add(new LongitudinalDispersion());
            }

            EnvironmentalVarRange.ValidationMode DefaultValidationMode = EnvironmentalVarRange.ValidationMode.Automatic;
            HashSet<EnvironmentalVarRange.ValidationMode> AllowedVarValidationModes = new HashSet<EnvironmentalVarRange.ValidationMode>();
            AllowedVarValidationModes.Add(EnvironmentalVarRange.ValidationMode.Custom);
            AllowedVarValidationModes.Add(EnvironmentalVarRange.ValidationMode.QuartileOutliers);
            AllowedVarValidationModes.Add(EnvironmentalVarRange.ValidationMode.JackKnifeOutliers);
            AllowedVarValidationModes.Add(EnvironmentalVarRange.ValidationMode.Automatic);
            EnvironmentalVarRangeList EnvironmentalVarRanges = new EnvironmentalVarRangeList();
            // Strict settings: zero missing and zero outlier variables allowed, old placemarks
            // removed, only currently valid samples checked, and results applied to the samples.
            EnvironmentalVarRanges.CleanSettings.AllowedMissingVars = 0;
            EnvironmentalVarRanges.CleanSettings.AllowedOutlierVars = 0;
            EnvironmentalVarRanges.CleanSettings.CleanDataIfAllMissing = false;
            EnvironmentalVarRanges.CleanSettings.CleanDataWhenMissingValue = false;
            EnvironmentalVarRanges.CleanSettings.SamplesValidationOptions.AddPlacemarkToInvalidated = true;
            EnvironmentalVarRanges.CleanSettings.SamplesValidationOptions.DeletePreviousPlacemarks = true;
            EnvironmentalVarRanges.CleanSettings.SamplesValidationOptions.Enabled = true;
            EnvironmentalVarRanges.CleanSettings.SamplesValidationOptions.SamplesToCheck = SamplesToCheckEnvironmentVars.OnlyValid;
            EnvironmentalVarRanges.CleanSettings.ValidationEffects = ValidationEffectsOp.Real;

            // Reset before computing, so a cancel or a null result reports 0 valid samples.
            MuestrasValidas = 0;
            // Ranges come from samples only, with no exclusion matrix.
            EnvironmentalVarRanges = GetEnvironmentalRangesOfPresence(operationList, mapproperties, selectedVars, ref EnvironmentalVarRanges, null, DefaultValidationMode, EnvironmentalVarRange.RangeEvalMode.OnlySamples, ShowProgress, AllowCancel, out Canceled);
            if (Canceled || EnvironmentalVarRanges == null)
                return;
            // After the ranges are computed, every range accepts the same four validation modes
            // and is set to Automatic.
            EnvironmentalVarRanges.ForEach(r => r.AcceptedModes = AllowedVarValidationModes);
            EnvironmentalVarRanges.ForEach(r => r.SelectedValidationStyle = EnvironmentalVarRange.ValidationMode.Automatic);

            List<DataCleaningSampleItemReportStruct> placeholder = null;
            // The report list is discarded; only the counts and the message go back to the caller.
            CheckSamplesWithEnvironmentalRule(owner, ref operationList, EnvironmentalVarRanges, out placeholder, out MuestrasValidas, out MuestrasInvalidas, out message, ShowProgress, showMessages);
            return;
        }
    }
}
