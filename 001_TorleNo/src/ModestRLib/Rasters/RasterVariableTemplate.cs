using TorleNo;
using ModestRLib.Geometry;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ModestRLib.Rasters
{
    /// <summary>
    /// This class implements a RasterTemplate that depends on environmental variables because the variable map can match or not the
    /// screen coordinates.
    /// For example, a 10x10 map can be viewed from (0,0) to (2,2), from (4,4) to (5,5) or from (30.665,-12.333) to (30.786, -12.369)
    /// The aproach is to recompute each time that the visual limits are changed, keeping the result if the visual limits are the same 
    /// that in the last call.
    /// The resolution is just a limit, so we will map the user request point to the defined matrix in a way that we are always over the needed resolution, even
    /// if at least one point is in the matrix.
    /// NotThat: the map is read from point 0,0 to next in order to built the two clip objects (image-clip-bounded). The objects will 
    /// resize the clip objects if needed, but that operation is avoided just changing from 0,0 to the minimum value needed.
    /// </summary>
    public class RasterVariableTemplate : VisualRasterTemplate
    {
        //In this case, the variableRaster have all info that we need.
        private IRaster2D variableRaster;
        private bool Logscale;

        private RasterVariableTemplate()
        {
           
        }
        public RasterVariableTemplate(IRaster2D variableAmbiental, Image RasterImage, bool Logscale, int transparency = 0)
        {
            this.RasterImage = RasterImage;
            this.Transparency = transparency;
            this.variableRaster = variableAmbiental;
            this.Logscale = Logscale;
        }

        public IRaster2D LinkedRaster
        {
            get { return variableRaster; }
        }

        public override void AddVisualRasterTemplate(Graphics G, MapPaint WorldMap, Control xuUserControl1)
        {
            RasterVariableTemplate res = this.variableRaster.GetRasterTemplate(Transparency, WorldMap.GetCurrentMapBounds(), xuUserControl1.Size, RasterColorScale.ColorStyle, Logscale, RasterColorScale.MaxLimitToShow, RasterColorScale.MinLimitToShow);

            if (res.RasterImage == null)//no active
            {
                return ;
            }

            MapBounds = res.MapBounds;
            RasterImage = res.RasterImage;

            res.RasterColorScale = RasterColorScale;


            Point UpperLeft = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, WorldMap.XuGL, new System.Drawing.PointF((float)MapBounds.Left, (float)MapBounds.Up), CoordForPixelPositionFormat.ShowCoordOfPixelStart);
            Point UpperRight = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, WorldMap.XuGL, new System.Drawing.PointF((float)MapBounds.Right, (float)MapBounds.Up), CoordForPixelPositionFormat.ShowCoordOfPixelStart);
            Point DowLeft = GeoGUIHelper.ConvertMapCoords2ScreenCoords(xuUserControl1, WorldMap.XuGL, new System.Drawing.PointF((float)MapBounds.Left, (float)MapBounds.Down), CoordForPixelPositionFormat.ShowCoordOfPixelStart);

            Point[] PointList = { UpperLeft, UpperRight, DowLeft };
            Rectangle SourceRect = new Rectangle(0, 0, RasterImage.Width,RasterImage.Height);
            GraphicsUnit UnitMeassure = GraphicsUnit.Pixel;

            G.DrawImage(RasterImage, PointList, SourceRect, UnitMeassure);
        }
    }
}
