using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.ComponentModel;

namespace RWizard
{
    public class ImageUtils
    {
        /// <summary>
        /// Resizes a JPEG returning an Image object
        /// </summary>
        public static System.Drawing.Image ResizeJpeg(int percentResize, System.Drawing.Image image)
        {
            //gets the JPEG's attributes
            int sourceWidth = image.Width;
            int sourceHeight = image.Height;

            System.Drawing.Image newImage = new System.Drawing.Bitmap((int)((float)sourceWidth * percentResize / 100f), (int)((float)sourceHeight * percentResize / 100f));
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newImage))
            {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, new System.Drawing.Rectangle(0, 0, (int)((float)sourceWidth * percentResize / 100f), (int)((float)sourceHeight * percentResize / 100f)), 0, 0, sourceWidth, sourceHeight, System.Drawing.GraphicsUnit.Pixel);
            }

            return newImage;
        }

        /// <summary>
        /// Returns the image codec with the given image format
        /// </summary>
        public static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            //Gets all the codecs
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();

            //Find the correct image codec
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Saves a JPEG with the given quality
        /// </summary>
        public static void saveJpegFile(string FileName, System.Drawing.Image image, long quality)
        {
            //Gets the jgep image Codec
            ImageCodecInfo jpgInfo = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);

            //Creates the quality parameter
            System.Drawing.Imaging.Encoder jgpEncoder = System.Drawing.Imaging.Encoder.Quality;

            EncoderParameters myEncoderParameters = new EncoderParameters(1);
            EncoderParameter myEncoderParameter = new EncoderParameter(jgpEncoder, quality);
            myEncoderParameters.Param[0] = myEncoderParameter;
            image.Save(FileName, jpgInfo, myEncoderParameters);
        }

        /// <summary>
        /// Get the dimensions of an image.
        /// </summary>
        ///<returns>Image width and height</returns>
        public static Size GetImageSize(string filename, out int width, out int height)
        {
            string fileExtention = Path.GetExtension(filename).ToLower();

            if (fileExtention == ".jpg") return GetJpegImageSize(filename, out width, out height);
            else if (fileExtention == ".bmp") return GetBmpImageSize(filename, out width, out height);
            else
            {
                width = 0;
                height = 0;
                return new Size(0, 0);
            }
        }

        /// <summary>
        /// Determine the dimensions of a bmp file.
        /// </summary>
        ///<returns>Image width and height</returns>
        public static Size GetBmpImageSize(string filename, out int width, out int height)
        {
            using (BinaryReader br = new BinaryReader(File.OpenRead(filename)))
            {
                //bytes 0-17 aren't of any concern to us
                br.ReadBytes(18);

                width = br.ReadInt32();//ReadInt32 gets bytes 18-21.
                height = br.ReadInt32();//ReadInt32 gets bytes 22-25.
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Determine the dimensions of a jpeg file.
        /// </summary>
        ///<returns>Image width and height</returns>
        public static Size GetJpegImageSize(string filename, out int width, out int height)
        {
            FileStream fs = null;
            BinaryReader binReader = null;
            byte buf, markerCode;
            ushort recLen, w, h;
            int bytesRead;
            Size ret;

            #region Method Description

            /*  Retrieving the size of a JPEG file
                by inspecting the JPEG file structure */

            /* Introdution

               The number of different image formats increases every year, but
               the eldest one - JPEG - is very popular and is widely used. This
               fact makes it actual to have information about the size of a JPEG
               image.

               This method does not load the entire image from disk to memory
               before determining its size, but rather gets the image size by
               inspecting its structure. Due to this feature, the method
               operates very quickly, since it is not necessary to receive all
               image data from a disk, which is the slowest component of most
               computers.

               Method is also based on reading binary data, so it looks a bit
               "procedural" in style, but don't be afraid and read it to the
               end, since there is nothing complex in it.


               Description of JPEG File Format

               In most modern programming systems such as Borland Delphi and
               Microsoft Visual Basic, it is possible to get information about
               image formats, including image size. This can be done using
               special API functions, or, like in Delphi, via component, which
               encapsulates actions necessary to read this information.

              On one hand, this is very convenient for programmer, since he (or
              she) can easily get the information he needs, without wasting
              time to delving into the subtleties of structure of necessary
              file format. That's what we will do for now.

              On the other hand, you will agree that it is a little strange to
              work with something (ex., image formats), without learning at
              least a little detail about its structure. And the fact that most
              popular APIs and components already implement that work for us,
              is small consolation.

              What can we do? Open a JPEG file using Notepad to see if it's
              simple, as the BMP files? Unfortunately, it will be useless
              exercise. If you open JPEG file in text mode, you will see a set
              of seemingly meaningless characters. In fact, the task of
              reading/writing JPEG files is much more difficult, then work with
              BMP. It is all about compression, which JPEG format undergoes.
              There are many sites in the Internet, where structure of JPEG
              file format is described. But if you are not interesting in
              delving into details of this format, let us briefly recount the
              facts that are needed for us to determine the image size:

              Approximate structure of JPEG file:
              - Start of Image - 2 bytes (always 0xFF, 0xD8)
              - JFIF Marker    - 18 bytes
              - Frame Marker   - variable size

              Now, some comments:
              - Usually, when you have any questions about the structure of the
                popular file format, the best place to look for answers is
                Wotsit's Format (http://www.wotsit.org). Indeed, the site
                contains the detailed description of JPEG file structure. But
                we will not do this, since we are interested in file
                information, which was created with the earliest versions of
                JPEG standard, and such features as JFIF Marker, started using
                much later. Thus we will not use any "additional" information,
                and, thus, we will be compatible with the earliest versions of
                JPEG standard.

              - JPEG specification also defines the sequence, in which sections
                must be located in the file. But, again, to make our code more
                universal, we'll try to avoid hardcoded positions of
                structures. We will read all data sequentially to safely find
                Frame Marker, which contains data with image size.
            */

            #endregion

            try
            {
                fs = File.OpenRead(filename);
                binReader = new BinaryReader(fs);
                while (true)
                {
                    // read next marker
                    buf = binReader.ReadByte();
                    if (buf != 0xFF)
                        throw new ApplicationException("Unexpected value in file " + filename);
                    // read marker code
                    buf = binReader.ReadByte();
                    markerCode = buf;

                    // Read data depending on marker code
                    switch (markerCode)
                    {
                        case 0xC0:
                        case 0xC1:
                        case 0xC2:
                        case 0xC3:
                        case 0xC5:
                        case 0xC6:
                        case 0xC7:
                        case 0xC9:
                        case 0xCA:
                        case 0xCB:
                        case 0xCD:
                        case 0xCE:
                        case 0xCF:
                            //"Start Of Frame" markers
                            recLen = ReadBEUshort(binReader);
                            binReader.ReadByte();
                            h = ReadBEUshort(binReader);
                            w = ReadBEUshort(binReader);
                            width = w;
                            height = h;
                            ret = new Size(w, h);
                            return ret;
                        case 0xD0:
                        case 0xD1:
                        case 0xD2:
                        case 0xD3:
                        case 0xD4:
                        case 0xD5:
                        case 0xD6:
                        case 0xD7:
                        case 0xD8:
                        case 0xD9:
                            // RSTn, SOI and EOI Markers, no data
                            continue;

                        case 0xFF:
                            fs.Position--; //move back one byte, perhaps an error
                            continue;
                        default:
                            // Get length and skip
                            bytesRead = ReadBEUshort(binReader);
                            fs.Position += bytesRead - 2;
                            break;
                    }
                } // while(true)
            }
            finally
            {
                if (binReader != null) binReader.Close();
                if (fs != null) fs.Close();
            }
        } // GetJpegImageSize

        // In JPEG files all data are Big Endian
        // Thus this function
        private static ushort ReadBEUshort(BinaryReader rdr)
        {
            ushort res;
            byte b;
            res = rdr.ReadByte();
            res <<= 8;
            b = rdr.ReadByte();
            res |= b;
            return res;
        }

    }
}
