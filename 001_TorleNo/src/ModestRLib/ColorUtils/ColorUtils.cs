using System;
using System.Drawing;

namespace ModestRLib.ColorUtils{
    public class ColorUtils
    {


        public static Double ColorToGrayScale(Color c)
        {
            Double ret = (0.11 * c.B + 0.59 * c.G + 0.30 * c.R);
            return ret;
        }

        public static Double CompararLuminosidad(Color c1, Color c2)
        {
            Double ret = (ColorToGrayScale(c1) - ColorToGrayScale(c2)) * 100 / 256;
            return ret;
        }


        /// <summary>
        /// Converts transparency percent to alpha int value
        /// </summary>
        /// <param name="transparencyPercent"> 0 to 100, where 0 is opaque and 100 is totally transparent </param>
        /// <returns></returns>
        public static int GetAlphaTransparencyFromPercent(int transparencyPercent)
        {
            return GetAlphaTransparencyFromPercent(System.Convert.ToDouble(transparencyPercent));
        }

        /// <summary>
        /// Converts transparency percent to alpha int value
        /// </summary>
        /// <param name="transparencyPercent"> 0 to 100, where 0 is opaque and 100 is totally transparent </param>
        /// <returns></returns>
        public static int GetAlphaTransparencyFromPercent(decimal transparencyPercent)
        {
            return GetAlphaTransparencyFromPercent((double)transparencyPercent);
        }

        /// <summary>
        /// Converts transparency percent to alpha int value
        /// </summary>
        /// <param name="transparencyPercent"> 0 to 100, where 0 is opaque and 100 is totally transparent  </param>
        /// <returns></returns>
        public static int GetAlphaTransparencyFromPercent(double transparencyPercent)
        {
            int alpha = 100 - (int)transparencyPercent;
            alpha = (int)(255f * alpha / 100f);
            if (alpha > 255)
                alpha = 255;
            if (alpha < 0)
                alpha = 0;
            return alpha;
        }

        public static int GetPercentTransparencyFromAlpha(Color c)
        {
            return GetPercentTransparencyFromAlpha(System.Convert.ToDouble(c.A));
        }

        public static int GetPercentTransparencyFromAlpha(double transparencyAlpha)
        {
            if (transparencyAlpha >= 255)
                return 0;
            else if (transparencyAlpha <= 0)
                return 100;
            else
                return (int)Math.Round(100 * (255 - transparencyAlpha) / 255, 0);
        }

        public static bool EqualColors(Color color1, Color color2)
        {
            if (color1.A != color2.A)
                return false;
            if (color1.R != color2.R)
                return false;
            if (color1.B != color2.B)
                return false;
            if (color1.G != color2.G)
                return false;
            return true;
        }

        public static string ToHexString(System.Drawing.Color c, bool includeAlpha = true)
        {
            string s = string.Empty;
            try
            {
                string alfa = "";
                if (includeAlpha)
                    alfa = c.A.ToString("X2");
                s = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2") + alfa;
            }
            catch
            {
            }
            return s;
        }

        public static System.Drawing.Color FromHexString(string HexColor, bool includeAlpha = true)
        {
            HexColor = HexColor.Trim(new char[] { '#' });
            int red = System.Convert.ToInt32(HexColor.Substring(0, 2), 16);
            int green = System.Convert.ToInt32(HexColor.Substring(2, 2), 16);
            int blue = System.Convert.ToInt32(HexColor.Substring(4, 2), 16);
            int alpha = 255;
            if (includeAlpha && HexColor.Length >= 8)
                alpha = System.Convert.ToInt32(HexColor.Substring(6, 2), 16);
            return Color.FromArgb(alpha, red, green, blue);
        }

        public static System.Drawing.Color CambiarTransparenciaColor(System.Drawing.Color a, int nuevoAlpha)
        {
            return System.Drawing.Color.FromArgb(nuevoAlpha, a.R, a.G, a.B); ;
        }

        /// <summary>
        /// Returns sum of the differences of each color channel
        /// </summary>
        /// <param name="a">Color</param>
        /// <param name="b">Color</param>
        /// <param name="useAlpha">required if alfa channel was included in the differences </param>
        /// <returns></returns>
        public static int TotalDifference(Color a, Color b, bool useAlpha = false)
        {
            return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) + ((useAlpha) ? Math.Abs(a.A - b.A) : 0);
        }

    }

}
