/*
 * Moves variables from an older source into the environmental database in two passes. The first
 * pass makes sure every variable type exists and records its ID by name, ignoring case. The second
 * converts each variable to a raster tagged with that ID and inserts it, skipping names already in
 * the database. A failure is recorded for that item and the loop goes on; Run shows the collected
 * messages afterwards. In an interactive session the work starts from the Shown event of a modal
 * window; otherwise Import is called directly and leaves the controls alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ModestRLib.Rasters;

namespace TorleNo
{
    /// <summary>
    /// Imports the legacy XML variables file (MapProperties.EnvironmentalVarsFileObsolete, read by
    /// VariablesAmbientalesObsolete) into the EnvDB: one folder (type) per variable type, one
    /// raster per variable, then marks the DB with "XMLImported" so it runs once. A small window
    /// shows the progress.
    /// </summary>
    public class FormUpdatingEnvVarsToRasters : Form
    {
        private Label lbInfo;
        private ProgressBar progressBar1;
        private readonly MapProperties mapProperties;
        private readonly ModestREnvDataDB envDB;

        /// <summary>Names of the variables that could not be imported, with the reason.</summary>
        public List<string> Errors = new List<string>();
        /// <summary>Number of variables written to the DB.</summary>
        public int ImportedCount;

        private FormUpdatingEnvVarsToRasters(MapProperties mapProperties, ModestREnvDataDB envDB)
        {
            this.mapProperties = mapProperties;
            this.envDB = envDB;
            Text = "Updating environmental variables";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 80);
            lbInfo = new Label { Location = new Point(12, 10), Size = new Size(396, 30), Text = "Importing environmental variables into the database. Please wait..." };
            progressBar1 = new ProgressBar { Location = new Point(12, 46), Size = new Size(396, 20) };
            Controls.Add(lbInfo);
            Controls.Add(progressBar1);
            // BeginInvoke lets the Shown handler return, so the window is displayed before the
            // import loop occupies the UI thread. Close then ends ShowDialog once Import returns.
            Shown += (s, e) => { BeginInvoke((MethodInvoker)delegate { Import(true); Close(); }); };
        }

        private void Import(bool showProgress)
        {
            VariablesAmbientalesObsolete obsolete = new VariablesAmbientalesObsolete(mapProperties);
            // Case-insensitive keys let a variable's type find its folder regardless of letter
            // case.
            Dictionary<string, int> typeIDs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string t in obsolete.GetAllVartypes())
            {
                string typeName = t;
                try
                {
                    // InsertType takes the name by ref, and the type data is then read back by
                    // that possibly changed name. typeIDs stays keyed by the original name t.
                    if (!envDB.TypeNameExists(typeName))
                        envDB.InsertType(ref typeName, -1, false, true);
                    EnvVarDataType typeData = envDB.GetTypeData(typeName);
                    if (typeData != null) typeIDs[t] = typeData.TypeID;
                }
                catch (Exception ex)
                {
                    Errors.Add(t + ": " + ex.Message);
                }
            }

            List<VariablesAmbientalesObsolete.EnvVarDataDBRecordData2> vars = obsolete.getVariablesAllList() ?? new List<VariablesAmbientalesObsolete.EnvVarDataDBRecordData2>();
            // Math.Max keeps Maximum at 1 or more, so an empty list still gives a valid bar.
            if (showProgress) progressBar1.Maximum = Math.Max(1, vars.Count);
            HashSet<string> existing = envDB.getVariableNamesList();
            foreach (VariablesAmbientalesObsolete.EnvVarDataDBRecordData2 v in vars)
            {
                try
                {
                    if (showProgress)
                    {
                        lbInfo.Text = "Importing " + v.Name + "...";
                        // The bar advances before the skip and lookup checks, so skipped and
                        // failed variables move it too. Math.Min keeps Value within Maximum, and
                        // DoEvents repaints the label and bar while the loop runs on the UI
                        // thread.
                        progressBar1.Value = Math.Min(progressBar1.Maximum, progressBar1.Value + 1);
                        Application.DoEvents();
                    }
                    if (existing != null && existing.Contains(v.Name)) continue;
                    int typeID;
                    // The type is normalised with SetFirstUpper before the lookup. A null type
                    // becomes an empty string, and when no folder matches, the variable is
                    // recorded as an error.
                    if (!typeIDs.TryGetValue(Taxonomia.SetFirstUpper(v.Type ?? ""), out typeID))
                        throw new Exception("folder not found: " + v.Type);
                    IRaster2D raster = v.ToRaster();
                    raster.TypeID = typeID;
                    envDB.InsertIRaster(raster, false);
                    ImportedCount++;
                }
                catch (Exception ex)
                {
                    Errors.Add(v.Name + ": " + ex.Message);
                }
            }
            // The marker is written after the loop whatever the number of errors.
            envDB.InsertDatainDiccionary("XMLImported", true);
        }

        /// <summary>
        /// Runs the import (with its progress window when a display is there) and tells the user
        /// which variables could not be imported.
        /// </summary>
        public static void Run(MapProperties mapProperties, ModestREnvDataDB envDB)
        {
            using (FormUpdatingEnvVarsToRasters f = new FormUpdatingEnvVarsToRasters(mapProperties, envDB))
            {
                // Without an interactive session no dialog is shown, and Import runs with
                // showProgress false so the label and bar are not touched.
                if (SystemInformation.UserInteractive)
                    f.ShowDialog();
                else
                    f.Import(false);
                // Errors from either path are reported together, in a single message, after the
                // import.
                if (f.Errors.Count > 0)
                    MessageBoxWF.Show(null, "Some environmental variables could not be imported:" + Environment.NewLine +
                        string.Join(Environment.NewLine, f.Errors), "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
