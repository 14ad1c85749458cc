/*
 * Builds a legend bitmap of colored swatches with text labels and joins it to an image on one
 * side. PaintLegend measures the labels in the legend font to size a grid of rows and columns,
 * then draws each swatch and label, filling each column from top to bottom. AddLegendTo calls it
 * and draws both bitmaps onto a new canvas that fits them. Labels and Colors are parallel lists,
 * and both methods require them to be the same length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using TorleNo;

namespace ModestRLib.ColorUtils
{
    public class LegendMaker
    {

        /// <summary>
        /// Labels and Colors pair up by index. Marge shifts the legend along the edge it is
        /// attached to: Marge.Width for Up/Down and Marge.Height for Left/Right.
        /// </summary>
        public class LegendParams
        {
            public enum LegendPosition
            {
                Left, Right, Up, Down
            }
            public List<string> Labels;
            public List<Brush> Colors;
            public Font legendFont = new Font("Arial", 15);
            public int NumColumns = 1;
            public LegendPosition Position;
            public SizeF Marge = new SizeF(0, 0);
        }
        /// <summary>
        /// The returned canvas spans the larger dimension along the shared edge and the sum of the
        /// two across it. The temporary legend is disposed here, while the input image and the
        /// brushes stay with the caller.
        /// </summary>
        public static Bitmap AddLegendTo(Image image, LegendParams legendparams)
        {
            if (legendparams.Labels.Count != legendparams.Colors.Count) throw new Exception("Error PaintLegend: number of labels and colors must be the same");
            Bitmap legend = PaintLegend(legendparams);
            switch (legendparams.Position)
            {
                case LegendParams.LegendPosition.Down:
                    Bitmap nm = ImageUtils.CreateWhiteBitmap(Math.Max(image.Width, legend.Width), image.Height + legend.Height);
                    Graphics A = Graphics.FromImage(nm);
                    A.DrawImage(image, 0, 0);
                    A.DrawImage(legend, legendparams.Marge.Width, image.Height);
                    A.Dispose();
                    legend.Dispose();
                    return nm;
                case LegendParams.LegendPosition.Up:
                    Bitmap ZA = ImageUtils.CreateWhiteBitmap(Math.Max(image.Width, legend.Width), image.Height + legend.Height);
                    Graphics Up = Graphics.FromImage(ZA);
                    Up.DrawImage(image, 0, legend.Height);
                    Up.DrawImage(legend, legendparams.Marge.Width, 0);
                    Up.Dispose();
                    legend.Dispose();
                    return ZA;
                case LegendParams.LegendPosition.Left:
                    Bitmap nm2 = ImageUtils.CreateWhiteBitmap(image.Width + legend.Width, Math.Max(image.Height, legend.Height));
                    Graphics B = Graphics.FromImage(nm2);
                    B.DrawImage(legend, 0, legendparams.Marge.Height);
                    B.DrawImage(image, legend.Width, 0);
                    B.Dispose();
                    legend.Dispose();
                    return nm2;
                case LegendParams.LegendPosition.Right:
                    Bitmap nm3 = ImageUtils.CreateWhiteBitmap(image.Width + legend.Width, Math.Max(image.Height, legend.Height));
                    Graphics C = Graphics.FromImage(nm3);
                    C.DrawImage(image, 0, 0);
                    C.DrawImage(legend, image.Width, legendparams.Marge.Height);
                    C.Dispose();
                    legend.Dispose();
                    return nm3;
                // Reached only by a Position value outside the four named ones.
                default:
                    legend.Dispose();
                    throw new Exception("AddLegendTo: position not supported");
            }
        }
        /// <summary>
        /// Returns a new bitmap owned by the caller. An empty label list makes Max throw
        /// InvalidOperationException, and NumColumns 0 divides by zero.
        /// </summary>
        public static Bitmap PaintLegend(LegendParams legendparams)
        {
            if (legendparams.Labels.Count != legendparams.Colors.Count) throw new Exception("Error PaintLegend: number of labels and colors must be the same");
            try
            {
                // A scratch 10x10 bitmap exists only to get a Graphics for measuring text. It is
                // disposed once the real size is known.
                Bitmap legend = ImageUtils.CreateWhiteBitmap(10, 10);
                float fontSize = legendparams.legendFont.Size;
                int numColumns = legendparams.NumColumns;
                // Rounds up so every label gets a cell. Example: 7 labels in 3 columns gives 2 + 1
                // = 3 rows.
                int numRows = legendparams.Labels.Count / legendparams.NumColumns + ((legendparams.Labels.Count % numColumns) > 0 ? 1 : 0);
                Graphics G = Graphics.FromImage(legend);
                Font labelFont = legendparams.legendFont;

                // seph is the top and bottom padding, tpxw the text height, and ppxw the row
                // height (1.5 times the text height). maxWidth is the widest label plus 10%.
                int seph = (int)Math.Ceiling(G.MeasureString("X", labelFont).Width * 0.25);
                float tpxw = G.MeasureString("Test", labelFont).Height;
                int ppxw = (int)(Math.Ceiling(tpxw) * 1.5);
                double maxWidth = legendparams.Labels.Max(op => G.MeasureString(op, labelFont).Width) * 1.1;
                int maxWidthi = (int)Math.Ceiling(maxWidth);
                int seph2 = (int)Math.Ceiling(G.MeasureString("XX", labelFont).Width);
                int sepw = (int)Math.Ceiling(G.MeasureString("X", labelFont).Width * 0.5);
                // Column width: the widest label, a swatch as wide as "XX", and a half-"X" gap on
                // each side of the swatch.
                int jump = maxWidthi + seph2 + sepw * 2;
                G.Dispose();
                legend.Dispose();
                legend = new Bitmap(jump * numColumns, ppxw * numRows + seph * 2);
                G = Graphics.FromImage(legend);
                Brush textBrush = new SolidBrush(Color.Black);
                int r = 0, y = 0;
                var colorList = legendparams.Colors.GetEnumerator();
                foreach (string op in legendparams.Labels)
                {
                    Rectangle recta = new Rectangle();
                    recta.X = y * jump;
                    recta.Width = jump;
                    recta.Y = r * ppxw + seph;
                    recta.Height = ppxw;
                    Rectangle rect = new Rectangle();
                    rect.X = recta.X + sepw; rect.Width = seph2;
                    // The swatch starts a tenth of the text height below the row top, so rows are
                    // visually separated.
                    rect.Y = (int)(recta.Y + tpxw / 10);
                    rect.Height = (int)(ppxw - tpxw / 10);
                    // Steps through the colors in step with the labels. The equal-count check
                    // above keeps Current valid.
                    colorList.MoveNext();
                    G.FillRectangle(colorList.Current, rect);
                    PointF aninc = new PointF();
                    aninc.X = recta.X + 2 * sepw + seph2;
                    // Centers the text vertically within the row, starting below the swatch's top
                    // offset.
                    aninc.Y = rect.Y + ppxw / 2f - tpxw / 2;
                    G.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    G.DrawString(op, labelFont, textBrush, aninc);
                    r++;
                    // Fills column by column. Example: 7 labels in 3 rows put labels 0-2 in column
                    // 0, 3-5 in column 1 and 6 in column 2.
                    if (r == numRows) { y++; r = 0; }
                }
                textBrush.Dispose();
                G.Dispose();
                return legend;
            }
            finally
            {
            }
        }
    }
}
