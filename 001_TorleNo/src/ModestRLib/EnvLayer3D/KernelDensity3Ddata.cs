/*
 * Holds per-layer 3D kernel density results and serializes part of them into a compressed byte
 * array for saving. Pack3DKernelSummary writes the polar maximum, then each of the bitmap, matrix
 * and id dictionaries as a count followed by values in ascending key order. It then writes the z
 * meaning from the matrix given to the constructor, plus one label per id when that meaning is
 * DateTime. Templates, hulls, AddedLayersHull and Name are not packed.
 */
using ModestRLib.Geometry;
using TorleNo;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ModestRLib.EnvLayer3D
{
    public class KernelDensity3Ddata
    {

        public Dictionary<int, double> Layerids = new Dictionary<int, double>();

        // 3D poler density matrices
        public Dictionary<int, double[,]> Layer3DKDensityMatrices = new Dictionary<int, double[,]>();

        // maps to visualize 3D kernel
        /// <summary>
        /// template 2D only
        /// </summary>
        public Dictionary<int, VisualRasterTemplate> Template2DDict = new Dictionary<int, VisualRasterTemplate>();
        public Dictionary<int, List<ExPolygonF> > Hull2DDict = new Dictionary<int, List<ExPolygonF>>();
        public Dictionary<int, Bitmap> Layer2DDict = new Dictionary<int, Bitmap>();

        private EnvironmentalPolarMatrix3D environmentalPolarMatrix3D;
        public List<ExPolygonF> AddedLayersHull;
        public double PolarMaxValue;
        public string Name;

        /// <summary>
        /// The matrix is kept because Pack3DKernelSummary reads its ZValueType, so a null matrix
        /// makes packing throw NullReferenceException.
        /// </summary>
        public KernelDensity3Ddata(EnvironmentalPolarMatrix3D environmentalPolarMatrix3D)
        {
            this.environmentalPolarMatrix3D = environmentalPolarMatrix3D;
        }

        public void Save3DKernelView(string file)
        {
            byte[] rawdata = Pack3DKernelSummary();

            // The MR3DKD extension is passed to Utils.AddExtensionToFileIfNeeded before writing,
            // and the compressed bytes are then serialized to that file.
            file = Utils.AddExtensionToFileIfNeeded(file, "MR3DKD");
            Utils.FileSerializeObject(rawdata, file);
        }

        public byte[] Pack3DKernelSummary()
        {
            List<byte> returnbytes = new List<byte>();

            PackHelper.AddDoubleToPack(returnbytes, PolarMaxValue);

            // pack images
            PackHelper.AddIntToPack(returnbytes, Layer2DDict.Count());
            // Only values are written, not keys, so keys {5, 2} are written as 2 then 5 and come
            // back as positions 0 and 1.
            foreach (int i in Layer2DDict.Keys.OrderBy(v => v))
                PackHelper.AddBitMapToPack(returnbytes, Layer2DDict[i]);

            // pack polars
            PackHelper.AddIntToPack(returnbytes, Layer3DKDensityMatrices.Count());
            foreach (int i in Layer3DKDensityMatrices.Keys.OrderBy(v => v))
                PackHelper.AddDoubleArrayToPack(returnbytes, Layer3DKDensityMatrices[i]);

            // pack ids
            PackHelper.AddIntToPack(returnbytes, Layerids.Count());
            foreach (int i in Layerids.Keys.OrderBy(v => v))
                PackHelper.AddDoubleToPack(returnbytes, Layerids[i]);

            // pack ZValueType
            PackHelper.AddIntToPack(returnbytes, Rasters.Raster.ZValueMeaningToInt(environmentalPolarMatrix3D.ZValueType));
            // Label strings are added only for DateTime, and the reader needs the same condition
            // to stay aligned.
            if (environmentalPolarMatrix3D.ZValueType == Rasters.RasterZValueMeaning.DateTime)
            {
                // The label count repeats the id count because there is one label per id.
                PackHelper.AddIntToPack(returnbytes, Layerids.Count());
                foreach (int i in Layerids.Keys.OrderBy(v => v))
                    PackHelper.AddStringToPack(returnbytes, environmentalPolarMatrix3D.ZValueAsString(Layerids[i]));
            }

            byte[] returnbytearray = ZipUtils.Compress(returnbytes.ToArray());
            return returnbytearray;

        }
    }
}
