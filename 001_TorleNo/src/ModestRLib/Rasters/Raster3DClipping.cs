/*
 * Clips 3D rasters (a 2D raster per Z value) to a region and optionally saves them to files. The
 * region is either a polygon area or a map of macro operations that is rasterized first, or a
 * rasterized map supplied by the caller. Several public entry points take a Showprogress flag.
 * When it is set, RunWaitTask starts a background task that animates the wait form while the
 * clipping runs on the calling thread. A finally block then stops that task with a
 * CancellationTokenSource. A single RasterClipExportingStatus object carries status text, step
 * counts and cancel flags between the worker, the rasterizer and the progress task. Each clip loop
 * checks it between variables, and calls Application.DoEvents so the UI can handle a cancel click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using TorleNo;

namespace ModestRLib.Rasters
{
    public class Raster3DClipping
    {
        /// <summary>
        /// Runs on a pool thread and returns the started task. Its bar does not follow
        /// exportingStatus.Step: it advances on a timer by amounts that shrink over time, so it
        /// slows down but keeps moving. The loop stops when the token is cancelled, when the form's
        /// Cancel flag is set, or after the user cancels through the form.
        /// </summary>
        private static Task RunWaitTask(ref RasterClipExportingStatus exportingStatus, ref CancellationTokenSource cts)
        {
            // Parameters passed by ref cannot be captured in a lambda, so the status is copied to
            // a local first. It is a class, so the local points to the same object the worker
            // updates.
            RasterClipExportingStatus localexportingStatus = exportingStatus;

            CancellationToken stopupdateToken = cts.Token;

            Task t = new Task(
                () =>
                {
                    // With steps at 2000, the value grows by 100 every 200 ms until steps /
                    // maxelements falls below tempsteps. Trace: 1 gives 101, then 201. At 201,
                    // 2000/201 ≈ 9.95 < 10, so the increment becomes 66.7 and tempsteps becomes 9,
                    // giving about 267.7. Then 7.47 < 9 makes it 44.4. At most 10 such cuts are
                    // made, after which the increment stays fixed.
                    double maxelements = 1; //always start a little bit from zero to the left
                    double currelements = 100;
                    int tempsteps = 10;
                    int steps = 2000;

                    while (!ActiveWaitForm.Cancel && !stopupdateToken.IsCancellationRequested)
                    {
                        System.Threading.Thread.Sleep(200);

                        if (tempsteps > 0 &&
                            (steps / maxelements) < tempsteps)
                        {
                            currelements = currelements / 1.5;
                            tempsteps--;
                        }

                        maxelements = maxelements + currelements;
                        // Once the status is cancelled, the bar stops moving and only a message is
                        // shown until the token or the form flag ends the loop.
                        if (!localexportingStatus.Canceled)
                        {
                            ActiveWaitForm.SetPanelProgressBar(localexportingStatus.Status, steps, (int)maxelements, true, true);
                            // If the user cancels on the form, the cancel is passed on to the
                            // status object. CancelTask also sets the rasterizer's cancel flag, so
                            // both the clip loop and an ongoing rasterization can see it.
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

        //THAT NEW function runs in a different thread, just to update progressbar. Exports clip values and shows the export progress bar
        public static Env3DVarClipResult Export3DEnvironmentalVarsForArea(Raster3DDataset listaVarsAmb,
                                                            List<ExPolygonF> Area,
                                                            TorleNo.MapProperties mapproperties,
                                                            string outputFolder,
                                                            string fileprefix,
                                                            bool Showprogress,
                                                            ref RasterClipExportingStatus exportingStatus)
        {
            // The local copy goes to the worker call because cts and the task already hold the ref
            // parameter. Both refer to the same status object, so progress and cancel flags are
            // shared.
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            Env3DVarClipResult resultado = null;

            //CASE A: WE DO NOT SHOW PROGRESS BAR
            if (!Showprogress)
            {
                //No progressbar: just execute and return
                resultado = Export3DEnvironmentalVarsForArea(listaVarsAmb, Area, mapproperties, outputFolder, fileprefix,  ref exportingStatus);
                return resultado;
            }

            //CASE B: WE SHOW PROGRESS BAR

            CancellationTokenSource cts = new CancellationTokenSource();
            
            //A new TASK gets created, where the progressbar is updated periodically.
            //This won't raise an exception upon file access
            Task t = RunWaitTask(ref exportingStatus, ref cts);

            // The finally block stops the progress task even if clipping or saving throws. The
            // exception still reaches the caller.
            try
            {
                //start the heavy task, and when finished, we exit
                resultado = Export3DEnvironmentalVarsForArea(listaVarsAmb, Area , mapproperties, outputFolder, fileprefix, ref localexportingStatus);
            }
            finally
            {
                //Stop and kill the clip progressbar
                cts.Cancel();
                // Waits at most one second. The task sleeps 200 ms per loop, so it normally sees
                // the cancelled token well within that time.
                t.Wait(1000);
            }
            return resultado;
        }

        /// <summary>
        /// Clips the variables to the area, then saves the results. It returns null if the status
        /// was cancelled during clipping. The rasterizing path of the area clip always runs here,
        /// because showProgress is false and forceRasteringMap is true.
        /// </summary>
        public static Env3DVarClipResult Export3DEnvironmentalVarsForArea(Raster3DDataset listaVarsAmb,
                                                            List<ExPolygonF> Area,
                                                            TorleNo.MapProperties mapproperties,
                                                            string outputFolder,
                                                            string fileprefix, 
                                                            ref RasterClipExportingStatus exportingStatus)
        {
            //We run export: clip and export
            Env3DVarClipResult resultado = Get3DEnvironmentalVarsForArea(listaVarsAmb, Area, mapproperties, false,  ref exportingStatus);

            //Check if cancel status is on: we just exit
            if (exportingStatus.Canceled) return null;

            //Export results to files
            Export3DVariables(resultado.clippedVarsList, outputFolder, fileprefix, ref exportingStatus);

            return resultado;
        }

        //THIS can be called for a waiting thread to complete exportation to file. No progress bar work here.
        public static void Export3DVariables(Raster3DDataset clippedvars, string outputFolder, string fileprefix, ref RasterClipExportingStatus exportingStatus)
        {
            // Trailing slashes and backslashes are trimmed so GetFilename gets a folder name
            // without a separator at the end. Each variable advances Step by one and is saved
            // under a name built from its own name and the prefix. A cancel stops the loop before
            // the next file; files already saved stay on disk.
            outputFolder = outputFolder.TrimEnd(new char[] { '\\', '/' });
            foreach (Raster3D clipped in clippedvars)
            {
                Raster3D localclipped = clipped;
                // Lets the UI thread handle pending messages, such as a cancel click, between
                // files, since this runs on the calling thread.
                Application.DoEvents();
                if (exportingStatus.Canceled) return;
                exportingStatus.Status = "Exporting variable " + clipped.Name + "";

                localclipped.SaveTo(RasterClipping.GetFilename(clipped.Name, fileprefix, outputFolder));

                exportingStatus.Step++;
            }
        }

        
        /// <summary>
        /// Same progress-wrapper pattern as the area export, but the region comes from a map of
        /// macro operations.
        /// </summary>
        public static Env3DVarClipResult Export3DEnvironmentalVarsForMap(Raster3DDataset listaVarsAmb,
                                                            TorleNo.MapMacroOperationList mapa,
                                                            TorleNo.MapProperties mapproperties,
                                                            string outputFolder,
                                                            string fileprefix,
                                                            bool Showprogress,
                                                            ref RasterClipExportingStatus exportingStatus)
        {
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            Env3DVarClipResult resultado = null;

            //CASE A: WE DO NOT SHOW PROGRESS BAR
            if (!Showprogress)
            {
                //No progressbar: just execute and return
                resultado = Export3DEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, outputFolder, fileprefix, ref exportingStatus);
                return resultado;
            }

            //CASE B: WE SHOW PROGRESS BAR

            CancellationTokenSource cts = new CancellationTokenSource();

            //A new TASK gets created, where the progressbar is updated periodically.
            //This won't raise an exception upon file access
            Task t = RunWaitTask(ref exportingStatus, ref cts);

            try
            {
                //start the heavy task, and when finished, we exit
                resultado = Export3DEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, outputFolder, fileprefix, ref localexportingStatus);
            }
            finally
            {
                //Stop and kill the clip progressbar
                cts.Cancel();
                t.Wait(1000);
            }
            return resultado;
        }

        /// <summary>
        /// Unlike the area export, it skips saving when nothing was clipped, so an all-failed run
        /// writes no files but still returns the result with its error list.
        /// </summary>
        public static Env3DVarClipResult Export3DEnvironmentalVarsForMap(Raster3DDataset listaVarsAmb,
                                                            TorleNo.MapMacroOperationList mapa,
                                                            TorleNo.MapProperties mapproperties,
                                                            string outputFolder,
                                                            string fileprefix,
                                                            ref RasterClipExportingStatus exportingStatus)
        {
            //We run the clip
            Env3DVarClipResult resultado = Get3DEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, ref exportingStatus);

            //Check if cancel status is on: we just exit
            if (exportingStatus.Canceled) return null;

            //Export results to files
            if ((resultado.clippedVarsList != null) && (resultado.clippedVarsList.Count > 0))
            {
                Export3DVariables(resultado.clippedVarsList, outputFolder, fileprefix, ref exportingStatus);
            }
            return resultado;
        }

        /// <summary>
        /// MaxSteps is set to two steps per variable plus one, for example 3 variables give 7. The
        /// rasterizer gets a ref to the status's Cancelraster so a cancel can reach it during
        /// RasterizeMap. A cancel at any point returns null and drops partial results. An empty
        /// rasterized map throws.
        /// </summary>
        public static Env3DVarClipResult Get3DEnvironmentalVarsForMap(Raster3DDataset listaVarsAmb,
                                                            TorleNo.MapMacroOperationList mapa,
                                                            TorleNo.MapProperties mapproperties,
                                                            ref RasterClipExportingStatus exportingStatus)

        {
            Env3DVarClipResult result = new Env3DVarClipResult();

            exportingStatus.Status = "Reading data...";
            exportingStatus.MaxSteps = listaVarsAmb.Count * 2 + 1;

            GDIRasterizer gdiraster = new GDIRasterizer(mapa, mapproperties, ref exportingStatus.Cancelraster);

            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            bool isTooSmall;
            gdiraster.RasterizeMap(null, out result.rasteredMap, out result.occupiedAreas, true, out isTooSmall);
            // A cancel during rasterization is checked before the map is read, because the map may
            // not be complete.
            if (exportingStatus.Canceled) return null;

            if (result.rasteredMap.RasteredMapIsEmpty())
            {//Raise exception on empty map
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }

            //Now process each one
            int clippedvars = 0;
            foreach (Raster3D varambi in listaVarsAmb )
            {                
                Application.DoEvents();
                if (exportingStatus.Canceled) return null;
                exportingStatus.Status = "Clipping variable " + varambi.Name + "";

                // A failure on one variable is recorded in errorList as "Cannot export <name>:
                // <message>" and the loop goes on to the next variable. Only the empty-map case
                // throws out of this method.
                try
                {
                    Raster3D clipped = Raster3DClipping.GetClipped3DVariable(varambi, result.rasteredMap, ref exportingStatus);

                    result.clippedVarsList.Add(clipped);
                    if (exportingStatus.Canceled) return null;
                    clippedvars++;
                }
                catch (Exception e1)
                {
                    result.errorList.Add("Cannot export " + varambi.Name + ": " + e1.Message);
                }
            }

            result.correctlyClippedVars = clippedvars;
            return result;
        }

        /// <summary>
        /// Overload with the same progress-wrapper pattern as the export methods, without saving
        /// files.
        /// </summary>
        public static Env3DVarClipResult Get3DEnvironmentalVarsForMap(Raster3DDataset listaVarsAmb,
                                                            TorleNo.MapMacroOperationList mapa,
                                                            TorleNo.MapProperties mapproperties,
                                                            bool Showprogress,
                                                            ref RasterClipExportingStatus exportingStatus)
        {
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            Env3DVarClipResult resultado = null;

            //CASE A: WE DO NOT SHOW PROGRESS BAR
            if (!Showprogress)
            {
                //No progressbar: just execute and return
                resultado = Get3DEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, ref exportingStatus);
                return resultado;
            }

            //CASE B: WE SHOW PROGRESS BAR

            CancellationTokenSource cts = new CancellationTokenSource();

            //A new TASK gets created, where the progressbar is updated periodically.
            //This won't raise an exception upon file access
            Task t = RunWaitTask(ref exportingStatus, ref cts);

            try
            {
                //start the heavy task, and when finished, we exit
                resultado = Get3DEnvironmentalVarsForMap(listaVarsAmb, mapa, mapproperties, ref localexportingStatus);
            }
            finally
            {
                //Stop and kill the clip progressbar
                cts.Cancel();
                t.Wait(1000);
            }
            return resultado;
        }

        /// <summary>
        /// Clips one variable by wrapping it in a one-item dataset. Returns null if clipping was
        /// cancelled at the start of a variable, or if nothing was clipped. errorMsg keeps only the
        /// first error. If the area shortcut returned early, rasteredmap can be null even when a
        /// raster is returned.
        /// </summary>
        public static Raster3D GetEnvironmentalVarForArea(Raster3D varAmb, List<ExPolygonF> Area
                                                            , TorleNo.MapProperties mapproperties, out TorleNo.RasteredMapSparseMatrix rasteredmap
                                                            , bool Showprogress, out string errorMsg
                                                            , ref RasterClipExportingStatus exportingStatus
                                                            , bool forceRasteringMap)
        {
            errorMsg = "";

            Raster3DDataset listaVarsAmb = new Raster3DDataset();
            listaVarsAmb.Add(varAmb);

            Env3DVarClipResult resultado = Get3DEnvironmentalVarsForAreaWithProgressInternal(listaVarsAmb, Area, mapproperties, Showprogress, ref exportingStatus, forceRasteringMap);

            if (resultado == null)
            {
                rasteredmap = null;
                return null;
            }

            if (resultado.errorList != null && resultado.errorList.Count > 0)
                errorMsg = resultado.errorList[0];
            rasteredmap = resultado.rasteredMap;
            if (resultado.correctlyClippedVars == 0 || resultado.clippedVarsList == null || resultado.clippedVarsList.Count == 0)
                return null;

            return resultado.clippedVarsList[0];
        }


        //WRAPPER
        public static Env3DVarClipResult Get3DEnvironmentalVarsForArea(Raster3DDataset listaVariablesAmb,
                                                            List<ExPolygonF> Area,
                                                            TorleNo.MapProperties mapproperties,
                                                            bool showProgress,
                                                            ref RasterClipExportingStatus exportingStatus)
        {
            // Always forces rasterization, so the returned result carries a rasteredMap and
            // occupiedAreas even when the rectangle shortcut covered every variable.
            return Get3DEnvironmentalVarsForAreaWithProgressInternal(listaVariablesAmb, Area, mapproperties, showProgress, ref exportingStatus, true);
        }

        //SECONDARY: does the work
        private static Env3DVarClipResult Get3DEnvironmentalVarsForAreaWithProgressInternal(Raster3DDataset listaVarsAmb,
                                                            List<ExPolygonF> Area,
                                                            TorleNo.MapProperties mapproperties,
                                                            bool Showprogress,
                                                            ref RasterClipExportingStatus exportingStatus, bool forceRasteringMap)
        {
            // Chooses between running directly and running beside a progress task. The clipping
            // itself is done by Get3DEnvironmentalVarsForAreaInternal.
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            Env3DVarClipResult resultado = null;

            //CASE A: WE DO NOT SHOW PROGRESS BAR
            if (!Showprogress)
            {
                //No progressbar: just execute and return
                resultado = Get3DEnvironmentalVarsForAreaInternal(listaVarsAmb, Area, mapproperties, ref exportingStatus, forceRasteringMap);
                return resultado;
            }

            //CASE B: WE SHOW PROGRESS BAR

            CancellationTokenSource cts = new CancellationTokenSource();

            //A new TASK gets created, where the progressbar is updated periodically.
            //This won't raise an exception upon file access
            Task t = RunWaitTask(ref exportingStatus, ref cts);

            try
            {
                //start the heavy task, and when finished, we exit
                resultado = Get3DEnvironmentalVarsForAreaInternal(listaVarsAmb, Area, mapproperties, ref localexportingStatus, forceRasteringMap);
            }
            finally
            {
                //Stop and kill the clip progressbar
                cts.Cancel();
                t.Wait(1000);
            }
            return resultado;
        }

        /// <summary>
        /// Works on a copy of the input list so variables can be removed from it while the original
        /// list is iterated.
        /// </summary>
        private static Env3DVarClipResult Get3DEnvironmentalVarsForAreaInternal(Raster3DDataset listaVariablesAmb,
                                                            List<ExPolygonF> Area,
                                                            TorleNo.MapProperties mapproperties,
                                                            ref RasterClipExportingStatus exportingStatus, bool forceRasteringMap)
        {
            Env3DVarClipResult result = new Env3DVarClipResult();

            Raster3DDataset listaVarsToProcess = new Raster3DDataset(listaVariablesAmb);

            //For small and simple polygons like rectangles, we just clip: simply put the raw area in the clipped result
            if (CoordsRectangle.IsRectangle(Area))
            {
                CoordsRectangle rect = CoordsRectangle.From(Area, CoordsRectangleRound.None);
                foreach (Raster3D localvar in listaVariablesAmb)
                {
                    if (rect.ContainsOrColinear(localvar.getBounds()))
                    {
                        listaVarsToProcess.Remove(localvar);
                        //Add the original variable: no cliping needed for this simple case
                        result.clippedVarsList.Add(localvar);
                    }
                }
            }

            //If all variables are clipped already, we sont need to do anything else. Just return
            if (listaVarsToProcess.Count == 0  && !forceRasteringMap)
            {
                result.correctlyClippedVars = result.clippedVarsList.Count;
                return result;
            }

            exportingStatus.Status = "Reading data...";
            // Only the variables still to process count toward MaxSteps, plus one for rasterizing.
            exportingStatus.MaxSteps = listaVarsToProcess.Count + 1;

            GDIRasterizer gdiraster = new GDIRasterizer(mapproperties, ref exportingStatus.Cancelraster);

            int elements = ModestRLib.Geometry.GeometryUtils.TotalVertices(Area);
            
            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;
            // Areas with more than 1,000,000 vertices go straight to FASTRasterizePolygons.
            // Smaller ones try RasterizePolygons first and fall back to the fast one on any
            // exception.
            if (elements > 1000000)
            {
                gdiraster.FASTRasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
            }
            else
            {
                try //This rasterizer chokes on polygons with 100k vertices or more. Numerous edge crossing detections are to blame.
                {
                    gdiraster.RasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
                }
                catch 
                {
                    gdiraster.FASTRasterizePolygons(null, Area, ref result.rasteredMap, ref result.occupiedAreas);
                }
            }

            // A cancel during rasterization returns the result rather than null, with
            // correctlyClippedVars set to 0 even if the shortcut added variables.
            if (exportingStatus.Canceled)
            {
                result.correctlyClippedVars = 0;
                return result;
            }

            if (result.rasteredMap.RasteredMapIsEmpty())
            {//Raise exception on empty map
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }

            //Now process each one
            int clippedvars = result.clippedVarsList.Count;
            foreach (Raster3D varambi in listaVarsToProcess)
            {                
                Application.DoEvents();
                // A cancel found before a variable returns null. A cancel found after clipping
                // returns the partial result with a count of 0, so callers must handle both.
                if (exportingStatus.Canceled) return null;

                exportingStatus.Status = "Clipping variable " + varambi.Name + "";
                                
                try
                {
                    Raster3D clipped = Raster3DClipping.GetClipped3DVariable(varambi, result.rasteredMap, ref exportingStatus);
               
                    result.clippedVarsList.Add(clipped);
                    if (exportingStatus.Canceled)
                    {
                        result.correctlyClippedVars = 0;
                        return result;
                    }
                    clippedvars++;
                }
                catch (Exception e1)
                {
                    result.errorList.Add("Cannot export " + varambi.Name + ": " + e1.Message);
                }
            }

            result.correctlyClippedVars = clippedvars;
            return result;
        }

        /// <summary>
        /// Clips against a map that is already rasterized, then saves the results. It returns 0
        /// without writing if nothing was clipped or the run was cancelled; otherwise it returns
        /// the number clipped.
        /// </summary>
        public static int ExportEnvironmentalVarsForRasteredMap(Raster3DDataset listaVarsAmb,
                                                           TorleNo.RasteredMapSparseMatrix rasteredmap,
                                                           string outputFolder,
                                                           string fileprefix,
                                                           out List<string> errorList, ref RasterClipExportingStatus exportingStatus )
        {
            //Run clip process:
            Raster3DDataset clippedvars;
            int numclipped = Get3DEnvironmentalVarsForRasteredMap(listaVarsAmb, rasteredmap, out clippedvars,  out errorList,  ref exportingStatus);

            //Nothing to write: exit
            if (clippedvars == null || clippedvars.Count == 0) return 0;

            //Check for cancel condition: exit
            if (exportingStatus.Canceled) return 0;

            //Export results to files
            Export3DVariables(clippedvars, outputFolder, fileprefix, ref exportingStatus);

            return numclipped;
        }

        /// <summary>
        /// Single-variable form of the rasterized-map clip, with the optional progress task. If
        /// Get3DEnvironmentalVarsForRasteredMap throws, the finally stops the task and the
        /// exception propagates, so the out values are read only after a normal return.
        /// </summary>
        public static Raster3D Get3DEnvironmentalVarForRasteredMap(Raster3D VarAmb,
                                                    TorleNo.RasteredMapSparseMatrix rasteredmap,
                                                    bool Showprogress, out string errorMsg, ref RasterClipExportingStatus exportingStatus)
        {
            errorMsg = "";
            
            Raster3DDataset listaVarsAmb = new Raster3DDataset();
            listaVarsAmb.Add(VarAmb);

            Raster3DDataset clipresults;
            List<string> errorlist;
            RasterClipExportingStatus localexportingStatus = exportingStatus;
            int numclipped = 0;

            //CASE A: WE DO NOT SHOW PROGRESS BAR
            if (!Showprogress)
            {
                //No progressbar: just execute and return
                numclipped = Get3DEnvironmentalVarsForRasteredMap(listaVarsAmb, rasteredmap, out clipresults, out errorlist,  ref exportingStatus);
            }
            else
            {
                //CASE B: WE SHOW PROGRESS BAR
                CancellationTokenSource cts = new CancellationTokenSource();

                //A new TASK gets created, where the progressbar is updated periodically.
                //This won't raise an exception upon file access
                Task t = RunWaitTask(ref exportingStatus, ref cts);

                try
                {
                    //start the heavy task, and when finished, we exit
                    numclipped = Get3DEnvironmentalVarsForRasteredMap(listaVarsAmb, rasteredmap, out clipresults, out errorlist,  ref localexportingStatus);
                }
                finally
                {
                    //Stop and kill the clip progressbar
                    cts.Cancel();
                    t.Wait(1000);
                }
            }

            if (errorlist!=null && errorlist.Count>0)
                errorMsg = errorlist[0];  

            // A cancel can still leave a clipped raster in the list, because only the count is
            // reset to 0; this check looks at the list, not the count.
            if (clipresults == null || clipresults.Count == 0) return null;

            return clipresults[0];
        }

        /// <summary>
        /// No rasterizing happens here. The rasterizing status text and Step = 1 only keep the
        /// progress display the same as in the other paths. On cancel it returns 0, but
        /// clipedresultvars keeps any rasters already clipped.
        /// </summary>
        public static int Get3DEnvironmentalVarsForRasteredMap(Raster3DDataset listaVarsAmb,
                                            TorleNo.RasteredMapSparseMatrix rasteredmap,
                                            out Raster3DDataset clipedresultvars, out List<string> errorList,
                                            ref RasterClipExportingStatus exportingStatus )
        {
            errorList = new List<string>();
            clipedresultvars = new Raster3DDataset();

            exportingStatus.Status = "Reading data...";
            exportingStatus.MaxSteps = listaVarsAmb.Count + 1;

            exportingStatus.Status = "Rasterizing current map data...";
            exportingStatus.Step = 1;

            if (rasteredmap.RasteredMapIsEmpty())
            {//Raise exception on empty map
                throw new Exception("Error: Cannot detect valid areas on the map. This can be caused by too small areas (smaller than 1'x1').");
            }

            //Now process each one
            int clippedvars = 0;
            foreach (Raster3D varambi in listaVarsAmb)
            {                
                Application.DoEvents();
                if (exportingStatus.Canceled) return 0;

                exportingStatus.Status = "Clipping variable " + varambi.Name + "";
                                
                try
                {
                    Raster3D clipped = Raster3DClipping.GetClipped3DVariable(varambi, rasteredmap, ref exportingStatus);

                    clipedresultvars.Add(clipped);

                    if (exportingStatus.Canceled) return 0;
                    clippedvars++;
                }
                catch (Exception e1)
                {
                    errorList.Add("Cannot export " + varambi.Name + ": " + e1.Message);
                }
            }

            return clippedvars;
        }

        /// <summary>
        /// Clips each Z slice separately against the same 2D mask and stores it under the same Z
        /// key, with " Clipped" added to the name. An exception from a slice, such as an all-null
        /// slice when throwOnAllNullValues is true, leaves this method, and the calling loop
        /// records it as that variable's error.
        /// </summary>
        public static Raster3D GetClipped3DVariable(Raster3D varAmb,
                                            TorleNo.RasteredMapSparseMatrix rasteredmap,
                                            ref RasterClipExportingStatus exportingStatus, bool throwOnAllNullValues = true)
        {
            Raster3D result = new Raster3D(varAmb.Name + " Clipped");
            foreach (double k in varAmb.ZValueList)
            {
                var clippedVar = RasterClipping.GetClippedVariable(varAmb[k], rasteredmap, ref exportingStatus, throwOnAllNullValues, true);

                //Check for cancelling process
                if (exportingStatus.Canceled) return null;
                result.Add(k, clippedVar);
            }

            return result;
        }

    }
}
