/*
 * Computes variance inflation factors, a common-cover score and a pairwise correlation list for a
 * set of rasters by sampling their values at shared cells. Sampling runs on a background Task
 * while the calling thread polls every 200 or 500 ms to refresh the wait form and to pass
 * cancellation through a shared flag object. Global sampling walks one fixed grid over the union
 * extent of all rasters. Area and map sampling walks the occupied ranges of a rasterized map. In
 * both paths a cell ID names the same location for every variable. Each variable's samples are
 * converted to z-scores, intersected by cell ID and passed to MatrixUtils for VIF; when VIF fails,
 * a pairwise regression report is filled instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TorleNo;
using System.Threading.Tasks;
using System.Threading;
using ModestRLib.Geometry;
using ModestRLib.Rasters;

namespace ModestRLib.VIF
{
    /// <summary>
    /// All members are static, so concurrent calls share CurrentLoadingVariable. Failures caught
    /// around the background tasks reach callers as a new Exception whose message joins the inner
    /// messages.
    /// </summary>
    public class VarianceInflationFactor2D
    {
        public const double VIFWarningValue = 30.0;
        /// <summary>
        /// Minimum share of cells common to all variables, relative to the best-sampled variable,
        /// below which InternGetVarianceInflationFactor refuses to compute VIF.
        /// </summary>
        public const double MINPERCENTVALUESINCOMMON = 0.5;
        /// <summary>
        /// Threshold on the highest pairwise squared coefficient above which DetectarCorrelacion
        /// reports correlation.
        /// </summary>
        public const double RLIMITCORRELATION = 0.8;
        public const double MAXALLOWEDVIF = 10000;
        /// <summary>
        /// Target upper bound on sampled cells per variable; both samplers derive their grid step
        /// or skip count from it.
        /// </summary>
        private const int MAXNUMCELLVALUESFORVIFSAMPLE = 200000;
     
        /// <summary>
        /// Name shown in the loading message. It is written by whichever sampling thread last
        /// started a variable, so with parallel loading it only approximates the one in progress.
        /// </summary>
        private static string CurrentLoadingVariable = null;

        /// <summary>
        /// Samples all variables on a global grid in a background task and returns their VIF
        /// report. Returns null on empty input or cancellation, and an invalid report flagged
        /// NoDataError when a variable has no non-null values. The wait form is polled every 200
        /// ms; its Cancel flag starts a cooperative stop that escalates to aborting the sampling
        /// threads if the task has not finished within 2 s.
        /// </summary>
        public static VarianceInflationFactor2DReport GetGlobalVarianceInflationFactor(List<IRaster2D> InitialselectedVars, MapMacroOperationList operationList, bool ShowProgress, bool Interactive, bool AllowCancel, out bool Canceled)
        {
            // Grid step in linear minutes, chosen so the grid holds roughly
            // MAXNUMCELLVALUESFORVIFSAMPLE points. It is 0 for a null or empty list, which the
            // check below handles before the step is used.
            int minutesCellWitdh = EstimateMinutesToGlobalCellSamples(InitialselectedVars, MAXNUMCELLVALUESFORVIFSAMPLE);

            Canceled = false;
            if (InitialselectedVars == null || InitialselectedVars.Count == 0)
                return null;

            // Shared between this thread and the sampler: the sampler polls Cancel and records its
            // worker threads in HilosGenerados so they can be aborted.
            ExternStatusTask tmpCanceled = new ExternStatusTask();
           
           
            // The task is created unstarted so that Start runs inside the try, where Wait surfaces
            // its faults as AggregateException.
            Task<GetSampleCellValuesResult> taskuno = new Task<GetSampleCellValuesResult>(() =>
                {
                    
                    return GetSampleCellValues(InitialselectedVars, operationList, ref   tmpCanceled, minutesCellWitdh);
                });
            try {
                
                taskuno.Start();
                // Seeds the message before the first refresh; worker threads overwrite it as they
                // start each variable.
                CurrentLoadingVariable = InitialselectedVars[0].Name;
                // Wait(200) returns false on timeout and rethrows a task fault as
                // AggregateException, so this loop both paces UI refreshes and detects failure.
                while (!taskuno.Wait(200))
                {
                    ActiveWaitForm.RefreshWaitForm("Loading variable " + CurrentLoadingVariable + ". Please wait....");
                    if (ActiveWaitForm.Cancel) 
                    { 
                        Canceled = true;
                        // Volatile flag read by the sampler before each variable and between grid
                        // points, so it stops cooperatively.
                        tmpCanceled.Cancel = true;
                        ActiveWaitForm.RefreshWaitForm("Cancelling process. Please wait....");
                        // Pumps pending UI messages so the new text is painted while this thread
                        // blocks below.
                        Application.DoEvents();
                        // Cooperative cancellation gets 2 s. Only after that are the recorded
                        // worker threads aborted, with any failure of the abort swallowed,
                        // followed by one more 2 s wait.
                        if (!taskuno.Wait(2000))
                        {
                            if (tmpCanceled.HilosGenerados != null)
                            {
                                try
                                {
                                    Parallel.ForEach(tmpCanceled.HilosGenerados, delegate(Thread hilo)
                                    {
                                        hilo.Abort();
                                    });
                                }
                                catch { }
                                taskuno.Wait(2000);
                            }
                        }
                        // Cancellation returns null whether or not the task has stopped; the
                        // task's result is never read.
                        return null;
                    }
                }
            }
            catch (Exception ex) { 
            
                // Flattens the fault into one message: the outer text first, then each inner
                // exception's message followed by a newline. Handle returning true marks every
                // inner exception handled, so Handle itself does not rethrow.
                string errormsg = ex.Message;
                if (ex is AggregateException)
                {
                    (ex as AggregateException).Handle(x =>
                    {
                        errormsg += x.Message + Environment.NewLine;
                        return true; 
                    });
                        
                    
                }
                
                // The original exception type and stack are not kept; callers get only the
                // combined message.
                throw new Exception(errormsg);
            }
           // Result does not block here, since the loop exits only after Wait returned true.
           GetSampleCellValuesResult  CellValues = taskuno.Result;
           if (CellValues == null) return null;
           // The sampler sets Error only when a variable has no non-null values, so NoDataError
           // mirrors NotEnoughData.
           if (CellValues.Error)
           {
               VarianceInflationFactor2DReport res1 = new VarianceInflationFactor2DReport();
               res1.ValidVIF = false;
               res1.NoDataError = CellValues.NotEnoughData;
               return res1;
           }
           if (Canceled)
           {
               return null;
           }

           // Sampled cells go straight into the VIF computation, where the common-cover check is
           // applied.
           return InternGetVarianceInflationFactor(InitialselectedVars, operationList, CellValues.CellListByVar);
              


        }

        /// <summary>
        /// Runs the same global sampling as GetGlobalVarianceInflationFactor and returns
        /// per-variable minimum common cover and pairwise correlations through out parameters. Both
        /// outs stay null on empty input, cancellation, a sampling error or a null result.
        /// </summary>
        public static void GetCommonCoverPercentsAndCorrelMatrix(List<IRaster2D> InitialselectedVars, MapMacroOperationList operationList, bool Interactive, bool AllowCancel, out bool Canceled, out Dictionary<IRaster2D, double> commonCoverPercent, out List<EnvVarCorrelationData> correlMatrix)
        {
            commonCoverPercent = null;
            correlMatrix = null;
            Canceled = false;
            if (InitialselectedVars == null || InitialselectedVars.Count == 0)
                return;
            // One variable needs no sampling: its cover is 1.0 and the correlation list is empty,
            // whereas GetCorrelationMatrix returns null for one variable.
            if (InitialselectedVars.Count == 1)
            {
                 commonCoverPercent =  new Dictionary<IRaster2D,double>();
                 correlMatrix = new List<EnvVarCorrelationData>();
                commonCoverPercent.Add(InitialselectedVars[0], 1.0);
                return;
            }
            int minutesCellWitdh = EstimateMinutesToGlobalCellSamples(InitialselectedVars, MAXNUMCELLVALUESFORVIFSAMPLE);
             

            ExternStatusTask tmpCanceled = new ExternStatusTask();
            Task<GetSampleCellValuesResult> taskuno = new Task<GetSampleCellValuesResult>(() =>
            {
                return GetSampleCellValues(InitialselectedVars, operationList, ref tmpCanceled, minutesCellWitdh);
            });
            try
            {
                taskuno.Start();
                CurrentLoadingVariable = InitialselectedVars[0].Name;
                while (!taskuno.Wait(200))
                {
                    // Without Interactive the loop only waits: no cancellation is possible and the
                    // wait form is not touched.
                    if (Interactive)
                    {
                        if (ActiveWaitForm.Cancel)
                        {
                            Canceled = true;
                            tmpCanceled.Cancel = true;
                            // Returns without waiting for the task. The sampler sees the flag and
                            // stops on its own threads, while the out parameters stay null.
                            return;
                       
                        }
                        ActiveWaitForm.RefreshWaitForm2("Loading variables", "Loading variables. Please wait....", AllowCancel, AllowCancel);
                    }
                }
            }
            catch (Exception ex)
            {

                string errormsg = ex.Message;
                if (ex is AggregateException)
                {
                    (ex as AggregateException).Handle(x =>
                    {
                        errormsg += x.Message + Environment.NewLine;
                        return true;
                    });
                    
                }

                throw new Exception(errormsg);
            }
            GetSampleCellValuesResult CellValues = taskuno.Result;
            if (CellValues == null)
                return;
            if (CellValues.Error)
      
               return;
            if (Canceled)
            {
              
                return ;
            }
            // Both results come from the same z-scored samples, so the cover fractions and the
            // correlations refer to one set of cells.
            commonCoverPercent = GetMinCommonCoverPercents(CellValues.CellListByVar);
            correlMatrix = GetCorrelationMatrix(CellValues.CellListByVar);
        }

        /// <summary>
        /// For each variable, returns the smallest fraction of its sampled cells that any single
        /// other variable also sampled. Example: A has 100 cells and shares 80 with B and 60 with
        /// C, so A gets 0.6. A variable with no sampled cells computes 0/0 and gets NaN, because
        /// Math.Min passes NaN through.
        /// </summary>
        public static Dictionary<IRaster2D, double> GetMinCommonCoverPercents(Dictionary<IRaster2D, Dictionary<int, double>> SampleCellValues)
        {
            // With one variable there is nothing to intersect; 1.0 marks full cover.
            if (SampleCellValues.Count == 1)
            {

                Dictionary<IRaster2D, double> resu = new Dictionary<IRaster2D, double>();
                resu.Add(SampleCellValues.Keys.First(), 1.0);
                return resu;
            }
            Dictionary<IRaster2D, double> results = new Dictionary<IRaster2D, double>();

            Parallel.ForEach(SampleCellValues.Keys, delegate(IRaster2D variableAmb1)
            {
                double Min = double.MaxValue;
                // HashSet copy of this variable's cell IDs; Intersect on it counts the distinct
                // shared IDs.
                HashSet<int> ListaPuntos = new HashSet<int>(SampleCellValues[variableAmb1].Keys);
                foreach (IRaster2D variableAmb2 in SampleCellValues.Keys)
                {
                    if (variableAmb1 == variableAmb2) continue;
                    double commonSamplesNum = ListaPuntos.Intersect(SampleCellValues[variableAmb2].Keys).Count();
                    // commonSamplesNum is a double, so the division is fractional rather than
                    // integer.
                    Min = Math.Min(Min, commonSamplesNum / ListaPuntos.Count);
                }
                // Dictionary is not thread-safe, so inserts from the parallel iterations are
                // serialized. Each key is added once because each dictionary key is visited once.
                lock (results) {
                    results.Add(variableAmb1, Min);
                }

            });

            return results;

        }

        /// <summary>
        /// Builds one EnvVarCorrelationData per unordered pair of variables, with a signed
        /// coefficient computed over the cells both variables sampled. Pairs sharing fewer than 2
        /// cells get 0.0. Returns null for a single variable and an empty list for no variables.
        /// </summary>
        public static List<EnvVarCorrelationData> GetCorrelationMatrix(Dictionary<IRaster2D, Dictionary<int, double>> SampleCellValues)
        {
            List<EnvVarCorrelationData> result = new List<EnvVarCorrelationData>();
            if (SampleCellValues.Count == 1)
            {
                return null;
            }
            Parallel.ForEach(SampleCellValues.Keys, delegate(IRaster2D variableAmb1)
            {
                foreach (IRaster2D variableAmb2 in SampleCellValues.Keys)
                {
                    if (variableAmb1 == variableAmb2) continue;
                    // This early check only skips work already done for the pair. Two threads can
                    // still compute the same pair; the guarded add at the end settles that.
                    lock (result)
                    {
                        if (result.Exists(op => op.IsFor(variableAmb1, variableAmb2)))
                        {
                            continue;
                        }
                    }
                    // Intersects this pair's cell IDs so both arrays below hold values from the
                    // same cells.
                    HashSet<int> ListaPuntos = new HashSet<int>(SampleCellValues[variableAmb1].Keys);
                    ListaPuntos.IntersectWith(SampleCellValues[variableAmb2].Keys);
                    int commonSamplesNum = ListaPuntos.Count;
                    if (commonSamplesNum < 2)
                    {
                        lock (result)
                        {
                            if (!result.Exists(op => op.IsFor(variableAmb1, variableAmb2))) result.Add(new EnvVarCorrelationData(variableAmb1, variableAmb2, 0.0));
                        }
                        continue;
                    }
                    double[] v1Data = new double[commonSamplesNum];
                    double[] v2Data = new double[commonSamplesNum];
                    // One ID array fixes the order, so v1Data[i] and v2Data[i] always come from
                    // the same cell.
                    int[] puntos = ListaPuntos.ToArray();
                    Parallel.For(0, commonSamplesNum, delegate(int i)
                    {
                        v1Data[i] = SampleCellValues[variableAmb1][puntos[i]];
                        v2Data[i] = SampleCellValues[variableAmb2][puntos[i]];
                    }); 
                    double b,r ,a;
                    // The first output is treated as a squared coefficient and the second as the
                    // source of the sign. This matches DetectarCorrelacion, which reads the first
                    // output as r_cuad.
                    MathUtils.EstadisticosCalc.RegresionLineal(v1Data, v2Data, out b, out r, out a);
                    // The square root gives the magnitude, capped at 1. Example: outputs 0.64 and
                    // -1.2 give a coefficient of -0.8.
                    double correl = Math.Min(Math.Sqrt(b), 1);
                    if (r < 0) correl = -correl;
                    lock (result)
                    {
                        // the reverse pair may have been computed meanwhile on another thread
                        if (!result.Exists(op => op.IsFor(variableAmb1, variableAmb2))) result.Add(new EnvVarCorrelationData(variableAmb1, variableAmb2, correl));
                    }
                }
            });

            return result;


        }

        /// <summary>
        /// Picks the global sampling grid step in linear minutes. If every variable has fewer than
        /// MaxNumCellValues non-null values, the step is the finest cell size, floored and at least
        /// 1. Otherwise it is the side of a square cell that splits the scaled extent into about
        /// MaxNumCellValues cells, clamped to 1..60. Any exception gives 40.
        /// </summary>
        public static int EstimateMinutesToGlobalCellSamples(List<IRaster2D> InitialselectedVars, int MaxNumCellValues)
        {
            try
            {
                if (InitialselectedVars == null || InitialselectedVars.Count == 0) return 0;
                // Takes the largest count, so the cap is judged against the densest raster.
                long MaxNumValues = InitialselectedVars.Max(op => op.CountNonNullValues());
                if (MaxNumValues < MaxNumCellValues)
                {
                    int opcion1 = (int)Math.Max(1, Math.Floor(InitialselectedVars.Min(op => op.CellSizeMinutes)));
                    return opcion1;
                }
                // Uses the widest width and the tallest height separately, so the area can exceed
                // any single raster's bounds. Example: width 40 and height 30 give 40*30*3600/1.5
                // = 2,880,000.
                double projectArea = InitialselectedVars.Max(op => op.getBounds().Width) * InitialselectedVars.Max(op => op.getBounds().Height) * 3600 / 1.5;
                // Continuing the example with MaxNumCellValues 200000: sqrt(2,880,000/200000) =
                // sqrt(14.4) ≈ 3.79, whose ceiling is 4.
                int opcion2 = (int)Math.Ceiling(Math.Sqrt(projectArea / MaxNumCellValues));
                // The lower clamp keeps the step positive, which the sampling loops need in order
                // to end; an empty extent gives 0 before this clamp.
                if (opcion2 <= 0) opcion2 = 1;
                if (opcion2 > 60) opcion2 = 60;
                return opcion2;
            }
            catch { 
              return   40;
            }
        }

        /// <summary>
        /// Computes VIF over the cells covered by the given polygons. It resets the raster cancel
        /// flag and sets four progress steps before delegating.
        /// </summary>
        public static VarianceInflationFactor2DReport GetAreaVarianceInflationFactor(List<IRaster2D> InitialselectedVars, List<ExPolygonF> Area, MapProperties mapproperties, MapMacroOperationList operationList, bool ShowProgress, ref VIFCalculationStatus VIFCalculatingStatus)
        {
            VIFCalculatingStatus.Cancelraster.Cancel = false;
            VIFCalculatingStatus.MaxSteps = 4; 
            return GetMapOrAreaVarianceInflationFactor(InitialselectedVars, Area, mapproperties, operationList, VIFRasterMode.Areas, ShowProgress, ref VIFCalculatingStatus);
        }

        /// <summary>
        /// Same as the polygon overload, but rasterizes the whole map built from operationList
        /// instead of given polygons.
        /// </summary>
        public static VarianceInflationFactor2DReport GetAreaVarianceInflationFactor(List<IRaster2D> InitialselectedVars, MapProperties mapproperties, MapMacroOperationList operationList, bool ShowProgress,  ref VIFCalculationStatus VIFCalculatingStatus)
        {
             VIFCalculatingStatus.Cancelraster.Cancel = false;
             VIFCalculatingStatus.MaxSteps = 4; 
             return GetMapOrAreaVarianceInflationFactor(InitialselectedVars, null, mapproperties, operationList, VIFRasterMode.Map, ShowProgress, ref VIFCalculatingStatus);
        }

        /// <summary>
        /// Runs the map or area computation. When progress is shown, a second task drives the wait
        /// form every 100 ms until the computation ends or the form is cancelled.
        /// </summary>
        private static VarianceInflationFactor2DReport GetMapOrAreaVarianceInflationFactor(List<IRaster2D> InitialselectedVars, List<ExPolygonF> Area, MapProperties mapproperties, MapMacroOperationList operationList, VIFRasterMode rasterMode, bool Showprogress, ref VIFCalculationStatus VIFCalculatingStatus)
        {

            // Lambdas cannot capture a ref parameter, so the progress task reads the status
            // through this local.
            VIFCalculationStatus localVIFCalculatingStatus = VIFCalculatingStatus;
            VIFCalculatingStatus.Status = "Loading data. Please wait....";
              VarianceInflationFactor2DReport result = null;
              if (!Showprogress) { 
                  // Without progress, the computation runs on this thread with the local passed by
                  // ref.
                  result = GetMapOrAreaVarianceInflationFactor(InitialselectedVars, Area, mapproperties, operationList, rasterMode,  ref localVIFCalculatingStatus);
                  return result;
              }
              CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken stopupdateToken = cts.Token;

            // The progress value x climbs by one per 100 ms tick while it is below Step*100,
            // against a maximum of MaxSteps*100. With Step 2 the bar moves smoothly up to 200 of
            // 400 instead of jumping.
            Task taskupdateprogress = new Task(() =>
            {
                int x = 1;
                int pmax = localVIFCalculatingStatus.MaxSteps * 100;
                while (!ActiveWaitForm.Cancel && !stopupdateToken.IsCancellationRequested)
                {

                    if (localVIFCalculatingStatus.Step * 100 > x) x++;
                    if (!localVIFCalculatingStatus.Canceled)
                    {
                        Application.DoEvents();
                        ActiveWaitForm.SetPanelProgressBar(localVIFCalculatingStatus.Status, pmax, x, true, true); ;
                        // A cancel from the form is forwarded through CancelTask and ends the
                        // progress loop at once.
                        if (ActiveWaitForm.Cancel) { localVIFCalculatingStatus.CancelTask(); return; }
                    }
                    else
                    {
                        ActiveWaitForm.RefreshWaitForm("Canceling task. Please wait...");
                    }
                    Thread.Sleep(100);
                }

            });
            taskupdateprogress.Start();
           
            try
            {
                 result =  GetMapOrAreaVarianceInflationFactor(InitialselectedVars, Area, mapproperties, operationList, rasterMode,  ref VIFCalculatingStatus);
            }
            finally
            {
              // finally stops the progress loop even when the computation throws, and waits at
              // most 1 s for it.
              cts.Cancel();
              taskupdateprogress.Wait(1000);
            }
            return result;
        
        }

        /// <summary>
        /// Rasterizes the areas or the map while, in a 64-bit process, a second task loads the
        /// variables in parallel. It then samples the occupied cells on a background task and hands
        /// the values to InternGetVarianceInflationFactor. Step moves through 1, 2, 3 and 4 across
        /// these stages. Null means empty input, cancellation or no samples.
        /// </summary>
        private static VarianceInflationFactor2DReport GetMapOrAreaVarianceInflationFactor(List<IRaster2D> InitialselectedVars, List<ExPolygonF> Area, MapProperties mapproperties, MapMacroOperationList operationList, VIFRasterMode rasterMode, ref VIFCalculationStatus calculationStatus)
                {
                    if (InitialselectedVars == null || InitialselectedVars.Count == 0)
                        return null;

                    RasteredMapSparseMatrix rasterizedMap;

                    try
                    {
                        VIFCalculationStatus localcalculationStatus = calculationStatus;
                        // Created unstarted. In a 32-bit process it is never started, and
                        // variables are loaded later inside the sampler instead.
                        Task<Exception> runningpreload = new Task<Exception>(() =>
                            {
                                return PreloadVars(InitialselectedVars, operationList, ref localcalculationStatus);
                            });
                        if (Environment.Is64BitProcess)
                        {
                            runningpreload.Start();
                        }
                        calculationStatus.Step = 1;
                        if (rasterMode == VIFRasterMode.Areas)
                        {
                            calculationStatus.Status = "Rasterizing areas. Please wait....";
                            rasterizedMap = RasterizeAreas(Area, mapproperties, ref calculationStatus.Cancelraster);
                        }
                        else
                        {
                            calculationStatus.Status = "Rasterizing map. Please wait....";
                            rasterizedMap = RasterizeMap(operationList, mapproperties, ref calculationStatus.Cancelraster);
                        }
                        calculationStatus.Step = 2;
                        // Is64BitProcess guards every use of runningpreload: in a 32-bit process
                        // the task is never started, so waiting on it or reading Result would
                        // never complete.
                        while (Environment.Is64BitProcess && !runningpreload.Wait(200) && !calculationStatus.Canceled)
                        {
                            calculationStatus.Status = "Loading variables. Please wait....";
                        }
                        // PreloadVars returns its failure instead of throwing. Rethrowing it here
                        // routes it through the catch below, which wraps it again.
                        if (Environment.Is64BitProcess && runningpreload.IsCompleted && runningpreload.Result != null)
                            throw runningpreload.Result;

                    }
                    catch (Exception ex)
                    {

                        string errormsg = ex.Message;
                        if (ex is AggregateException)
                        {
                            (ex as AggregateException).Handle(x =>
                            {
                                errormsg += x.Message + Environment.NewLine;
                                return true;
                            });
                        
                        }

                        throw new Exception(errormsg);
                    }
                      calculationStatus.Step = 3;
                    calculationStatus.Status = "Getting values for selected area. Please wait...";
                    // Cancellation during rasterizing or preloading is honoured here, before
                    // sampling starts.
                    if (calculationStatus.Canceled)
                        return null;
                    Task<Dictionary<IRaster2D, Dictionary<int, double>>> latask = new Task<Dictionary<IRaster2D, Dictionary<int, double>>>(() =>
                        {
                            return GetSampleCellValues(InitialselectedVars, rasterizedMap, operationList, MAXNUMCELLVALUESFORVIFSAMPLE);
                        });
                    try
                    {
                        latask.Start();
                        CurrentLoadingVariable = InitialselectedVars[0].Name;
                        while (!latask.Wait(500)) { 
                            // Step creeps up by one per 500 ms of sampling and stops at 75.
                            if (calculationStatus.Step < 75) calculationStatus.Step++;
                            calculationStatus.Status = "Getting values for selected area. Please wait...";
                        }
                        
                    }
                    catch (Exception ex)
                    {

                        string errormsg = ex.Message;
                        if (ex is AggregateException)
                        {
                            (ex as AggregateException).Handle(x =>
                            {
                                errormsg += x.Message + Environment.NewLine;
                                return true;
                            });

                        }

                        throw new Exception(errormsg);
                    }
                    calculationStatus.Step = 4;
                    Dictionary<IRaster2D, Dictionary<int, double>> CellValues = latask.Result;
                    if (CellValues == null)
                        return null;
                    calculationStatus.Status = "Calculating VIF for variables. Please wait....";
                    return InternGetVarianceInflationFactor(InitialselectedVars, operationList, CellValues);
              
 
        }

        /// <summary>
        /// Loads, in list order, every variable that is not yet loaded or is calculated from the
        /// map. Failures are returned, not thrown, so the task's Result carries them, and the first
        /// failure stops the loop. Cancellation returns null, which the caller does not treat as an
        /// error.
        /// </summary>
        private static Exception PreloadVars(List<IRaster2D> InitialselectedVars, MapMacroOperationList operationList, ref VIFCalculationStatus calculationStatus) { 
           string errorString = "";
           try
          {

             foreach (IRaster2D variableAmbiental in InitialselectedVars)
             {
                 if (calculationStatus.Canceled) return null;
                 if (!variableAmbiental.IsLoaded() || variableAmbiental.CalculatedFromMap)
                 {
                     CurrentLoadingVariable = variableAmbiental.Name;
                     try
                     {
                            variableAmbiental.LoadVariable(operationList);
                        
                     }
                     catch (Exception ex)
                     {
                         errorString = "Error: File data for variable '" + variableAmbiental.Name + "' cannot be loaded. Error returned: " + ex.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue.";


                         return new Exception(errorString);
                     }
                     
                 }
             }
            }
          catch (Exception ex)
          {

              string errormsg = ex.Message;
              if (ex is AggregateException)
              {
                  (ex as AggregateException).Handle(x =>
                  {
                      errormsg += x.Message + Environment.NewLine;
                      return true;
                  });

              }

              return new Exception(errormsg);
          }

          return null;
        }

        /// <summary>
        /// Rasterizes the polygons into a sparse matrix of occupied cells. Above 1,000,000 vertices
        /// in total, the fast rasterizer is used directly. Below that, the regular rasterizer runs
        /// and any exception from it falls back to the fast one. An empty result throws.
        /// </summary>
        private static RasteredMapSparseMatrix RasterizeAreas(List<ExPolygonF> Area, MapProperties mapproperties,  ref TaskUtils.ExternCancelation extercancel)
        {
            
          
            GDIRasterizer rasterizer = new GDIRasterizer(mapproperties, ref extercancel);
            RasteredMapSparseMatrix tmpresult = null;
            Dictionary<PolygonType, double> ResultingAreasByType = null;

            int  totalPoints = ModestRLib.Geometry.GeometryUtils.TotalVertices(Area);
            if (totalPoints > 1000e3)
            {
                rasterizer.FASTRasterizePolygons(null, Area, ref tmpresult, ref ResultingAreasByType);
            }
            else
            {
                try
                {
                    rasterizer.RasterizePolygons(null, Area, ref tmpresult, ref ResultingAreasByType);
                }
                catch { 
                
                    rasterizer.FASTRasterizePolygons(null, Area, ref tmpresult, ref ResultingAreasByType);
                }
            }
            if (tmpresult.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the selected areas. This can be caused by too small areas (smaller than 1'x1').");
               
            }
            return tmpresult;

        }

        

        /// <summary>
        /// Rasterizes the whole map defined by the operation list; an empty result throws the same
        /// message as RasterizeAreas.
        /// </summary>
        private static RasteredMapSparseMatrix RasterizeMap(MapMacroOperationList mapa, MapProperties mapproperties,  ref TaskUtils.ExternCancelation extercancel)
        {
            
            GDIRasterizer rasterizer = new GDIRasterizer(mapa, mapproperties, ref extercancel);
            RasteredMapSparseMatrix tmpresult = null;
            Dictionary<PolygonType, double> ResultingAreasByType = new Dictionary<PolygonType, double>();
            bool ElevationExist;
            rasterizer.RasterizeMap(null, out tmpresult, out ResultingAreasByType, true, out ElevationExist);
            if (tmpresult.RasteredMapIsEmpty())
            {
                throw new Exception("Error: Cannot detect valid areas on the selected areas. This can be caused by too small areas (smaller than 1'x1').");
                
            }
            return tmpresult;
          
        }

        /// <summary>
        /// Intersects the cell IDs of all selected variables and requires at least 2 common cells.
        /// It also requires a common share of at least MINPERCENTVALUESINCOMMON of the largest
        /// sample. It then builds a cells-by-variables matrix and asks MatrixUtils for VIF. When
        /// VIF comes back null or with a NaN, the report stays invalid and carries the strongest
        /// pairwise correlation instead.
        /// </summary>
        private static VarianceInflationFactor2DReport InternGetVarianceInflationFactor(List<IRaster2D> InitialselectedVars, MapMacroOperationList operationList,  Dictionary<IRaster2D, Dictionary<int, double>> SampleCellValues)
        {
            double[][] dataMatrix;
            List<int> ListaPuntos; 
            VarianceInflationFactor2DReport result = new VarianceInflationFactor2DReport();
            result.CorrelationDetected = false;
            result.ValidVIF = false;
            // The denominator of the common share is the largest per-variable sample, not the
            // whole grid.
            double ElementosDisponibles = SampleCellValues.Values.Max(op => op.Count);
            // SampleCellValues must hold an entry for every selected variable, or the dictionary
            // lookup throws KeyNotFoundException.
            HashSet<int> commonpoints = new HashSet<int>(SampleCellValues[InitialselectedVars[0]].Keys);
            for (int i = 1; i < InitialselectedVars.Count; i++)
            {
                commonpoints.IntersectWith(SampleCellValues[InitialselectedVars[i]].Keys);
            }
            double commonSamplesNum = commonpoints.Count;
            if (commonSamplesNum < 2)
            {
                result.NoDataError = true;
                return result;
            }
            // Example: with a largest sample of 1000 cells and 450 cells common to all, the share
            // is 0.45, below 0.5. The report is returned with NotEnoughCommonPointsError set and
            // ValidVIF false.
            result.CommonPointsPercent = commonSamplesNum / ElementosDisponibles;
            if (result.CommonPointsPercent < MINPERCENTVALUESINCOMMON)
            {
                result.NotEnoughCommonPointsError = true;
                return result;

            }
            dataMatrix = new double[(int)commonSamplesNum][];
            // ListaPuntos fixes the row order. Column order follows InitialselectedVars, which the
            // VIF loop below relies on.
            ListaPuntos = commonpoints.ToList();
            // Each iteration writes only its own row, so the parallel fill needs no lock.
            Parallel.For(0, (int)commonSamplesNum, delegate(int i)
            {
                int varCount = 0;
                dataMatrix[i] = new double[InitialselectedVars.Count];
                foreach (IRaster2D variableAmbiental in InitialselectedVars)
                {
                    dataMatrix[i][varCount] = SampleCellValues[variableAmbiental][ListaPuntos[i]];
                    varCount++;
                }
            });
            double[] VIF = MatrixUtils.MatrixCalculus.CalculateVIF(dataMatrix);
            if (VIF == null || VIF.ToList().Exists(op => double.IsNaN(op)))
            {
                // ValidVIF stays false on this path. CorrelationDetected is true only when some
                // pair's squared coefficient exceeds RLIMITCORRELATION.
                result.CorrelationDetected = DetectarCorrelacion(dataMatrix, InitialselectedVars, out  result.CorrelationReport);
                return result;
            }
            int j = 0;
            result.ValidVIF = true;
            // VIF[j] belongs to the j-th matrix column, which is the j-th variable of
            // InitialselectedVars.
            foreach (IRaster2D variableAmbiental in InitialselectedVars)
            {
                result.VIFIndex.Add(variableAmbiental, VIF[j]);
                j++;
              
            }
            return result;

        }
#region mapome2

        /// <summary>
        /// Result of the global sampler: z-scored values per variable keyed by grid cell ID. Error
        /// and NotEnoughData are set together when a variable has no non-null values.
        /// </summary>
        public class GetSampleCellValuesResult
        {
            public Dictionary<IRaster2D, Dictionary<int, double>> CellListByVar = new Dictionary<IRaster2D, Dictionary<int, double>>();
            public bool Error = false;
            public bool NotEnoughData = false;

        }


        /// <summary>
        /// Cancellation channel shared between the polling thread and the global sampler.
        /// </summary>
        public class ExternStatusTask
        {
            /// <summary>
            /// Volatile, so sampler threads see the polling thread's write without locking.
            /// </summary>
            public volatile bool Cancel = false;
            /// <summary>
            /// Every thread that ran a sampler body. The sampler fills it under a lock, and
            /// GetGlobalVarianceInflationFactor reads it to abort threads.
            /// </summary>
            public HashSet<Thread> HilosGenerados = null;
        }

        /// <summary>
        /// Samples every variable in parallel on one grid over the union of all extents, stepping
        /// minutesCellWitdh linear minutes along both axes. Each grid point gets a sequential
        /// CellID in the same order for every variable, so equal IDs mean equal locations. Values
        /// are converted to z-scores per variable. A load failure stops further variables and is
        /// thrown after the loop. After cancellation, the result may hold only the variables merged
        /// before the flag was set.
        /// </summary>
        private static GetSampleCellValuesResult GetSampleCellValues(List<IRaster2D> InitialselectedVars, MapMacroOperationList operationList, ref ExternStatusTask Cancel, int minutesCellWitdh=60)
        {
            GetSampleCellValuesResult result = new GetSampleCellValuesResult();
            CErrorStop ErrorStop = new CErrorStop();
            string messageError = "";
            ExternStatusTask localCancel = Cancel;
            // Replaced on every call, so a reused ExternStatusTask tracks only this run's threads.
            localCancel.HilosGenerados = new HashSet<Thread>();
            // Union extent in linear minutes: the smallest left and bottom edges and the largest
            // right and top edges across all variables.
            int minLong = CoordsUtils.CoordToLinearMinute(InitialselectedVars.Min(op=>op.LeftCornerLong), CoordType.Longitude);
            int maxLong = CoordsUtils.CoordToLinearMinute(InitialselectedVars.Max(op=>op.RightCornerLong), CoordType.Longitude);
            int  minLat= CoordsUtils.CoordToLinearMinute(InitialselectedVars.Min(op=>op.BottomCornerLat), CoordType.Latitude);
            int maxLat = CoordsUtils.CoordToLinearMinute(InitialselectedVars.Max(op=>op.TopCornerLat), CoordType.Latitude);
            // Per-thread dictionaries are filled without locking and merged into
            // result.CellListByVar once per thread in the final delegate.
            Parallel.ForEach(InitialselectedVars, () => new Dictionary<IRaster2D, Dictionary<int, double>>(), (variableAmbiental, loop, CellValues) =>
            {
                // A pool thread can run several bodies, so the set removes duplicates.
                lock (localCancel.HilosGenerados)
                {
                    localCancel.HilosGenerados.Add(Thread.CurrentThread);
                }
                if (localCancel.Cancel)return CellValues;
                if (ErrorStop.Value) return CellValues;
                // The entry is added before any later early return, so a variable that fails or
                // has no data still appears with an empty dictionary if its thread's subtotal is
                // merged. A variable listed twice makes an Add throw.
                CellValues.Add(variableAmbiental, new Dictionary<int, double>());
                CurrentLoadingVariable = variableAmbiental.Name;
                if (!variableAmbiental.IsLoaded() || variableAmbiental.CalculatedFromMap)
                {
                    CurrentLoadingVariable = variableAmbiental.Name;
                    try
                    {
                        if (localCancel.Cancel) return CellValues;
                        variableAmbiental.LoadVariable(operationList);
                        
                    }
                    catch (Exception ex)
                    {
                        // ErrorStop makes bodies that start later return at once, while bodies
                        // already running finish. If several loads fail, the message written last
                        // is the one thrown.
                        ErrorStop.Value = true;
                        messageError = "Error: File data for variable '" + variableAmbiental.Name + "' cannot be loaded. Error returned: " + ex.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue.";
                        return CellValues;
                    }

                }
                // Error and NotEnoughData are set, but the other variables are still sampled and
                // nothing is thrown; the caller checks the flags.
                if (variableAmbiental.CountNonNullValues() == 0)
                {
                    result.Error = true;
                    result.NotEnoughData = true;
                    return CellValues;
                }
               
                // CellID counts every visited grid point, valid or not, so it indexes the grid
                // position. Example: minLong 0, maxLong 120, minLat 0, maxLat 60 and step 30 visit
                // longitudes 0, 30, 60 and 90 and latitudes 0 and 30. That gives IDs 0 to 7, where
                // ID 5 is longitude 60, latitude 30.
                int CellID = 0;
                // Upper bounds are exclusive, and the step must be positive or the loops never
                // end.
                for (int LinLong = minLong; LinLong < maxLong; LinLong+=minutesCellWitdh)
                {
                    double Longit = CoordsUtils.LinearMinuteToCoord(LinLong, CoordType.Longitude);

                    for (int LinLat = minLat; LinLat < maxLat; LinLat += minutesCellWitdh)
                    {
                       
                        if (localCancel.Cancel) return CellValues;
                  
                        Point IndexPoint = new Point(LinLong, LinLat);
                        double Latit = CoordsUtils.LinearMinuteToCoord(LinLat, CoordType.Latitude);
                      
                              
                        
                        double tmpValor = variableAmbiental.getValueAtCoords(Longit, Latit);
                        // NaN means there is no value at that point: the cell is left out, but its
                        // ID is still used up.
                        if (!double.IsNaN(tmpValor))
                        {
                            CellValues[variableAmbiental].Add(CellID, tmpValor);
                        }
                      
                        CellID += 1;

                    }

                }
                // Mean and standard deviation are taken over this variable's sampled values only.
                // Example: with mean 10 and deviation 2, a value of 14 becomes 2.0.
                MathUtils.StatsSummaryRecord rs = MathUtils.EstadisticosCalc.Estadisticos(CellValues[variableAmbiental].Values.ToList());
                // Keys are copied with ToList so the dictionary can be written while looping over
                // the copy.
                foreach (int CellID2 in CellValues[variableAmbiental].Keys.ToList())
                {
                    if (localCancel.Cancel) return CellValues;
                    CellValues[variableAmbiental][CellID2] = (CellValues[variableAmbiental][CellID2] - rs.Media) / rs.DesvEst;
                }
               
               
                return CellValues;
            }, (Dictionary<IRaster2D, Dictionary<int, double>> subtotal) =>
            {
                // Subtotals arriving after cancellation are dropped.
                if (subtotal != null)
                {
                    if (localCancel.Cancel) return;
                    lock (result.CellListByVar)
                    {
                        foreach (IRaster2D subtotalkey in subtotal.Keys)
                        {
                            result.CellListByVar.Add(subtotalkey, subtotal[subtotalkey]);
                        }
                    }
                }
            });

            // Thrown after all bodies have finished, so the caller's task faults with the loader
            // message.
            if (ErrorStop.Value)
                throw new Exception(messageError);

            return result;
        }


        /// <summary>
        /// Samples every variable over the occupied cells of a rasterized map, keeping one cell in
        /// every skip count plus one along a fixed walk. The ranges dictionary is shared and
        /// unchanged, so every variable walks the same cells in the same order and keeps the same
        /// IDs. Values are converted to z-scores, and a load failure is thrown after the loop.
        /// </summary>
        private static Dictionary<IRaster2D, Dictionary<int, double>>  GetSampleCellValues(List<IRaster2D> InitialselectedVars, RasteredMapSparseMatrix rasteredmap, MapMacroOperationList operationList, int MaxNumCellValues)
        {
            long totalcells = rasteredmap.OccupiedCellsCount();
            // Integer division happens before the result becomes a double: 1,000,000 occupied
            // cells / 200000 / 2 gives 2, not 2.5.
            double minutesCellinc = totalcells / MaxNumCellValues / 2;
            // The skip count is never below the finest cell size of the selected variables.
            minutesCellinc = Math.Max(minutesCellinc, InitialselectedVars.Select(op => op.CellSizeMinutes).Min());

            Dictionary<IRaster2D, Dictionary<int, double>> FullCellValues = new Dictionary<IRaster2D, Dictionary<int, double>>();
            // In a 32-bit process this mutex lets only one variable body load and sample at a
            // time. It is acquired and released on the same thread, as a Mutex requires.
            Mutex mutex32B = new Mutex();
            Random rd = new Random();
            CErrorStop ErrorStop = new CErrorStop();
            string messageError = "";
            Dictionary<PolygonType, Dictionary<short, List<ICoordsRange>>> ranges = rasteredmap.GetOcuppiedRanges();
            Parallel.ForEach(InitialselectedVars, () => new Dictionary<IRaster2D, Dictionary<int, double>>(), (variableAmbiental, loop, CellValues) =>
            {
                if (ErrorStop.Value) return CellValues;
                if (!Environment.Is64BitProcess)
                {
                    mutex32B.WaitOne();
                   
                }
                CellValues.Add(variableAmbiental, new Dictionary<int, double>());
                CurrentLoadingVariable = variableAmbiental.Name;
                if (!variableAmbiental.IsLoaded() || variableAmbiental.CalculatedFromMap)
                {
                    CurrentLoadingVariable = variableAmbiental.Name;
                    try
                    {
                        variableAmbiental.LoadVariable(operationList);
                     
                    }
                    catch (Exception ex)
                    {
                        ErrorStop.Value = true;
                        messageError = "Error: File data for variable '" + variableAmbiental.Name + "' cannot be loaded. Error returned: " + ex.Message + Environment.NewLine + "Go to Options/Manage Environmental Variables to correct this problem. Cannot continue.";

                        // Released on the failure path too; otherwise the remaining 32-bit bodies
                        // would block on WaitOne.
                        if (!Environment.Is64BitProcess) mutex32B.ReleaseMutex();
                        return CellValues;
                    }
                  

                }
                
                // j counts skipped cells across all ranges of this variable and resets only when a
                // cell is sampled.
                int j = 0;
                foreach (PolygonType tipoplg in ranges.Keys)
                {
                    // Keys of ranges[tipoplg] are converted as latitudes below and the range
                    // values as longitudes, whatever the loop variable names say.
                    foreach (Int16 LinMinuteLong in ranges[tipoplg].Keys)
                    {
                        double Latit = CoordsUtils.LinearMinuteToCoord(LinMinuteLong, CoordType.Latitude);

                        foreach (ICoordsRange coorRange in ranges[tipoplg][LinMinuteLong])
                        {
                            for (int LinLat = coorRange.Init; LinLat <= coorRange.End; LinLat++)
                            {
                                
                                    // With a skip count of 2, j runs 0, 1, 2 and the third cell is
                                    // sampled, so one cell in three is kept. A fractional count
                                    // such as 0.5 keeps every second cell.
                                    if (j >= minutesCellinc)
                                    {
                                        int linearcellid = CoordsUtils.GetCellUniqueIDFromLinearMinutes(LinLat, LinMinuteLong);
                                        // The same cell can be reached through more than one
                                        // polygon type; this check keeps the first value and
                                        // avoids a duplicate key. j still resets for a repeated
                                        // cell.
                                        if (!CellValues[variableAmbiental].ContainsKey(linearcellid))
                                        {
                                            Point IndexPoint = new Point(LinLat, LinMinuteLong);
                                            double Longit = CoordsUtils.LinearMinuteToCoord(LinLat, CoordType.Longitude);


                                            double tmpValor = variableAmbiental.getValueAtCoords(Longit, Latit);
                                            if (!double.IsNaN(tmpValor))
                                            {
                                                CellValues[variableAmbiental].Add(linearcellid, tmpValor);
                                            }
                                        }
                                        j = 0;
                                     
                                    }
                                    else
                                    {
                                        j++;
                                    }
                            }
                        }
                    }
                }
                // Same z-score conversion as in the grid sampler.
                MathUtils.StatsSummaryRecord rs = MathUtils.EstadisticosCalc.Estadisticos(CellValues[variableAmbiental].Values.ToList());
                foreach (int CellID2 in CellValues[variableAmbiental].Keys.ToList())
                {
                    CellValues[variableAmbiental][CellID2] = (CellValues[variableAmbiental][CellID2] - rs.Media) / rs.DesvEst;
                }
               
                if (!Environment.Is64BitProcess) mutex32B.ReleaseMutex();
               
                return CellValues;
            }, (Dictionary<IRaster2D, Dictionary<int, double>> subtotal) =>
            {
                if (subtotal != null)
                {
                    // Merged under a lock because several threads can finish at the same time.
                    lock (FullCellValues)
                    {
                        foreach (IRaster2D subtotalkey in subtotal.Keys)
                        {
                            FullCellValues.Add(subtotalkey, subtotal[subtotalkey]);
                        }
                    }
                }
            });

            if (ErrorStop.Value)
                throw new Exception(messageError);

            return FullCellValues;
        }




#endregion
        
        /// <summary>
        /// Regresses every pair of matrix columns and keeps in treport the pair with the highest
        /// first regression output, treated as a squared coefficient. Returns true when that value
        /// exceeds RLIMITCORRELATION. It needs at least 2 columns and 3 rows; otherwise it returns
        /// false with a fresh report. Example: pair values 0.5, 0.9 and 0.7 leave the 0.9 pair in
        /// the report and return true.
        /// </summary>
        public static bool DetectarCorrelacion(double[][] dataMatrix, List<IRaster2D> selectedVars, out VarianceInflationFactor2DReport.CorrelationReporting treport)
        {
            double r_cuad_mayor = 0;
              treport = new VarianceInflationFactor2DReport.CorrelationReporting();
            // On the jagged array, GetLength(0) of dataMatrix is the row count and GetLength(0) of
            // dataMatrix[0] is the column count.
            if (dataMatrix[0].GetLength(0) < 2 || dataMatrix.GetLength(0) < 3) return false;
            for (int i = 0; i < dataMatrix[0].GetLength(0); i++)
            {
                double[] element1cells = new double[dataMatrix.GetLength(0)];
                for (int j = 0; j < dataMatrix.GetLength(0); j++) element1cells[j] = dataMatrix[j][i];
                for (int k = i + 1; k < dataMatrix[0].GetLength(0); k++)
                {
                    double[] element2cells = new double[dataMatrix.GetLength(0)];
                    for (int j = 0; j < dataMatrix.GetLength(0); j++) element2cells[j] = dataMatrix[j][k];
                    double r_cuad;
                    double b;
                    double a;
                    MathUtils.EstadisticosCalc.RegresionLineal(element1cells, element2cells, out r_cuad, out b, out a);
                    // The comparison is strict, so on ties the first pair in i, k order is kept,
                    // and values of 0 or below never enter the report.
                    if (r_cuad > r_cuad_mayor)
                    {
                        r_cuad_mayor = r_cuad;
                       
                        treport.CorrelatedVars.Clear();
                        treport.CorrelatedVars.Add(selectedVars[i]);
                        treport.CorrelatedVars.Add(selectedVars[k]);
                        treport.RCuad = r_cuad;
                    }
                }
            }
            return (treport.RCuad > RLIMITCORRELATION);
           
        }
    }
}
