/*
 * Picks a .shp file and an optional where clause, then opens and validates the file before the
 * dialog closes. The OK button has no DialogResult of its own. Its handler calls OpenSelectedFile,
 * and only on success sets DialogResult to OK and keeps the opened file in shapeFile. On failure
 * it shows the reason and leaves the dialog open, recording that reason in lastError. Run shows
 * the dialog, turns these two fields into its result and error outputs, and GetPointsPolys then
 * reads from the stored file, so Run must succeed before it is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TorleNo;
using ModestRLib.Geometry;
using ModestRLib.Shapefile;

namespace ModestRLib
{
    /// <summary>
    /// Chooses a shapefile and an optional attribute filter (a where clause), then opens it:
    /// SelectedShapeFile holds the opened file and GetPointsPolys reads its (filtered) shapes.
    /// </summary>
    public class ImportShapeFileDialog : Form
    {
        private Label lbFile;
        private TextBox tbFile;
        private Button btSelectFile;
        private Label lbFilter;
        private TextBox tbFilter;
        private Button btOK;
        private Button btCancel;

        private ShapeFile shapeFile;

        public ImportShapeFileDialog()
        {
            Text = "Import shapefile";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(480, 150);

            lbFile = new Label { Text = "Shapefile:", Location = new Point(12, 14), AutoSize = true };
            tbFile = new TextBox { Location = new Point(90, 10), Size = new Size(340, 20) };
            btSelectFile = new Button { Text = "...", Location = new Point(436, 8), Size = new Size(32, 24) };
            lbFilter = new Label { Text = "Filter (optional, e.g. NAME = 'Genus species'):", Location = new Point(12, 44), AutoSize = true };
            tbFilter = new TextBox { Location = new Point(12, 64), Size = new Size(456, 20) };
            // With no DialogResult, a click does not close the form by itself; btOK_Click decides
            // after trying to open the file.
            btOK = new Button { Text = "OK", Size = new Size(80, 26), Location = new Point(302, 112) };
            btCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Size = new Size(80, 26), Location = new Point(388, 112) };
            btSelectFile.Click += btSelectFile_Click;
            btOK.Click += btOK_Click;
            Controls.AddRange(new Control[] { lbFile, tbFile, btSelectFile, lbFilter, tbFilter, btOK, btCancel });
            AcceptButton = btOK;
            CancelButton = btCancel;
        }

        /// <summary>The chosen .shp file.</summary>
        public string Filename
        {
            get { return tbFile.Text; }
            set { tbFile.Text = value; }
        }

        /// <summary>Where clause applied to the attribute table (empty: every shape).</summary>
        public string Filter
        {
            get { return tbFilter.Text; }
            set { tbFilter.Text = value; }
        }

        /// <summary>The opened shapefile (after Run returned OK).</summary>
        public ShapeFile SelectedShapeFile
        {
            get { return shapeFile; }
        }

        /// <summary>
        /// Reason for the latest failed OK click; Run reports it when the dialog ends without an
        /// opened file.
        /// </summary>
        private string lastError = "";

        private void btSelectFile_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Select a shapefile";
                dlg.Filter = "Shapefile|*.shp;*.SHP";
                // The file browser starts in the folder of the current path, but only when that
                // file exists.
                if (!string.IsNullOrEmpty(Filename) && File.Exists(Filename))
                    dlg.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(Filename));
                if (DialogControlerWF.ShowDialogWF(dlg) == DialogResult.OK)
                    Filename = dlg.FileName;
            }
        }

        private void btOK_Click(object sender, EventArgs e)
        {
            // lastError is overwritten on every click, so after several failed attempts it holds
            // only the most recent reason.
            if (OpenSelectedFile(out lastError))
            {
                DialogResult = DialogResult.OK;
            }
            else
            {
                MessageBoxWF.Show(this, "Error: " + lastError, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens Filename, applies Filter and checks it holds points or polygons.
        /// </summary>
        private bool OpenSelectedFile(out string errorMessage)
        {
            errorMessage = "";
            // Cleared first so a failed attempt cannot leave a previously opened file as the
            // result.
            shapeFile = null;
            if (string.IsNullOrWhiteSpace(Filename) || !File.Exists(Filename))
            {
                errorMessage = "File not found: " + Filename;
                return false;
            }
            if (!ShapeFile.CheckShapeFile(Filename))
            {
                errorMessage = "The file is not a valid shapefile.";
                return false;
            }
            // The file is opened only after CheckShapeFile has accepted it.
            ShapeFile sf = new ShapeFile(Filename);
            if (!sf.SetFilter(Filter))
            {
                errorMessage = "No shapes match the filter, or the filter is not valid.";
                return false;
            }
            // A file that passes the filter but has neither polygons nor points is rejected, and
            // shapeFile stays null.
            if (!sf.ContainsPolys() && !sf.ContainsPoints())
            {
                errorMessage = "No shapes found in this file. Only points or polygons are currently supported.";
                return false;
            }
            shapeFile = sf;
            return true;
        }

        /// <summary>
        /// Shows the dialog (starting with file, if given) and opens the chosen shapefile.
        /// Returns OK when a shapefile with points or polygons is open. On another result
        /// errorMessage tells why, and nullInDialog is true when the user just cancelled (nothing to report).
        /// </summary>
        public DialogResult Run(MapProperties mapProperties, Form owner, out string errorMessage, out bool nullInDialog, string file)
        {
            errorMessage = "";
            nullInDialog = false;
            // A null or empty file keeps the current Filename, so a reused dialog starts with the
            // last path.
            if (!string.IsNullOrEmpty(file))
                Filename = file;
            // Cleared so an error from an earlier run is not reported for this one.
            lastError = "";
            DialogResult res;
            try
            {
                // Any exception thrown while showing the dialog is reported through errorMessage
                // with an Abort result.
                res = DialogControlerWF.ShowDialogWF(this, owner);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return DialogResult.Abort;
            }
            if (res != DialogResult.OK || shapeFile == null)
            {
                // For example, a user presses OK on an invalid file, sees the error and then
                // cancels: res is Cancel, so nullInDialog is true while errorMessage still holds
                // the earlier error. Any other non-OK result is marked as a plain dismissal only
                // when no error was recorded.
                nullInDialog = res == DialogResult.Cancel || string.IsNullOrEmpty(lastError);
                errorMessage = lastError;
                // An OK result without an opened file becomes Abort, so callers see OK only when
                // SelectedShapeFile is set.
                return res == DialogResult.OK ? DialogResult.Abort : res;
            }
            return DialogResult.OK;
        }

        /// <summary>Points and polygons of the opened (filtered) shapefile.</summary>
        public void GetPointsPolys(out List<Point3D> ListaPuntos, out List<ExPolygonF> ListaExpolygonF, bool DeleteNullAreaPolys)
        {
            // Throws when called before Run has returned OK, since shapeFile is set only by a
            // successful open.
            if (shapeFile == null)
                throw new InvalidOperationException("No shapefile has been opened");
            // The filter applied in OpenSelectedFile stays on the stored file, so only matching
            // shapes are returned; DeleteNullAreaPolys is passed through unchanged.
            shapeFile.GetPointsPolys(out ListaPuntos, out ListaExpolygonF, DeleteNullAreaPolys);
        }
    }
}
