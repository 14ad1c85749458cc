using ModestRLib.ColorUtils;
using ModestRLib.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// A coloured raster image laid on the map over a geographic rectangle (MapBounds), drawn over or
    /// under the map, with its colour scale. AssociatedHabitats are the habitats whose colour lets the
    /// raster show through when it is drawn under the map.
    /// </summary>
    public class VisualRasterTemplate
    {
        private Image _RasterImage;
        private int _Transparency;
        private CoordsRectangle _MapBounds;
        private ColorScale _RasterColorScale;
        private bool _ShowUnderMap = false;
        private HashSet<PolygonType> _AssociatedHabitats;
        private KernelSmoothOptions.VisualStencil _DensityMapStencil = KernelSmoothOptions.VisualStencil.None;

        public string Tag;

        protected VisualRasterTemplate()
        {
        }

        public Image RasterImage
        {
            get { return _RasterImage; }
            set { _RasterImage = value; }
        }
        /// <summary>
        /// Alpha (0..255) the image was made with
        /// </summary>
        public int Transparency
        {
            get { return _Transparency; }
            set { _Transparency = value; }
        }
        public CoordsRectangle MapBounds
        {
            get { return _MapBounds; }
            set { _MapBounds = value; }
        }
        public ColorScale RasterColorScale
        {
            get { return _RasterColorScale; }
            set { _RasterColorScale = value; }
        }
        public bool ShowUnderMap
        {
            get { return _ShowUnderMap; }
            set { _ShowUnderMap = value; }
        }
        /// <summary>
        /// May be set to null; it then reads as empty
        /// </summary>
        public HashSet<PolygonType> AssociatedHabitats
        {
            get { return _AssociatedHabitats ?? new HashSet<PolygonType>(); }
            set { _AssociatedHabitats = value; }
        }

        /// <summary>
        /// For density maps: with a stencil (habitat or presence) the density shows through the
        /// given habitats only; without one, no habitat is associated.
        /// </summary>
        public void SetDensityMapAssociatedHabitats(KernelSmoothOptions.VisualStencil stencil, HashSet<PolygonType> habitats)
        {
            _DensityMapStencil = stencil;
            if (stencil == KernelSmoothOptions.VisualStencil.None)
                _AssociatedHabitats = null;
            else
                _AssociatedHabitats = habitats == null ? null : new HashSet<PolygonType>(habitats);
        }

        public virtual void AddVisualRasterTemplate(Graphics G, MapPaint WorldMap, Control xuUserControl1)
        {
            if (_RasterImage == null || _MapBounds == null)
                return;
            CoordsRectangle view = WorldMap.GetCurrentMapBounds();
            Point upperLeft = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1.Size, view, new PointF((float)_MapBounds.Left, (float)_MapBounds.Up), CoordForPixelPositionFormat.ShowCoordOfPixelStart);
            Point lowerRight = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1.Size, view, new PointF((float)_MapBounds.Right, (float)_MapBounds.Down), CoordForPixelPositionFormat.ShowCoordOfPixelStart);
            Rectangle dest = new Rectangle(upperLeft.X, upperLeft.Y, lowerRight.X - upperLeft.X, lowerRight.Y - upperLeft.Y);
            // the transparency is already in the colours of the image
            G.DrawImage(_RasterImage, dest);
        }
    }
}
