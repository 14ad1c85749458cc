/*
 * Paints presence polygons with GDI+ onto a picture of the map. AddPresenceTemplate takes the
 * current map bounds and the control's size and hands the stored polygons to DrawPolygons.
 * DrawPolygons turns each outer ring and its holes into screen points through ToScreen, then fills
 * and outlines them together as a single path using FillBrush and a pen of LineSelectionColor.
 */
using ModestRLib.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// Presence polygons of one or more habitats drawn with GDI+ on a picture of the map (used when
    /// OpenGL does not paint the presence).
    /// </summary>
    public class PresenceTemplate
    {
        private List<ExPolygonF> _PolyList;
        private int _Transparency;
        private HashSet<PolygonType> _AssociatedHabitats = new HashSet<PolygonType>();

        public Color LineSelectionColor = Color.Black;
        public Brush FillBrush = Brushes.Gray;

        public PresenceTemplate(List<ExPolygonF> polyList, int transparency)
        {
            _PolyList = polyList;
            _Transparency = transparency;
        }

        public HashSet<PolygonType> AssociatedHabitats
        {
            get { return _AssociatedHabitats; }
        }

        public void AddPresenceTemplate(Graphics G, MapPaint worldMap, Control xuUserControl1)
        {
            // Only the Pen made here is disposed; FillBrush is left to its owner, since it can be
            // a shared stock brush such as the default Brushes.Gray.
            using (Pen line = new Pen(LineSelectionColor))
            {
                DrawPolygons(G, _PolyList, worldMap.GetCurrentMapBounds(), xuUserControl1.Size, FillBrush, line);
            }
        }

        /// <summary>
        /// Fills (holes left empty) and outlines polygons given in map coordinates on a picture of
        /// screenSize pixels that shows mapBounds.
        /// </summary>
        internal static void DrawPolygons(Graphics G, IEnumerable<ExPolygonF> polys, CoordsRectangle mapBounds, Size screenSize, Brush fill, Pen line)
        {
            if (polys == null) return;
            foreach (ExPolygonF poly in polys)
            {
                // Outer rings need at least 2 points, but holes need more than 2 (see the filter
                // below), so a 2-point hole is dropped while a 2-point outer ring is still drawn.
                if (poly == null || poly.outer == null || poly.outer.Count < 2) continue;
                // Alternate fill paints a point only when it lies inside an odd number of rings,
                // so an area inside both the outer ring and a hole is left unpainted.
                using (GraphicsPath path = new GraphicsPath(FillMode.Alternate))
                {
                    path.AddPolygon(ToScreen(poly.outer, mapBounds, screenSize));
                    if (poly.holes != null)
                    {
                        foreach (List<PointF> hole in poly.holes.Where(h => h != null && h.Count > 2))
                            path.AddPolygon(ToScreen(hole, mapBounds, screenSize));
                    }
                    // A null fill or pen skips that step, giving outline-only or fill-only
                    // drawing.
                    if (fill != null) G.FillPath(fill, path);
                    if (line != null) G.DrawPath(line, path);
                }
            }
        }

        private static Point[] ToScreen(List<PointF> points, CoordsRectangle mapBounds, Size screenSize)
        {
            return points.Select(p => GeoGUIHelper.ConvertMapCoords2ScreenCoords(screenSize, mapBounds, p, CoordForPixelPositionFormat.ShowCoordOfPixelStart)).ToArray();
        }
    }
}
