using ModestRLib.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// The templates shown over the map (see VisualUserSelection).
    /// </summary>
    public class VisualUserSelectionList : List<VisualUserSelection>
    {
        public VisualUserSelectionList()
        {
        }

        /// <summary>
        /// Every polygon of every template
        /// </summary>
        public IEnumerable<ExPolygonF> PolygonList
        {
            get
            {
                return this.Where(vs => vs.GetPolySelectionList() != null).SelectMany(vs => vs.GetPolySelectionList()).Where(p => p != null);
            }
        }
        public int PolygonCount
        {
            get { return PolygonList.Count(); }
        }
        public int TotalVertices
        {
            get { return PolygonList.Sum(p => (p.outer == null ? 0 : p.outer.Count) + (p.holes == null ? 0 : p.holes.Sum(h => h.Count))); }
        }

        /// <summary>
        /// Names of the templates that hold the point
        /// </summary>
        public List<string> GetSelectionsInPoint(PointF p)
        {
            List<string> result = new List<string>();
            foreach (VisualUserSelection vs in this)
            {
                List<ExPolygonF> polys = vs.GetPolySelectionList();
                if (polys == null || polys.Count == 0) continue;
                if (!CoordsRectangle.From(polys, CoordsRectangleRound.None).Contains(p)) continue;
                if (GeometryUtils.PointIsInPolygon(p, polys))
                    result.Add(vs.SelectionName);
            }
            return result;
        }

        /// <summary>
        /// Draws the templates on a picture of the map shown by worldMap in a control of the size of
        /// xuUserControl1.
        /// </summary>
        public void AddVisualSelections(Graphics G, MapPaint worldMap, Control xuUserControl1)
        {
            CoordsRectangle bounds = worldMap.GetCurrentMapBounds();
            foreach (VisualUserSelection vs in this)
            {
                List<ExPolygonF> polys = vs.GetPolySelectionList();
                if (polys == null || polys.Count == 0) continue;
                using (Brush fill = new SolidBrush(vs.FillSelectionColor))
                using (Pen line = new Pen(vs.LineSelectionColor))
                {
                    PresenceTemplate.DrawPolygons(G, polys, bounds, xuUserControl1.Size, fill, line);
                }
            }
        }
    }
}
