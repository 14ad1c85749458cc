using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace RWizard
{
    public class KMLUtils
    {

        #region utility functions

        /// <summary>
        /// Converts a KML file to a ShapeFile
        /// </summary>
        /// <param name="KMLFile">Source KML File</param>
        /// <param name="ShpFile">Destination ShapeFile</param>
        /// <param name="overwrite">Determines whether the existing ShapeFile should be overwritten</param>
        /// <param name="ogr2ogrPath">Path of OGR2OGR application</param>
        public static bool ConvertKMLToShapeFile(string KMLFile, string ShpFile, string ogr2ogrPath, 
                                                  bool ShowErrorMessages = true, bool overwrite = true)
        {
            try
            {
                string KMLArgs = "-f \"ESRI Shapefile\" \"" + ShpFile + "\" \"" + KMLFile + "\"";
                if (overwrite) KMLArgs = "-overwrite " + KMLArgs;

                string returnedOutput;
                string returnedError;
                if (!RunDOSProcessAndWait(ogr2ogrPath, KMLArgs, 60000, out returnedOutput, out returnedError, true))
                {
                    if (ShowErrorMessages) MessageBox.Show("File cannot be saved. ogr2ogr application hasn't responded correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                if (ShowErrorMessages && returnedError != "")
                {
                    if (returnedError.StartsWith("Warning"))
                    {
                        MessageBox.Show("Ogr2ogr application has sent a warning. Returned message: " + returnedError, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Ogr2ogr application hasn't responded correctly. Returned message: " + returnedError, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                return returnedError == "" || returnedError.StartsWith("Warning");
            }
            catch
            {
                if (ShowErrorMessages) MessageBox.Show("Ogr2ogr application hasn't responded correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Runs a process in DOS
        /// </summary>
        /// <param name="ApplicationPath">Full path and name of the Application</param>
        /// <param name="ApplicationArguments">Full arguments of the Application</param>
        /// <param name="timeOut">The amount of time in milliseconds to wait for the associated application to exit. The maximum is the largest possible value of a 32-bit integer, which represents infinity to the operating system.</param>
        public static bool RunDOSProcessAndWait(string ApplicationPath, string ApplicationArguments, int timeOut, out string returnedOutput, out string returnedError, bool runWithoutAskingGrant = true)
        {
            //Instantiate process object
            Process process = new Process();

            returnedOutput = "";
            returnedError = "";

            //Invoke the application
            process.StartInfo.FileName = ApplicationPath;
            process.StartInfo.Arguments = ApplicationArguments;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            process.Start();
            // both pipes are read while the process runs, so that a verbose process cannot fill them and block
            System.Threading.Tasks.Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> errorTask = process.StandardError.ReadToEndAsync();

            //Waits for the process to finish
            process.WaitForExit(timeOut);

            if (process.HasExited == false)
            {
                if (process.Responding)
                {
                    //Close resources
                    if (!process.CloseMainWindow()) process.Kill();
                    return false;
                }
                else
                {
                    process.Kill();
                    return false;
                }
            }
            else
            {
                returnedOutput = outputTask.Result;
                returnedError = errorTask.Result;
                return true;
            }
        }

        /// <summary>
        /// Converts a Shapefile to a KML
        /// </summary>
        /// <param name="ShpFile">Source ShapeFile</param>
        /// <param name="KMLFile">Destination KML File</param>
        /// <param name="ogr2ogrPath">Full path and name of the ogr2ogr application</param>
        public static bool ConvertShapeFileToKML(string ShpFile, string KMLFile, string ogr2ogrPath, double ToleranceDegrees, 
                                                  string WHERE = "", bool ShowErrorMessages = true)
        {
            try
            {
                if (ToleranceDegrees == 0.0) ToleranceDegrees = 0.000001;

                string KMLArgs;
                System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";
                KMLArgs = " -f \"KML\" \"" + KMLFile + "\" \"" + ShpFile +
                                 "\" -simplify " + ToleranceDegrees.ToString(provider);
                if (!string.IsNullOrEmpty(WHERE))
                {
                    KMLArgs = KMLArgs + " -WHERE \"" + WHERE.Replace("\"", "'") + "\"";
                }

                string returnedOutput;
                string returnedError;
                if (!RunDOSProcessAndWait(ogr2ogrPath, KMLArgs, 60000, out returnedOutput, out returnedError, true))
                {
                    if (ShowErrorMessages) MessageBox.Show("File cannot be saved. ogr2ogr application hasn't responded correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                if (ShowErrorMessages && returnedError != "")
                {
                    if (returnedError.StartsWith("Warning"))
                    {
                        MessageBox.Show("Ogr2ogr application has sent a warning. Returned message: " + returnedError, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Ogr2ogr application hasn't responded correctly. Returned message: " + returnedError, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                return true;
            }
            catch
            {
                if (ShowErrorMessages) MessageBox.Show("File cannot be saved. ogr2ogr application hasn't responded correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        #endregion
    }
}
