using ModestRLib.Geometry;
using System.Collections.Generic;
using System.Drawing;

namespace TorleNo
{
    /// <summary>
    /// A named shape (template) drawn or imported by the user and shown over the map: a list of
    /// polygons with the colours of its outline and its filling.
    /// Compared by reference (it is used as a dictionary key).
    /// </summary>
    public class VisualUserSelection
    {
        private string _SelectionName;
        private string _SelectionID;
        private List<ExPolygonF> _PolySelectionList;
        private Color _LineSelectionColor = Color.Yellow;
        private Color _FillSelectionColor = Color.FromArgb(60, Color.Yellow);

        public VisualUserSelection(string name, string id, List<ExPolygonF> polySelectionList)
        {
            _SelectionName = name;
            _SelectionID = id;
            _PolySelectionList = polySelectionList;
        }

        public string SelectionName
        {
            get { return _SelectionName; }
            set { _SelectionName = value; }
        }
        public string SelectionID
        {
            get { return _SelectionID; }
            set { _SelectionID = value; }
        }
        public Color LineSelectionColor
        {
            get { return _LineSelectionColor; }
            set { _LineSelectionColor = value; }
        }
        public Color FillSelectionColor
        {
            get { return _FillSelectionColor; }
            set { _FillSelectionColor = value; }
        }
        public List<ExPolygonF> GetPolySelectionList()
        {
            return _PolySelectionList;
        }
    }
}
