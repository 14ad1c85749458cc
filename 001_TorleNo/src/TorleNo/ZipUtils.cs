using System.IO;
using System.IO.Compression;
using Ionic.Zip;

namespace TorleNo
{
    /// <summary>
    /// Operaciones prácticas y rutinarias para las cadenas de texto y ficheros.
    /// </summary>
    public class ZipUtils
    {

        /// <summary>
        /// Descomprime un fichero .zip
        /// Para superar el límite de 4 GB es preferible usar esta opción: Don't use .NET Framework ZipFile Class!! 
        /// Use DOTNETZIP library which is a .Net 2.0 code library and tools for reading and writing zip files.You'll find ilmerged DLLs in the distribution (dotnetzip-v1.9.zip) that work for .NET 2.0 , 4 and 4.5 : Ionic.Zip.dll. It is released under the MS Public License. It's also on NuGet. You can also buy a Windows installer version from CodePlex.
        /// To compress or decompress large files using DotNetZip, you probably want to use the streaming APIs.  Also, to work around concurrency issues with ASP.NET file access policies, you probably want to use SaveSelfExtractor().
        /// </summary>
        public static void DecompressFile(string zipFilename, string outputfolder)
        {
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(zipFilename)) // .Net 4.0
            {
                // The following permits subfolders
                zip.ExtractAll(outputfolder);
            }
        }

        /// <summary>
        /// Taken from: http://stackoverflow.com/questions/7343465/compression-decompression-string-with-c-sharp?rq=1
        /// </summary>
        public static byte[] Compress(byte[] raw)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(memory,
                    CompressionMode.Compress, true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                return memory.ToArray();
            }
        }
        public static byte[] DeCompress(byte[] raw)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(new MemoryStream(raw),
                    CompressionMode.Decompress, true))
                {
                    gzip.CopyTo(memory);
                }
                return memory.ToArray();
            }
        }
    }
}
