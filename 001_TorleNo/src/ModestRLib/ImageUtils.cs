using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace ModestRLib
{
    /// <summary>
    /// Bitmap helpers of the legends, reports and map pictures.
    /// </summary>
    public static class ImageUtils
    {
        /// <summary>New 32-bit bitmap of the given size filled with white.</summary>
        public static Bitmap CreateWhiteBitmap(int width, int height)
        {
            Bitmap bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.Clear(Color.White);
            return bmp;
        }

        /// <summary>Saves the image as JPEG with the given quality (0-100).</summary>
        public static void saveJpegFile(string file, Image image, long quality)
        {
            ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (jpegCodec == null)
            {
                image.Save(file, ImageFormat.Jpeg);
                return;
            }
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Math.Max(0L, Math.Min(100L, quality)));
                image.Save(file, jpegCodec, parameters);
            }
        }
    }
}
