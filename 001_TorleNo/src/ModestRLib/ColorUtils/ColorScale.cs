/*
 * Maps numeric values onto a fixed 260-entry palette, either a hue sweep or a gray ramp, and
 * paints that palette as a vertical bar with optional labels. The constructor builds the palette
 * once. MinValue and MaxValue bound the data, and MinLimitToShow and MaxLimitToShow form a
 * narrower window inside those bounds, which GetColorScale and the label painting use. Painting
 * fills in an unset decimal count and font on first use, through CalculateDefaultDecimals and
 * CalculateDefaultFont, and both store their results in fields. AddColorScaleToImage sizes a bar
 * from the image and its label widths, paints it, and places it to the right of the image on a new
 * bitmap.
 */
using System;
using System.Drawing;
using Xurxo;
using ModestRCustomControls;

namespace ModestRLib.ColorUtils
{
    public class ColorScale
    {
        /// <summary>
        /// Chooses how the constructor fills the palette: HeatScale sweeps hue from StartHue to
        /// EndHue, and GrayScale ramps from near black to near white.
        /// </summary>
        public enum Style
        {
            HeatScale,
            GrayScale
        }

        /// <summary>
        /// Holds StartHue (260) colors. GetColorScale indexes it, and painting draws it from the
        /// bottom of the bar to the top, so entry 0 sits at the bottom.
        /// </summary>
        private Color[] scale;
        private Style scaleStyle;

        /// <summary>
        /// With no range given, the bounds and the display window span the whole float range.
        /// </summary>
        public ColorScale(Style scaleStyle) : this(Single.MinValue, Single.MaxValue, scaleStyle) { }
        /// <summary>
        /// Field initializers run before this body, so StartHue and the brightness and saturation
        /// fields already hold their values when the palette is built.
        /// </summary>
        public ColorScale(float min, float max, Style scaleStyle)
        {
            this.scaleStyle = scaleStyle;
            switch (scaleStyle)
            {
                case Style.HeatScale:
                    // The palette length is StartHue, so GetColorScale can scale positions by
                    // StartHue and stay within the array.
                    scale = GetColorRange(StartHue, EndHue, StartBrightness, EndBrightness, StartSaturation, EndSaturation, StartHue, false); break;
                case Style.GrayScale:
                    scale = GetGrayRange(StartHue); break;
            }
            // Writes the fields directly, bypassing the setters' ordering checks, so min is not
            // forced below max here.
            _MinValue = min;_MinLimitValue=min;
            _MaxValue = max;_MaxLimitValue=max;
        }
        /// <summary>
        /// When set, intermediate labels are truncated to integers, their count is capped to the
        /// integers between the limits, and the default decimal count becomes 0.
        /// </summary>
        public bool ForceInt = false;
        private float _MinValue = Single.MinValue;
        public float MaxValue
        {
            get
            {
                return _MaxValue;
            }
            set
            {
                // A value at or below the minimum is replaced by min + 1, and the display limit is
                // then left unchanged. Any other value also resets MaxLimitToShow to the new
                // maximum.
                if (value <= _MinValue) _MaxValue = _MinValue + 1;
                else
                {
                    _MaxValue = value;
                    _MaxLimitValue = _MaxValue;
                }
            }
        }
        public float MinValue
        {
            get
            {
                return _MinValue;
            }
            set
            {
                // Mirrors MaxValue: a value at or above the maximum becomes max - 1, and only an
                // accepted value resets MinLimitToShow.
                if (value >= _MaxValue) _MinValue = _MaxValue - 1;
                else
                {
                    _MinValue = value;
                    _MinLimitValue = _MinValue;
                }
            }
        }
        private float _MaxValue = Single.MaxValue;
        private float _MinLimitValue = Single.MinValue;
        private float _MaxLimitValue = Single.MaxValue;

        private bool _showLabels = true;
        private bool _showMinMaxLabel = false;
        private int StartHue = 260;
        private int EndHue = 0;
        private float StartBrightness = 0.8f;
        private float EndBrightness = 1.0f;
        private float StartSaturation = 1.0f;
        private float EndSaturation = 1.0f;

        public float MaxLimitToShow
        {
            get
            {
                return _MaxLimitValue;
            }
            set
            {
                // Keeps the window at least 1 wide and never above MaxValue. Example: with
                // MinLimitToShow 10 and MaxValue 100, setting 5 stores 11 and setting 150 stores
                // 100.
                if (value <= _MinLimitValue) _MaxLimitValue = _MinLimitValue + 1;
                else _MaxLimitValue = value;
                if (_MaxLimitValue > _MaxValue) _MaxLimitValue = _MaxValue;
            }
        }
        public float MinLimitToShow
        {
            get
            {
                return _MinLimitValue;
            }
            set
            {
                // Keeps the window at least 1 wide and never below MinValue.
                if (value >= _MaxLimitValue) _MinLimitValue = _MaxLimitValue - 1;
                else _MinLimitValue = value;
                if (_MinLimitValue < _MinValue) _MinLimitValue = _MinValue;
            }
        }

        /// <summary>
        /// Includes the min and max labels, so painting draws this count minus 2 labels between
        /// them.
        /// </summary>
        private int numLabelsToShow = 2;
        private Font scaleFont = null;
        /// <summary>
        /// -1 means "not chosen yet". The painting paths then call CalculateDefaultDecimals. The
        /// setter clamps any explicit value to 0..10.
        /// </summary>
        private int numDecimals = -1;

        public int NumLabelsToShow
        {
            get
            {
                return numLabelsToShow;
            }
            set
            {
                numLabelsToShow = value;
            }
        }

        public int NumDecimalsToShow
        {
            get
            {
                return numDecimals;
            }
            set
            {
                numDecimals = value;
                if (numDecimals < 0) numDecimals = 0;
                if (numDecimals > 10) numDecimals = 10;
            }
        }

        private string NumberMask
        {
            get
            {
                // Builds a format such as "0.000" for 3 decimals. The setter's cap of 10 keeps the
                // Substring within the 21 zeros, and 0 or the unset -1 gives "0".
                if (numDecimals > 0) return "0." + "000000000000000000000".Substring(0, numDecimals);
                else return "0";
            }
        }
        public Font ScaleFont
        {
            get
            {
                // Creates a default font on first read and keeps it. Painting instead looks at the
                // field, so an unread null still triggers auto-sizing.
                if (scaleFont == null) scaleFont = new Font("Arial", 10, FontStyle.Regular);
                return scaleFont;
            }
            set
            {
                scaleFont = value;
            }
        }

        public float ScaleFontSize
        {
            get
            {
                if (scaleFont == null) return 0;
                else return scaleFont.Size;
            }
            set
            {
                // Replaces the font with one that keeps only the family and the new size.
                if (scaleFont == null) scaleFont = new Font("Arial", value, FontStyle.Regular);
                else scaleFont = new Font(scaleFont.FontFamily, value);
            }
        }

        public ColorScale.Style ColorStyle
        {
            get
            {
                return scaleStyle;
            }
        }

        public bool ShowNumericScale
        {
            get
            {
                return _showLabels;
            }
            // The two label modes exclude each other. Turning one on clears the other, and turning
            // both off paints a bare bar.
            set
            {
                _showLabels = value;
                if (value) _showMinMaxLabel = false;
            }
        }
        public bool ShowMinMaxLabels
        {
            get
            {
                return _showMinMaxLabel;
            }
            set
            {
                _showMinMaxLabel = value;
                if (value) _showLabels = false;
            }
        }
        public Color GetColorScale(float value)
        {
            // Values outside the display window get Color.Empty, not a clamped end color.
            if (value>MaxLimitToShow ||value<MinLimitToShow)
            {
                return Color.Empty;
            }
            else
            {
                int scalePos = 0;
                if(value>MinLimitToShow)
                {
                    // Linear position in the palette. Example: a window of 0..100 and a value of
                    // 50 gives 0.5 * 260 = 130. A value equal to the max gives 260, which the next
                    // line clamps to 259.
                    scalePos=(int)((value-MinLimitToShow)/(MaxLimitToShow-MinLimitToShow)*StartHue);
                }
                if (scalePos >= StartHue) scalePos = StartHue-1;
                if (scalePos < 0) scalePos = 0;

                return scale[scalePos];
            }
        }

        /// <summary>
        /// Draws the bar in the left third of the image and numeric labels just right of it: the
        /// min at the bottom, the max at the top, and evenly spaced values between them.
        /// </summary>
        private void PaintColorScaleWithLabels(System.Drawing.Image pictureBoxScale)
        {
            System.Drawing.SizeF stringSize = new SizeF(0, 0);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(pictureBoxScale);
            // Both defaults must be settled before measuring and formatting: the decimal count
            // feeds NumberMask, and CalculateDefaultFont assigns scaleFont.
            if (numDecimals < 0) CalculateDefaultDecimals();
            if (scaleFont == null) stringSize = CalculateDefaultFont(pictureBoxScale);
            else stringSize = g.MeasureString("0", scaleFont);

            int numLabels = NumLabelsToShow - 2;
            int startValuePos = pictureBoxScale.Width / 3;
            int labelsPos = pictureBoxScale.Width * 2 / 3;
            int margin = (int)stringSize.Height * 4;

            // Number of palette bands (260). Each band is Height/260 tall, drawn from the bottom
            // up.
            float numValues = Math.Abs(EndHue - StartHue);
            float y = pictureBoxScale.Height;
            float scaleHeight = pictureBoxScale.Height / (numValues);
            for (int i = 0; i < numValues; i++)
            {
                Brush b = new SolidBrush(scale[i]);
                y -= scaleHeight;
                g.FillRectangle(b, 0, y, startValuePos, scaleHeight);
            }
            Brush brush = new SolidBrush(Color.Black);
            float val;
            val = (float)Math.Round(MinLimitToShow, numDecimals);
            g.DrawString(val.ToString(NumberMask), scaleFont, brush, new PointF(startValuePos + 1, pictureBoxScale.Height - stringSize.Height));
            val = (float)Math.Round(MaxLimitToShow, numDecimals);
            g.DrawString(val.ToString(NumberMask), scaleFont, brush, new PointF(startValuePos + 1, 0));
            if (ForceInt)
            {
                // Caps the intermediate labels to the integers strictly inside the window.
                // Example: limits 0 and 3 allow at most 2 labels.
                if (numLabels > MaxLimitToShow - MinLimitToShow - 1)
                {
                    numLabels = (int)(MaxLimitToShow - MinLimitToShow - 1);
                }
            }
            if (ForceInt)
            {
                // Reused from here on as pixels per unit of value, to turn label values into y
                // positions.
                scaleHeight = pictureBoxScale.Height / (MaxLimitToShow - MinLimitToShow);
                for (int i = 0; i < numLabels; i++)
                {
                    // Splits the window into numLabels + 1 equal steps. Example: limits 0..100
                    // with NumLabelsToShow 5 gives 3 labels at 25, 50 and 75.
                    int value = (int)(MinLimitToShow + (MaxLimitToShow - MinLimitToShow) / (numLabels + 1) * (i + 1));
                    y = pictureBoxScale.Height - scaleHeight * (value - MinLimitToShow);
                    // Moves the text up by half its height so it is centered on the value's
                    // position.
                    y -= stringSize.Height / 2;
                    g.DrawString(value.ToString(NumberMask), scaleFont, brush, new PointF(startValuePos + 1, y));
                }
            }
            else
            {
                scaleHeight = pictureBoxScale.Height / (MaxLimitToShow - MinLimitToShow);
                for (int i = 0; i < numLabels; i++)
                {
                    float value = (float)(MinLimitToShow + (MaxLimitToShow - MinLimitToShow) / (numLabels + 1) * (i + 1));
                    y = pictureBoxScale.Height - scaleHeight * (value - MinLimitToShow);
                    y -= stringSize.Height / 2;
                    val = (float)Math.Round(value, numDecimals);
                    g.DrawString(val.ToString(NumberMask), scaleFont, brush, new PointF(startValuePos + 1, y));

                }

            }

        }
        /// <summary>
        /// Uses the numeric-label layout when it is on. Otherwise it draws the bar in the middle
        /// third of the image, with or without Max/Min captions.
        /// </summary>
        public void PaintColorScale(System.Drawing.Image pictureBoxScale)
        {
            if (_showLabels)
            {
                PaintColorScaleWithLabels(pictureBoxScale);
            }
            else
            {
                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(pictureBoxScale);

                int scaleHeight = pictureBoxScale.Height;
                float segmentHeight = 0;
                if (_showMinMaxLabel)
                {
                    System.Drawing.SizeF stringSize = new SizeF(0, 0);
                    if (scaleFont == null)
                    {
                        stringSize = CalculateDefaultFont(pictureBoxScale);
                    }
                    else
                    {
                        stringSize = g.MeasureString("Max", scaleFont);
                    }
                    segmentHeight = stringSize.Height;
                    // Reserves about two text heights, so "Max" fits above the bar and "Min" below
                    // it. Example: height 500 with text height 20 leaves a bar 458 tall, spanning
                    // y 20 to 478.
                    scaleHeight -= (int)(segmentHeight * 2.1f);
                    g.DrawString("Max", scaleFont, new SolidBrush(Color.Black), pictureBoxScale.Width / 3, 0);
                    g.DrawString("Min", scaleFont, new SolidBrush(Color.Black), pictureBoxScale.Width / 3, scaleHeight + segmentHeight);
                }

                int startValuePos = pictureBoxScale.Width / 3;
                float numValues = Math.Abs(EndHue - StartHue);
                // Starts at the bar's bottom edge and moves up one band per palette entry. With no
                // captions, segmentHeight is 0 and the bar fills the whole height.
                float y = scaleHeight + segmentHeight;
                float incremY = scaleHeight / numValues;
                for (int i = 0; i < numValues; i++)
                {
                    Brush b = new SolidBrush(scale[i]);
                    y -= incremY;
                    g.FillRectangle(b, startValuePos, y, startValuePos, incremY);
                }
            }


        }

        /// <summary>
        /// Replaces scaleFont with Arial 20 and shrinks it one point at a time until the widest
        /// text fits, stopping at size 1. It returns the last measured text size, or a zero size
        /// when no label mode is on.
        /// </summary>
        private System.Drawing.SizeF CalculateDefaultFont(System.Drawing.Image pictureBoxScale)
        {
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(pictureBoxScale);
            System.Drawing.SizeF stringSize = new SizeF(0, 0);

            scaleFont = new Font("Arial", 20, FontStyle.Regular);
            if (_showMinMaxLabel)
            {
                do
                {
                    stringSize = g.MeasureString("Max", scaleFont);
                    // In Max/Min mode, the word must fit within half the image width.
                    if (stringSize.Width > pictureBoxScale.Width / 2)
                    {
                        scaleFont = new Font(scaleFont.FontFamily, scaleFont.Size - 1);
                    }
                } while (stringSize.Width > pictureBoxScale.Width / 2 && scaleFont.Size > 1);
                return stringSize;
            }
            else if (_showLabels)
            {
                int numLabels = NumLabelsToShow;
                int startValuePos = pictureBoxScale.Width / 3;
                int labelsPos = pictureBoxScale.Width * 2 / 3;
                // Picks the label with the most formatted characters among the min, the max and
                // the intermediate values, since that one needs the most room.
                float longestDigit = MinLimitToShow.ToString(NumberMask).Length > MaxLimitToShow.ToString(NumberMask).Length ? MinLimitToShow : MaxLimitToShow;
                numLabels -= 2;
                for (int i = 0; i < numLabels; i++)
                {
                    float value = (float)(MinLimitToShow + (MaxLimitToShow - MinLimitToShow) / (numLabels + 1) * (i + 1));
                    if (ForceInt) value = (int)value;
                    if (value.ToString(NumberMask).Length > longestDigit.ToString(NumberMask).Length) longestDigit = value;
                }

                

                do
                {
                    stringSize = g.MeasureString(longestDigit.ToString(NumberMask), scaleFont);
                    // In numeric mode, the longest label plus 5 pixels must fit within two thirds
                    // of the image width.
                    if (stringSize.Width + 5 > labelsPos)
                    {
                        scaleFont = new Font(scaleFont.FontFamily, scaleFont.Size - 1);
                    }
                } while (stringSize.Width + 5 > labelsPos && scaleFont.Size > 1);
                return stringSize;
            }
            else
            {
                return stringSize;
            }
            
        }

        /// <summary>
        /// Sets numDecimals when none was chosen: 0 for integer labels, otherwise a count based on
        /// how wide the window is.
        /// </summary>
        private void CalculateDefaultDecimals()
        {
            if (ForceInt)
            {
                numDecimals = 0;
            }
            else
            {
                numDecimals = 0;
                int val = (int)(MaxLimitToShow - MinLimitToShow);
                // For windows wider than 10, wider ranges get fewer decimals. Example: a range of
                // 250 has 3 digits and gets 2 decimals, while a range of 100000 gets 0.
                if (val > 10)
                {
                    numDecimals = 5 - val.ToString().Length;
                    numDecimals = Math.Max(0, numDecimals);
                }
                else
                {
                    for (int i = 0; i < NumLabelsToShow; i++)
                    {
                        // Divides the window into NumLabelsToShow + 1 steps and counts the
                        // characters of each value's fractional part. Example: a window of 0..2
                        // with 3 labels gives 0.5, 1 and 1.5. "0.5" gives 3 - 1 = 2 and "0" gives
                        // 0, so the result is 2.
                        float value = (float)(MinLimitToShow + (MaxLimitToShow - MinLimitToShow) / (NumLabelsToShow + 1) * (i + 1));
                        value -= (int)value;

                        int numDecimalsVal = value.ToString().Length - 1;
                        numDecimals = Math.Max(numDecimalsVal, numDecimals);
                    }
                    // Caps the count at 5.
                    numDecimals = Math.Min(5, numDecimals);
                }
            }
        }
        /// <summary>
        /// Returns the pixel width the bar image needs: 1.65 times the widest label ("Max" in
        /// caption mode), rounded up, or 0 with no labels. Example: a label 40 wide gives 20 + 46 =
        /// 66.
        /// </summary>
        private int CalculateMaxScaleSize(System.Drawing.Image pictureBoxScale)
        {
            System.Drawing.SizeF stringSize = new SizeF(0, 0);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(pictureBoxScale);
            if (numDecimals < 0) CalculateDefaultDecimals();
            if (scaleFont == null) stringSize = CalculateDefaultFont(pictureBoxScale);
            if (_showLabels)
            {
                int numLabels = NumLabelsToShow;
                float longestDigit = MinLimitToShow.ToString(NumberMask).Length > MaxLimitToShow.ToString(NumberMask).Length ? MinLimitToShow : MaxLimitToShow;
                numLabels -= 2;
                for (int i = 0; i < numLabels; i++)
                {
                    float value = (float)(MinLimitToShow + (MaxLimitToShow - MinLimitToShow) / (numLabels + 1) * (i + 1));
                    if (ForceInt) value = (int)value;
                    if (value.ToString(NumberMask).Length > longestDigit.ToString(NumberMask).Length) longestDigit = value;
                }

                stringSize = g.MeasureString(longestDigit.ToString(NumberMask), scaleFont);
                float colorBarWidth = (stringSize.Width) / 2f;
                return (int)Math.Ceiling(colorBarWidth + stringSize.Width * 1.15);
            }
            else if (_showMinMaxLabel)
            {
                stringSize = g.MeasureString("Max".ToString(), scaleFont);
                float colorBarWidth = (stringSize.Width) / 2f;
                return (int)Math.Ceiling(colorBarWidth + stringSize.Width * 1.15);
                
            }
            else return 0;
        }

        private int CalculateScaleWidthForImage(System.Drawing.Image mapImage)
        {            
            return CalculateMaxScaleSize(mapImage);
        }
        /// <summary>
        /// Scales the font by the image width relative to the primary screen's working-area width.
        /// Example: an image 960 wide on a 1920-wide area turns 20 pt into 10 pt. Only a null font
        /// is stored in the field; the rescaled font is just returned.
        /// </summary>
        private Font RescaleFontToImage(System.Drawing.Image mapImage)
        {
            if (scaleFont == null)
            {
                // Default: "Arial 20"
                scaleFont = new Font("Arial", 20, FontStyle.Regular);
            }

            // Rescale font. Scale factor = width of image / width of the screen's working area.
            double scaleFactor = ((double)mapImage.Width) / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
            float size = (float)(double)((double)scaleFont.Size * scaleFactor);
            return new Font(scaleFont.FontFamily, size);
        }
        /// <summary>
        /// Temporarily swaps in a font scaled to the image, paints the bar, and returns a new
        /// bitmap with the bar on the right. An existing font is restored afterwards, but if none
        /// was set the rescaled one stays. NumLabelsToShow keeps the passed count.
        /// </summary>
        public Image AddColorScaleToImage(Image mapImage, int numLabels)
        {
            if (mapImage == null) return null;

            Font defaultFont = null;
            if (scaleFont != null)
            {
                defaultFont = (Font) scaleFont.Clone();
            }
            scaleFont = RescaleFontToImage(mapImage);
            try
            {
                // Size for the scale's image (make sure it's not empty)
                System.Drawing.Image colorScale;
                // The margin is 0.5% of the height, or 2 when that truncates to 0. Example: height
                // 1000 gives 5, and height 100 gives 2.
                int vMargin = (int)(mapImage.Height * 0.005);
                if (vMargin == 0) vMargin = 2;
                // Measures with the rescaled font, which is already in scaleFont. The margin is
                // added to the width and taken twice from the height.
                int scaleWidth = CalculateScaleWidthForImage(mapImage) + vMargin;
                int scaleHeight = mapImage.Height - vMargin * 2;


                // Draw color scale on separate image
                colorScale = new System.Drawing.Bitmap(scaleWidth, scaleHeight);
                NumLabelsToShow = numLabels;
                PaintColorScale(colorScale);

                // Draw map image and color scale on new image
                var finalImage = new System.Drawing.Bitmap(mapImage.Width + colorScale.Width + 10, mapImage.Height);
                var gr = System.Drawing.Graphics.FromImage(finalImage);
                gr.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.White), 0, 0, finalImage.Width, finalImage.Height);
                gr.DrawImage(mapImage, 0, 0, mapImage.Width, mapImage.Height);
                gr.DrawImage(colorScale, mapImage.Width + 5, vMargin, colorScale.Width, colorScale.Height);
                gr.Dispose();
                colorScale.Dispose();

                return finalImage;
            }
            finally
            {
                // Runs whether or not painting throws, so the caller's own font survives a
                // failure.
                if (defaultFont != null) scaleFont = defaultFont;
            }
        }
        /// <summary>
        /// Builds a throwaway heat scale over 0..1000 with default decimals and font. A numLabels
        /// of 0 picks Max/Min captions; any other count picks numeric labels. The bar width is a
        /// fraction of the map width, so 800 pixels at the default 5% gives 40.
        /// </summary>
        public static Image AddColorScaleToImage2(Image mapImage, int numLabels = 0, double scaleWidthPercent = 0.05)
        {
            if (mapImage == null) return null;

            ColorScale cs = new ColorScale(0, 1000, Style.HeatScale);
            if (numLabels == 0) cs.ShowMinMaxLabels = true;
            else cs.ShowNumericScale = true;

            // Size for the scale's image (make sure it's not empty)
            System.Drawing.Image colorScale;
            int vMargin = (int)(mapImage.Height * 0.005);
            if (vMargin == 0) vMargin = 2;            
            int scaleWidth = (int)(mapImage.Width * scaleWidthPercent);
            int scaleHeight = mapImage.Height - vMargin * 2;


            // Draw color scale on separate image
            colorScale = new System.Drawing.Bitmap(scaleWidth, scaleHeight);
            cs.NumLabelsToShow = numLabels;
            cs.PaintColorScale(colorScale);

            // Draw map image and color scale on new image
            var finalImage = new System.Drawing.Bitmap(mapImage.Width + colorScale.Width + 10, mapImage.Height);
            var gr = System.Drawing.Graphics.FromImage(finalImage);
            gr.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.White), 0, 0, finalImage.Width, finalImage.Height);
            gr.DrawImage(mapImage, 0, 0, mapImage.Width, mapImage.Height);
            gr.DrawImage(colorScale, mapImage.Width + 5, vMargin, colorScale.Width, colorScale.Height);

            return finalImage;
        }


        /// <summary>
        /// Interpolates hue, brightness and saturation linearly from start to end across nColors.
        /// Dividing by nColors - 1 makes both ends land exactly. Example: the heat scale takes 260
        /// steps of about -1.004 in hue, from 260 to 0, while brightness rises from 0.8 to 1.0.
        /// </summary>
        public static Color[] GetColorRange(int StartHue, int EndHue, float StartBrightness, float EndBrightness, float StartSaturation, float EndSaturation,
            int nColors, bool UseRanges)
        {
            Color[] scale = new Color[nColors];
            float incH = (float)(EndHue- StartHue) / (float)(nColors - 1);
            float Hue = StartHue;
            float incB = (EndBrightness - StartBrightness) / (nColors - 1);
            float Brightness = StartBrightness;
            float incS = (EndSaturation - StartSaturation) / (nColors - 1);
            float Saturation = StartSaturation;

            for (int j = 0; j < nColors; j++)
            {
                var xcol = JColor.ColorFromHSB(Hue, Saturation, Brightness);
                // The components from JColor.ColorFromHSB are multiplied by 255 and truncated.
                scale[j] = Color.FromArgb((int)(xcol.Red * 255), (int)(xcol.Green * 255), (int)(xcol.Blue * 255));
                Brightness += incB;
                Saturation += incS;
                Hue += incH;
            }
            return scale;
        }
        public static Color[] GetGrayRange(int nColors)
        {
            Color[] scale = new Color[nColors];
            for (int j = 0; j < nColors; j++)
            {
                // A gray ramp from dark to light. Example: with 260 entries, j = 0 gives 1, j =
                // 130 gives 128, and j = 259 gives 253. The Min keeps the value at or below 254.
                int Brightness = (int)Math.Min(254,(1+((double)j / (double)nColors) * 254));
                scale[j] = Color.FromArgb(Brightness,Brightness, Brightness);
            }
            return scale;
        }

        /// <summary>
        /// Converts hue (0..360), saturation and lightness (0..1) plus alpha to a Color, and throws
        /// ArgumentOutOfRangeException for any input out of range.
        /// </summary>
        public static Color ColorFromAhsb(int a, float h, float s, float b)
        {
        
            if ((0 > a) || (255 < a))
            {
                throw new ArgumentOutOfRangeException("a", a,
                    "Properties.Resources.InvalidAlpha");
            }
            if ((0f > h) || (360f < h))
            {
                throw new ArgumentOutOfRangeException("h", h,
                    "Properties.Resources.InvalidHue");
            }
            if ((0f > s) || (1f < s))
            {
                throw new ArgumentOutOfRangeException("s", s,
                    "Properties.Resources.InvalidSaturation");
            }
            if ((0f > b) || (1f < b))
            {
                throw new ArgumentOutOfRangeException("b", b,
                    "Properties.Resources.InvalidBrightness");
            }

            // Zero saturation means gray at the given lightness, and hue is ignored.
            if (0f == s)
            {
                return Color.FromArgb(a, Convert.ToInt32(b * 255),
                  Convert.ToInt32(b * 255), Convert.ToInt32(b * 255));
            }

            float fMax, fMid, fMin;
            int iSextant, iMax, iMid, iMin;

            // fMax and fMin are the strongest and weakest channel levels. Example: b = 0.5 and s =
            // 1 give 1 and 0.
            if (0.5 < b)
            {
                fMax = b - (b * s) + s;
                fMin = b + (b * s) - s;
            }
            else
            {
                fMax = b + (b * s);
                fMin = b - (b * s);
            }

            // Each 60-degree sextant fixes which channel is strongest, middle and weakest. Hues of
            // 300 and up wrap to negative values so the interpolation below stays continuous
            // through red.
            iSextant = (int)Math.Floor(h / 60f);
            if (300f <= h)
            {
                h -= 360f;
            }
            h /= 60f;
            // Turns h into an offset within the current pair of sextants. Example: h = 90 is
            // sextant 1, giving 1.5 - 2 = -0.5. The odd branch then makes fMid = 0 + 0.5 * 1 =
            // 0.5, and case 1 returns (128, 255, 0).
            h -= 2f * (float)Math.Floor(((iSextant + 1f) % 6f) / 2f);
            if (0 == iSextant % 2)
            {
                fMid = h * (fMax - fMin) + fMin;
            }
            else
            {
                fMid = fMin - h * (fMax - fMin);
            }

            iMax = Convert.ToInt32(fMax * 255);
            iMid = Convert.ToInt32(fMid * 255);
            iMin = Convert.ToInt32(fMin * 255);

            switch (iSextant)
            {
                case 1:
                    return Color.FromArgb(a, iMid, iMax, iMin);
                case 2:
                    return Color.FromArgb(a, iMin, iMax, iMid);
                case 3:
                    return Color.FromArgb(a, iMin, iMid, iMax);
                case 4:
                    return Color.FromArgb(a, iMid, iMin, iMax);
                case 5:
                    return Color.FromArgb(a, iMax, iMin, iMid);
                // Covers sextant 0 and h = 360, which is sextant 6. There h wraps to 0, fMid
                // equals fMin, and the result is pure red at that lightness.
                default:
                    return Color.FromArgb(a, iMax, iMid, iMin);
            }
        }

        public static ColorScale.Style ComboSelectionToStyle(ComboColorScaleSelector.Style s)
        {
            switch(s)
            {
                case ComboColorScaleSelector.Style.GreyScale:
                    return ColorScale.Style.GrayScale;
                case ComboColorScaleSelector.Style.HeatScale:
                    return ColorScale.Style.HeatScale;
            }
            // Any selector value not matched above falls back to HeatScale.
            return ColorScale.Style.HeatScale;
        }

    }
}
