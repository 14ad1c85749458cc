using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib;
using ModestRLib.ColorUtils;
using ModestRLib.EnvLayer2D;
using ModestRLib.Dialogs;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using ModestRLib.Shapefile;
using TorleNo;
using Xunit;

namespace Tests.Jobs.EnvVariablesAndShapes
{
    /// <summary>The wait windows (WaitformThreaded, WaitformDoubleBar) and modal dialogs are process-wide: the tests of this
    /// collection run one at a time, after the tests of the other areas that run in parallel.</summary>
    [CollectionDefinition("EnvVariables wait windows", DisableParallelization = true)]
    public class EnvVariablesWaitWindowsCollection { }

    /// <summary>Jobs L66 and L69. L66: the variables shown at the mouse position, chosen in the variables dialog; the test acts as the GIS
    /// main window (ModestRGISMainForm) that hands itself to the helper.</summary>
    [Collection("EnvVariables wait windows")]
    public class ShapeAndVariableDialogsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "envvars_gui_" + Guid.NewGuid().ToString("N"));
        private static Exception idleError;

        public ShapeAndVariableDialogsTests() { Directory.CreateDirectory(Path.Combine(dir, "VisualData")); }

        public void Dispose()
        {
            Exception e = idleError;
            idleError = null;
            try { Directory.Delete(dir, true); } catch { }
            if (e != null) throw new Exception("step on the open window failed", e);
        }

        /// <summary>Runs action on the first idle moment after a modal window of type T that owner opened is shown
        /// (other areas' tests may show their own windows at the same time).</summary>
        private static void WhenShown<T>(Form owner, Action<T> action) where T : Form
        {
            EventHandler handler = null;
            handler = (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(op => op.Visible && op.Owner == owner);
                if (f == null) return;
                Application.Idle -= handler;
                try { action(f); }
                catch (Exception ex) { idleError = ex; f.Close(); }
            };
            Application.Idle += handler;
        }

        /// <summary>Until the returned handler is removed from Application.Idle, closes every message box whose window
        /// title is caption (Mono draws the message itself: only the button texts are kept).</summary>
        private static EventHandler CloseMessageBoxes(Form owner, string caption, List<string> texts)
        {
            EventHandler handler = (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(op => op.Visible && op.Text == caption && op.Owner == owner);
                if (f == null) return;
                texts.Add(string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)));
                f.Close();
            };
            Application.Idle += handler;
            return handler;
        }

        [Fact]
        public void L69_ShapefileChosenInTheDialogIsAddedAsAShape()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            string shp = Path.Combine(dir, "zonas.shp");
            ExportShapeFileUtils.SaveMultiGeoListToShapeFile(shp, "Name", new List<MultiGeometryList> {
                new MultiGeometryList(new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(0, 0), new PointF(2, 0), new PointF(2, 1), new PointF(0, 1) }) }, "A"),
                new MultiGeometryList(new List<ExPolygonF> { new ExPolygonF(new List<PointF> { new PointF(5, 5), new PointF(8, 5), new PointF(8, 8), new PointF(5, 8) }) }, "B") });

            using (GisHost host = new GisHost(mp))
            {
                host.Show();
                // the user types the file and a filter that keeps the 3 x 3 square
                WhenShown<ImportShapeFileDialog>(host, f => { f.Filename = shp; f.Filter = "[Name]='B'"; ((IButtonControl)f.AcceptButton).PerformClick(); });

                Assert.True(ImportShapeFileUtils.ImportShapeFile(host, out string file, out List<Point3D> points, out List<ExPolygonF> polys));

                Assert.Equal(shp, file);
                Assert.Equal(9, Clipping.GetArea(polys), 6);
                List<string> messages = new List<string>();
                EventHandler closer = CloseMessageBoxes(host, "Information", messages);
                Assert.True(ImportShapeFileUtils.AddVisualTemplateFromShapeFile(host, "zonas", polys));
                Application.Idle -= closer;
                Assert.Single(messages);
                VisualUserSelection shape = Assert.Single(host.shapes.Cast<VisualUserSelection>());
                Assert.Equal("zonas", shape.SelectionName);

                // the user cancels the dialog: nothing is imported and no error is shown
                WhenShown<ImportShapeFileDialog>(host, f => f.DialogResult = DialogResult.Cancel);
                Assert.False(ImportShapeFileUtils.ImportShapeFile(host, out file, out points, out polys));
                Assert.Null(polys);

                // a file that is not there: the dialog reports it, and after Cancel it is not reported again
                List<string> errors = new List<string>();
                EventHandler hostErrors = CloseMessageBoxes(host, "Error", errors);
                WhenShown<ImportShapeFileDialog>(host, f =>
                {
                    EventHandler dialogErrors = CloseMessageBoxes(f, "Error", errors);
                    f.Filename = Path.Combine(dir, "none.shp");
                    ((IButtonControl)f.AcceptButton).PerformClick();
                    Application.Idle -= dialogErrors;
                    f.DialogResult = DialogResult.Cancel;
                });
                Assert.False(ImportShapeFileUtils.ImportShapeFile(host, out file, out points, out polys));
                Application.Idle -= hostErrors;
                Assert.Single(errors);
            }
        }

        private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (TreeNode c in AllNodes(n.Nodes)) yield return c;
            }
        }

        [Fact]
        public void L66_VariablesAtTheMousePositionAreTheOnesCheckedInTheDialog()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            ModestREnvDataDB db = new ModestREnvDataDB(mp);
            string type = "Clima";
            db.InsertType(ref type, -1, false, true);
            int id = db.GetTypeData("Clima").TypeID;
            db.InsertNewEnvVar(new EnvVarDataDBRecordData { Name = "tmax", TypeID = id, MinLong = 0, MaxLong = 2, MinLat = 0, MaxLat = 1, CellsizeMinutes = 60, Rows = 1, Columns = 2 },
                new double[,] { { 30, 31 } }, true, false);
            db.InsertNewEnvVar(new EnvVarDataDBRecordData { Name = "tmin", TypeID = id, MinLong = 0, MaxLong = 2, MinLat = 0, MaxLat = 1, CellsizeMinutes = 60, Rows = 1, Columns = 2 },
                new double[,] { { 1, 2 } }, true, false);

            using (GisHost host = new GisHost(mp))
            {
                host.Show();
                // tmax was shown before; the user unchecks it and checks tmin
                host.VariablesMedioAmbientalesEnCursor = new List<IRaster2D> { db.getVariablesList()["tmax"] };
                bool tmaxWasChecked = false;
                WhenShown<SelectEnvVarsDBForm>(host, f =>
                {
                    foreach (TreeNode n in AllNodes(f.VarsTree.Nodes))
                    {
                        if (n.Text.Contains("tmax")) { tmaxWasChecked = n.Checked; n.Checked = false; }
                        if (n.Text.Contains("tmin")) n.Checked = true;
                    }
                    f.DialogResult = DialogResult.OK;
                });

                RasterUtils.ShowEnvironmentalVariablesAtMouseOption(host, mp);

                Assert.True(tmaxWasChecked);
                IRaster2D shown = Assert.Single(host.VariablesMedioAmbientalesEnCursor);
                Assert.Equal("tmin", shown.Name);
                Assert.Equal(2, shown.getValueAtCoords(1.5, 0.5));
                Assert.Equal(0, host.defaultsSaved);
            }
        }
    }
}
