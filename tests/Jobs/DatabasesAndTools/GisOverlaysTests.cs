using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ModestRLib.ColorUtils;
using ModestRLib.EnvLayer2D;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using TorleNo;
using Xunit;

namespace Tests.Jobs.DatabasesAndTools
{
    // T53, T58. T53: the test acts as the GIS main window (ModestRGISMainForm) that hands itself to the helpers
    public class GisOverlaysTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tools_gis_" + Guid.NewGuid().ToString("N"));

        public GisOverlaysTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "VisualData"));
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch { }
        }

        [Fact]
        public void AscOverlayIsLoadedAndItsValueShownUnderTheCursor()
        {
            string asc = Path.Combine(folder, "temp.asc");
            // 3 x 2 one-degree cells from (-10, 40); the first line is the northern row
            File.WriteAllLines(asc, new[] { "ncols 3", "nrows 2", "xllcorner -10", "yllcorner 40", "cellsize 1", "NODATA_value -9999", "1 2 3", "4 5 6" });
            // the world (-180..180, -90..90) shown on 720 x 360 pixels: 2 pixels per degree
            using (GisHost host = new GisHost(new MapProperties { DataFolder = folder }, 720, 360))
            {
                host.map.XuGL.EnableOrthogonalProjection(-180, 180, -90, 90);
                host.Show();
                host.shapes.Add(new VisualUserSelection("Iberia", "1", new List<ExPolygonF> { new ExPolygonF(new List<PointF> {
                    new PointF(-10, 35), new PointF(0, 35), new PointF(0, 45), new PointF(-10, 45) }) }));
                var habitats = new HashSet<PolygonType> { PolygonType.Land };

                ModestRGISMainFormUtils.LoadASCFile(host, asc, 200, ColorScale.Style.HeatScale, false, habitats);

                IRaster2D loaded = host.VariablesMedioAmbientalesEnCursor.Single();
                Assert.Equal("tem", loaded.ShortName);
                Assert.Equal(asc, host.CurrentVisualRasterTemplate.Tag);
                Assert.Same(habitats, host.CurrentVisualRasterTemplate.AssociatedHabitats);
                Assert.True(host.ColorScaleShown);

                // pixel (343, 99) is lon -180 + 343/2 = -8.5, lat 90 - 99/2 = 40.5: the southern row, second column
                ModestRGISMainFormUtils.ShowCoords(host, 343, 99, true, null);

                Assert.Equal(new[] { "   Lat: 40.5", "   Lon: -8.5", "   tem: 5 ", "● Iberia" },
                    host.label.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            }
        }

        // T58 (GL image): what the code does up to the renderer, the stencil passes it queues and removes again
        [Fact]
        public void RiverLakeSelectionQueuesItsStencilPassesAndRemovesThemAll()
        {
            using (UserControl host = new UserControl())
            {
                Xurxo.XurxoGLWindow gl = new Xurxo.XurxoGLWindow(host, host, true, false);
                RiverLakePolygonSelection selection = new RiverLakePolygonSelection();
                Xurxo.GeoObject3D presence = new Xurxo.GeoObject3D("presence");
                selection.AddSelectionObject(presence);
                Xurxo.GeoObject3D lakes = new Xurxo.GeoObject3D("lakes");

                selection.Prepare(gl, new[] { lakes });

                // eraser, habitat mask (stencil 1) and the presence drawn where the stencil is 1
                Assert.Equal(3, gl.RenderPasses.Count);
                Assert.Same(lakes, gl.RenderPasses[1].ObjectList.Single());
                Assert.Equal(1, gl.RenderPasses[1].RenderStates.StencilRef);
                Assert.Same(selection.SelectionObject, gl.RenderPasses[2].ObjectList.Single());
                Assert.Equal(Xurxo.OpenGLStencilFunction.Equal, gl.RenderPasses[2].RenderStates.StencilFunction);

                selection.RemoveFullSelection(gl);
                Assert.Empty(gl.RenderPasses);
                Assert.ThrowsAny<Exception>(() => selection.Prepare(gl, new[] { lakes }, null, new[] { lakes }));
            }
        }
    }
}
