/*
 * Holds drawing settings for two map grids, one for degrees and one for minutes, each with its own
 * visibility, step, line and scale-label style. The constructor gives the degree labels a 12-point
 * and the minute labels an 8-point sans-serif font.
 */
using System;
using System.Drawing;

namespace TorleNo
{
  [Serializable]
  public class MapGridPaintOptions
  {
    [Serializable]
    public class GridPaintOptions
    {
      public bool PaintGrid = false;
      public int Step = 10;
      public int LineWidth = 1;
      public Color LineColor = Color.Black;
      public bool PaintScale = false;
      /// <summary>
      /// Left null here; only the MapGridPaintOptions constructor assigns it.
      /// </summary>
      public Font ScaleFont;
      public Color ScaleColor = Color.Black;
    }
    public GridPaintOptions DegreesGridOptions;
    public GridPaintOptions MinutesGridOptions; 

    public MapGridPaintOptions()
    {
      DegreesGridOptions = new GridPaintOptions();
      DegreesGridOptions.ScaleFont = new Font(System.Drawing.FontFamily.GenericSansSerif, 12);
      MinutesGridOptions = new GridPaintOptions();
      MinutesGridOptions.ScaleFont = new Font(System.Drawing.FontFamily.GenericSansSerif, 8); 
    }

  }
}
