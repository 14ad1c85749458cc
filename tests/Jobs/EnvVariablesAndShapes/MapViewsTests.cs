/*
 * Exercises two map views on live Windows Forms controls, each test instance working in its own
 * temporary folder. The first test builds a two-layer Raster3D and a map of three sample
 * operations, hosts an NOO3DOptions control in a shown form, sets its mode, raster set, operation
 * list and Z choices, and then asks it to validate maps. The second test draws a 4 x 4 raster
 * template through a MapPaint onto a white 360 x 180 bitmap and checks which pixels changed. The
 * constructor creates the folder with a VisualData subfolder, and Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib;
using ModestRLib.ColorUtils;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.EnvVariablesAndShapes
{
    /// <summary>Jobs L51 (3-D options control), L67 (raster drawn on the map picture).</summary>
    // the wait windows are process-wide: the tests that open them run one at a time
    [Collection("EnvVariables wait windows")]
    public class MapViewsTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps instances apart, and xUnit makes a new instance for each
        /// test, so every test gets a fresh folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "envvars_views_" + Guid.NewGuid().ToString("N"));

        public MapViewsTests() { Directory.CreateDirectory(Path.Combine(dir, "VisualData")); }

        /// <summary>
        /// Errors while deleting are swallowed so that teardown cannot fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// Cell (r, c) holds 10 * r + c + z, so with z = 0 the values run from 0 up to 10 * 3 + 3 =
        /// 33, and the layer added at 10 holds 10 to 43.
        /// </summary>
        private static InMemoryRaster Raster4x4(string name, double z = 0)
        {
            double[,] data = new double[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    data[r, c] = 10 * r + c + z;
            return new InMemoryRaster(name, "test", data, new CoordsRectangle(0, 4, 4, 0), 60, -9999, true, RasterZValueMeaning.Depth, z);
        }

        [Fact]
        public void L51_OptionsControlValidatesAMapAgainstThe3DVariables()
        {
            Raster3D t = new Raster3D("T");
            t.Add(0, Raster4x4("T0", 0));
            // The keys 0 and 10 are the bounds that the full-layer range check later returns as
            // Min and Max.
            t.Add(10, Raster4x4("T10", 10));
            MapMacroOperationList ops = new MapMacroOperationList();
            // The last argument gives this sample the Z value 2 and the next one 8, while the
            // third sample is built without one; the asserted Z values 2 and 8 show this.
            ops.AddOp(new MapFillSampleOperation(new PointF(0.5f, 0.5f), new List<PolygonType>(), false, 1, true, 2));
            ops.AddOp(new MapFillSampleOperation(new PointF(1.5f, 0.5f), new List<PolygonType>(), false, 1, true, 8));
            ops.AddOp(new MapFillSampleOperation(new PointF(2.5f, 0.5f), new List<PolygonType>(), false, 1, true));
            using (Form host = new Form())
            {
                NOO3DOptions opts = new NOO3DOptions();
                host.Controls.Add(opts);
                // The form is shown so the control has a live window before its properties are
                // set.
                host.Show();
                opts.CurrentMode = NOO3DOptions.Mode.VarContributionAnalysis;
                opts.Set3DRasterSet(new Raster3DDataset { t }, true);
                opts.CurrentOperationList = ops;
                opts.SelectedZMeaning = NOOContrib3DCalcParams.ZMeaning.Depth;
                opts.SelectedCELZRangeMode = NOOContrib3DCalcParams.CELZRangeMode.UseFullLayer;
                opts.SelectedSamplesZValueModes = NOOContrib3DCalcParams.SamplesZValueModes.UseOccurrencesWithZOnly;

                // The error text is also the assertion message, so a failed validation reports its
                // reason.
                Assert.True(opts.CheckValidOptionsForMap(ops, out NOOContrib3DCalcParams p, out string err, false), err);
                // the two occurrences with depth, over the full layer range 0..10
                Assert.Equal(new[] { 2.0, 8.0 }, p.SamplesWithZValue.Select(s => s.Z).OrderBy(z => z));
                Assert.Equal(0, p.ZCalculationRange.Min);
                Assert.Equal(10, p.ZCalculationRange.Max);

                // a map whose occurrences have no depth gives no samples
                MapMacroOperationList noZ = new MapMacroOperationList();
                noZ.AddOp(new MapFillSampleOperation(new PointF(0.5f, 0.5f), new List<PolygonType>(), false, 1, true));
                // Its only sample has no Z, and with UseOccurrencesWithZOnly that leaves no
                // samples, so validation fails, p comes back null and err is not empty.
                Assert.False(opts.CheckValidOptionsForMap(noZ, out p, out err, false));
                Assert.Null(p);
                Assert.NotEqual("", err);
            }
        }

        [Fact]
        public void L67_RasterIsDrawnOverItsPlaceOnTheMapPicture()
        {
            MapProperties mp = new MapProperties();
            mp.DataFolder = dir;
            using (UserControl glHost = new UserControl())
            using (UserControl view = new UserControl())
            using (Bitmap picture = new Bitmap(360, 180))
            {
                MapPaint map = new MapPaint(glHost, mp);
                // The view matches the bitmap's size, which gives 360 / 360 and 180 / 180, one
                // pixel per degree.
                view.Size = new Size(360, 180);
                RasterVariableTemplate template = new RasterVariableTemplate(Raster4x4("V"), null, false, 255);
                // A scale from 0 to 33 spans every value of the raster, whose largest cell is 10 *
                // 3 + 3 = 33.
                template.RasterColorScale = new ColorScale(0, 33, ColorScale.Style.GrayScale);
                using (Graphics g = Graphics.FromImage(picture))
                {
                    // Only pixels that the raster paints can differ from this white background.
                    g.Clear(Color.White);
                    template.AddVisualRasterTemplate(g, map, view);
                }

                // the whole world in 360 x 180 pixels: one pixel per degree, the raster's 4 x 4 degrees from (180, 86)
                Assert.Equal(0, template.MapBounds.Left, 6);
                Assert.Equal(4, template.MapBounds.Up, 6);
                // Longitude 0..4 falls on x 180..184 and latitude 4..0 on y 90 - 4 = 86 down to
                // 90, so (181, 88) and (183, 86) lie inside; (175, 88) lies 5 degrees west and
                // (181, 95) lies 5 degrees south of the raster.
                Assert.NotEqual(Color.White.ToArgb(), picture.GetPixel(181, 88).ToArgb());
                Assert.NotEqual(Color.White.ToArgb(), picture.GetPixel(183, 86).ToArgb());
                Assert.Equal(Color.White.ToArgb(), picture.GetPixel(175, 88).ToArgb());
                Assert.Equal(Color.White.ToArgb(), picture.GetPixel(181, 95).ToArgb());
            }
        }
    }
}
