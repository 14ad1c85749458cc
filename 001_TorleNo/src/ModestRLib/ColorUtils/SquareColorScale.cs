using System;
using System.Linq;
using System.Drawing;

namespace ModestRLib.ColorUtils
{
    public class SquareColorScale
    {        
        private Color[,] scale;
        private int width;
        private int height;

        private int StartHue = 260;
        private int EndHue = 0;
        private float StartBrightness = 0.6f;
        private float EndBrightness = 1.0f;
        private float StartSaturation = 0.6f;
        private float EndSaturation = 1.0f;

        private double _MinXValue = Single.MinValue;
        private double _MaxXValue = Single.MaxValue;
        private double _MinYValue = Single.MinValue;
        private double _MaxYValue = Single.MaxValue;
        public SquareColorScale(int width, int height, double MinX, double MaxX, double MinY, double MaxY)
        {
            scale = GetColorRange(StartHue, EndHue, StartBrightness, EndBrightness, StartSaturation, EndSaturation, width, height);
            this.width = width;
            this.height = height;
            MaxXValue = MaxX;
            MaxYValue = MaxY;
            MinYValue = MinY;
            MinXValue = MinX;
        }

        public Size GetScaleSize ()
        {
            return new Size((int)scale.GetLongLength(0), (int)scale.GetLongLength(1));
        }

        public double MaxYValue
        {
            get
            {
                return _MaxYValue;
            }
            set
            {
                if (value <= _MinYValue) _MaxYValue = _MinYValue + 1;
                else _MaxYValue = value;
            }
        }
        public double MinYValue
        {
            get
            {
                return _MinYValue;
            }
            set
            {
                if (value >= _MaxYValue) _MinYValue = _MaxYValue - 1;
                else _MinYValue = value;
            }
        }
        public double MaxXValue
        {
            get
            {
                return _MaxXValue;
            }
            set
            {
                if (value <= _MinXValue) _MaxXValue = _MinXValue + 1;
                else _MaxXValue = value;
            }
        }
        public double MinXValue
        {
            get
            {
                return _MinXValue;
            }
            set
            {
                if (value >= _MaxXValue) _MinXValue = _MaxXValue - 1;
                else _MinXValue = value;
            }
        }

        public Color GetColorScale(double Xvalue, double Yvalue)
        {
            int scaleXPos = 0;
            if (Xvalue > MinXValue)
            {
                scaleXPos = (int)((Xvalue - MinXValue) / (MaxXValue - MinXValue) * width);
            }
            if (scaleXPos >= width) scaleXPos = width - 1;
            if (scaleXPos < 0) scaleXPos = 0;

            int scaleYPos = 0;
            if (Yvalue > MinYValue)
            {
                scaleYPos = (int)((Yvalue - MinYValue) / (MaxYValue - MinYValue) * height);
            }
            if (scaleYPos >= height) scaleYPos = height - 1;
            if (scaleYPos < 0) scaleYPos = 0;


            return scale[scaleXPos,scaleYPos];
        }

        public static double[] GetColorFromHSB(double Hue, double Saturation, double Brightness)
        {
            int i;
            double f, hTemp;
            double r = 0, g = 0, b = 0;
            /*
			    * In this case Brightness == V. Also, when Saturation is zero, the color is a gray scale ranging from black (V=0) to white (V=1).
			    * S and V should have a range from 0 to 1. Some formulas have a range from 0 to 100, but the results will be the same.
			    */
            #region Fully saturated colors, having intensities between 0 and 255, may be described as follows:
            hTemp = Hue;
            hTemp /= 60;
            i = (int)hTemp / 1;               		//It calculates i as the integer floor (rounded down to the nearest integer value)
            f = hTemp - i;                  		//It calculates f as the fractional part of h (zero to just under one), used to modify colors when gradation is smooth (applied when color scheme is uneven).
            double x = Brightness * (1 - Saturation);		// Saturation is 0 for grayscale and is 1 for fully saturated colors, so it follows that this formula returns brightness v for grayscale; and 0 for fully saturated colors.(min intensity)
            double y = Brightness * (1 - Saturation * f);      	//If saturation is 0, then it follows that this portion of the formula returns v for grayscale and v * (1-f) for fully saturated colors.
            double z = Brightness * (1 - Saturation * (1 - f));        	//This is the opposite of y
            #endregion
            #region if ... Then (Switch) Statement is stated below:

            //if Hue = 0, the color is red; 60 yellow; 120 green; 180 cyan; 240 blue; 300 magenta; and 360 is red. 
            switch (i)
            {
                case 0:
                    r = Brightness;               //Sets Red to Full Brightness (Most Significant Byte)
                    g = z;                        //The remaining colors are then tinted by subtracting the result of z from the brightness.
                    b = x;                        //Least significant byte represents the color Blue.
                    break;
                case 1:
                    r = y;                        //Sets most significant byte (Red) to the results of subtracting modified brightness (Y) using multipliers k (Saturation) and f from     Brightness.
                    g = Brightness;
                    b = x;                        //Results in a reduction of brightness in red leaving red (and blue) tinted to zero and Blue (&Red) with the percentage of tint.
                    break;
                case 2:
                    r = x;
                    g = Brightness;               //If Green is the most significant byte, with maximum brightness, as Hue rises toward 120 degrees, 
                    b = z;                        //indicating a Green color, saturation (multiplier k) has a negative affect on Z. Since the formula is 1 - saturation * (1-f), or 1-Saturation * (1-saturation*f)..,when     f is a positive fraction, as gradient rises and Green is approached, saturation reduces f's negative affect,
                    break;                        //allowing z's output to rise toward 1 and thus affecting the brightness output of the color intensity.
                case 3:
                    r = x;
                    g = y;
                    b = Brightness;
                    break;

                case 4:
                    r = z;
                    g = x;
                    b = Brightness;
                    break;

                case 5:
                    r = Brightness;
                    g = x;
                    b = y;
                    break;

                    #endregion
            }

            double[] col = { r, g, b };
            return col;
        }


        public static Color[,] GetColorRange(int StartHue, int EndHue, float StartBrightness, float EndBrightness, float StartSaturation, float EndSaturation,
            int nXColors, int nYColors)
        {
            Color[,] scale = new Color[nXColors,nYColors];
            double incH = (double)(EndHue - StartHue) / (double)(nYColors - 1);
            double Hue = StartHue;
            double incB = (double)(EndBrightness - StartBrightness) / (double)(nXColors - 1);
            double incS = (double)(EndSaturation - StartSaturation) / (double)(nXColors - 1);
            double inc = 100d / (float)nYColors;
            for (int i = 0; i < nYColors; i++)
            {
                double Brightness = StartBrightness;
                double Saturation = StartSaturation;
                double alpha = 155;
                for (int j = 0; j < nXColors; j++)
                {
                    var xcol = GetColorFromHSB(Hue, Saturation, Brightness);
                    alpha = Math.Min(alpha + inc, 255);
                    scale[j, i] = Color.FromArgb((int)alpha, (int)(xcol[0] * 255), (int)(xcol[1] * 255), (int)(xcol[2] * 255));
                    Brightness += incB;
                    Saturation += incS;
                }
                Hue += incH;
            }
            return scale;
        }

        public void PaintColorScale(Bitmap Bm)
        {

            System.Drawing.GraphicsUnit unit = System.Drawing.GraphicsUnit.Pixel;
            PaintColorScale(Bm, Bm.GetBounds(ref unit));
        }

        public void PaintColorScale(Bitmap Bm, RectangleF bounds)
        {

            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(Bm);
            float columnHeight = bounds.Height / (float)height;
            float left = bounds.Left;
            float columnWidth = bounds.Width / (float)width;

            for (int i = 0; i < width; i++)
            {
                float y = bounds.Bottom;
                for (int j = 0; j < height; j++)
                {
                    Brush b = new SolidBrush(scale[i, j]);
                    y -= columnHeight;
                    g.FillRectangle(b, left, y, columnWidth, columnHeight);
                }
                left += columnWidth;
            }
        }
    }
}
