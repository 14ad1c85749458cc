/*
 * Lets tests hand a real WinForms window to code that expects the GIS main-window interface. The
 * constructor puts a sized GL control and a label on the form and builds the map painter over
 * them. Most interface members are empty or return fixed values. SaveDefaults and ShowColorScale
 * record what they were asked, so a test can check those calls afterwards.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ModestRLib.ColorUtils;
using ModestRLib.EnvLayer2D;
using ModestRLib.Rasters;
using TorleNo;

namespace Tests
{
    /// <summary>
    /// The GIS main window (ModestRGISMainForm) that part 001's helpers receive from their caller, another program;
    /// the tests act as that caller. Its map is drawn on a GL control of the given size; it keeps the shapes, the
    /// coordinates label, whether the colour scale is shown and how often the defaults were saved.
    /// </summary>
    internal class GisHost : Form, ModestRGISMainForm
    {
        /// <summary>
        /// AutoSize lets the label grow to fit whatever the coordinate display writes;
        /// getLabelCoords returns this label, so tests can read its Text back.
        /// </summary>
        public readonly Label label = new Label { AutoSize = true };
        public readonly Xurxo.XuUserControl gl;
        public readonly MapProperties mapProperties;
        public readonly VisualUserSelectionList shapes = new VisualUserSelectionList();
        public MapPaint map;
        /// <summary>
        /// Only SaveDefaults increments this, so it counts how many times the defaults were saved.
        /// </summary>
        public int defaultsSaved;
        public bool ColorScaleShown;

        /// <summary>
        /// Width and height set the GL control's pixel size. Tests rely on that size when they turn
        /// a pixel position into map coordinates.
        /// </summary>
        public GisHost(MapProperties mp, int width = 360, int height = 180)
        {
            mapProperties = mp;
            gl = new Xurxo.XuUserControl { Size = new Size(width, height) };
            Controls.Add(gl);
            Controls.Add(label);
            // The painter is built last, because it needs both the GL control and the map
            // properties assigned above.
            map = new MapPaint(gl, mapProperties);
        }

        public void EnableDisableAndBlock(bool enable) { }
        public void EnableDisable(bool enable) { }
        public MapPaint getWorldMap() { return map; }
        public MapProperties getMapProperties() { return mapProperties; }
        public Xurxo.XuUserControl getxuUserControl1() { return gl; }
        /// <summary>
        /// The fill and the outline colour are both fixed to red.
        /// </summary>
        public Color GetVisualSelectionFill() { return Color.Red; }
        public Color GetVisualSelectionColor() { return Color.Red; }
        public void SetShowVisualTemplates(bool value, bool repaint = true) { }
        public void ResetVisualSelection() { }
        public VisualUserSelectionList getListaSeleccionesConClave() { return shapes; }
        public void HighlightSelections(VisualUserSelectionList vs) { }
        public void RefreshVisualTemplatesColorAndShowScale(bool recalculateScale) { }
        public void ResetVisualSelectionsColorScale() { }
        public bool UsingTemplatesColorScale() { return false; }
        public bool ShowCoordsAtMousePosition { get { return true; } }
        public bool ShowSelectionNamesAtMousePosition { get { return true; } }
        public List<IRaster2D> VariablesMedioAmbientalesEnCursor { get; set; }
        public void SaveDefaults() { defaultsSaved++; }
        public DefaultOptsObject getDefaultOptions() { return null; }
        public Form getForm() { return this; }
        public Label getLabelCoords() { return label; }
        public void ShowEnvLayerTemplate(VisualRasterTemplate template, CoordsRectangle zoomArea) { }
        public void ShowEnvPolarLayerTemplate(EnvironmentalPolarMatrix2D polarMatrix, KernelSmoothOptions.VisualStencil visualStenciling, HashSet<PolygonType> validhabitats) { }
        public VisualRasterTemplate CurrentVisualRasterTemplate { get; set; }
        public ColorScale CurrentColorScale { get { return null; } }
        public bool Internalchange { get; set; }
        /// <summary>
        /// Only the flag is kept; repaintMap is ignored, so nothing is drawn.
        /// </summary>
        public void ShowColorScale(bool value, bool repaintMap) { ColorScaleShown = value; }
        public void SetShowVisualRasters(bool value, bool repaint) { }
        public int ColorScaleLabelsValue { get; set; }
        public void DoResize() { }
        /// <summary>
        /// Returns the enum's default value, so every caller gets the same name style.
        /// </summary>
        public MRSelectionNode.NameMode ShapeNameStyle { get { return default(MRSelectionNode.NameMode); } }
    }
}
