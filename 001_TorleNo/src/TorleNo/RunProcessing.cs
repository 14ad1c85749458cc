/*
 * Runs map processing in a separate executable and collects its outcome. StartExternProcessing
 * serializes the arguments to a new temporary file and starts MRIMapProcessor.exe from the
 * application's folder with that path as its argument. ExternMapProcessingEnded then waits up to a
 * timeout and, once the process has ended, reads the results from that same file;
 * CancelExternProcessing stops the process instead. The process handle and temp path live in
 * fields, so StartExternProcessing must run before the other methods.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters;

namespace TorleNo
{
    public class RunProcessing
    {
        Process ExternMapProcessing;
        String tmpfilename;

        public void StartExternProcessing(MapProcessingArgs args, bool HideWindow)
        {
            // The same path later carries the results back; it is deleted on cancel or after the
            // results are read.
            tmpfilename = Path.GetTempFileName();

            // The window state reaches the external process inside the serialized arguments.
            if (HideWindow)
                args.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            else
                args.WindowState = System.Windows.Forms.FormWindowState.Normal;

            Utils.FileSerializeObject(args, tmpfilename);

            string pathToRprocessor = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "MRIMapProcessor.exe");

            // Quotes keep a temp path containing spaces as one argument.
            ExternMapProcessing = SystemUtils.RunAsyncDOSProcess(pathToRprocessor, "\"" + tmpfilename + "\"");
        }

        public Process GetExternMapProcessing()
        {
            return ExternMapProcessing;
        }

        public void CancelExternProcessing()
        {
            SystemUtils.CancelDOSProcess(ExternMapProcessing);
            // A failed delete is ignored so cancelling does not stop on a missing or locked file.
            try { File.Delete(tmpfilename); } catch { }
        }

        /// <summary>
        /// Returns false with a NotDone result while the process has not ended within timeout, and
        /// true once it has, with ExitResults filled.
        /// </summary>
        public bool ExternMapProcessingEnded(int timeout, out MapProcessingResults ExitResults)
        {
            string stdout;
            string stderr;
            int returncode;

            if (!SystemUtils.WaitForDOSProcess(ExternMapProcessing, timeout, false, out stdout, out stderr, out returncode))
            {
                ExitResults = new MapProcessingResults();
                ExitResults.ResultMessage = "Not done";
                ExitResults.ErrorCheckingSamples = false;

                ExitResults.ResultCode = MapProcessingResults.ExitCodes.NotDone;
                return false;
            }
            else
            {
                // If the file cannot be read, LoadFromFile gives null and the process exit code is
                // cast to ExitCodes instead; e.g. exit code 4 becomes MapEmpty, which the switch
                // below turns into "The selected map is empty".
                ExitResults = MapProcessingResults.LoadFromFile(tmpfilename);
                try { File.Delete(tmpfilename); } catch { }
                if (ExitResults == null)
                {
                    ExitResults = new MapProcessingResults();
                    ExitResults.ResultMessage = "";
                    ExitResults.ErrorCheckingSamples = false;

                    ExitResults.ResultCode = (MapProcessingResults.ExitCodes) returncode;
                }

                // A message is supplied only when the results carry none, so text written by the
                // external process is kept.
                if (string.IsNullOrEmpty(ExitResults.ResultMessage))
                {
                    switch (ExitResults.ResultCode)
                    {
                        case MapProcessingResults.ExitCodes.MapEmpty:
                            ExitResults.ResultMessage = "The selected map is empty";
                            break;
                        case MapProcessingResults.ExitCodes.MapProcessed:
                            ExitResults.ResultMessage = "The selected map has been processed.";
                            break;
                        default:
                            ExitResults.ResultMessage = "Unexpected error";
                            break;

                    }
                }
                return true;
            }

        }
    }

    [Serializable]
    public class MapProcessingArgs
    {
        public String MapsDatabase;
        public MapProperties mapProperties;

        public long SpeciesID;
        public int VRAM;

        public EOOCalculationMode SampleMapsEOOMode = EOOCalculationMode.ConcaveHull;
        // ThiessenPolygons;
        // ConvexHull;
        // ConcaveHull; // Alpha Shape
        // None;
        public EOOCalculationMode AreaOrHybridMapsEOOMode = EOOCalculationMode.None;
        public EOOCalculationMode PatchIndexMode = EOOCalculationMode.ConvexHull; // Default ConvexHull

        public bool ForceReprocessing = false;
        public bool RecheckSamples = false;

        public FormWindowState WindowState = FormWindowState.Normal;

        public double AlphaShape = 6.0;
        public int DensityEstimationCellSize = 5;

        public bool AvoidDuplicatedSamplesInKernel = true;
        public bool StopOnErrors = false;

    } // MapProcessingArgs

    [Serializable]
    public class MapProcessingResults
    {
        /// <summary>
        /// Numeric values line up with the external process's exit codes through the cast in
        /// ExternMapProcessingEnded; NotDone is what a wait that timed out reports.
        /// </summary>
        public enum ExitCodes
        {
            MapProcessed = 0,
            UnexpectedEnd = 1,
            UserCanceled = 2,
            Error = 3,
            MapEmpty = 4,
            NotDone = 5
        }

        public ExitCodes ResultCode;
        public string ResultMessage;
        public string Filename;

        public bool ErrorCheckingSamples = false;

        /// <summary>
        /// Writes to Filename, which must be set first; any exception yields false instead of
        /// propagating.
        /// </summary>
        public bool SaveFile()
        {
            try
            {
                Utils.FileSerializeObject(this, Filename);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any read or cast failure gives null, which ExternMapProcessingEnded relies on to fall
        /// back to the exit code.
        /// </summary>
        public static MapProcessingResults LoadFromFile(string file)
        {
            try
            {
                return (MapProcessingResults)Utils.FileUnSerializeObject(file);
            }
            catch
            {
                return null;
            }
        }
    }

} // End Namespace TorleNo
