/*
 * Restores a 3D kernel density summary from a compressed byte array and turns layer z values into
 * display labels. Unpack3DKernel decompresses the data and reads it in a fixed order: the polar
 * maximum, then a count and that many bitmaps, then a count and that many density matrices, then a
 * count and that many layer ids, then the z meaning. Label strings follow only when the z meaning
 * is DateTime. Each dictionary is keyed 0..n-1 by read position, and the getZLabel overloads look
 * up or format labels from that state.
 */
using TorleNo;
using ModestRLib.Rasters;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ModestRLib.EnvLayer3D
{

    public class KernelDensity3DSummarydata
    {

        /// <summary>
        /// Filled only when the z meaning is DateTime, so it stays empty for other z meanings.
        /// </summary>
        private Dictionary<int, string> LayerLabels = new Dictionary<int, string>();

        public Dictionary<int, double> Layerids = new Dictionary<int, double>();
        public Dictionary<int, double[,]> LayerKDensities = new Dictionary<int, double[,]>();

        public Dictionary<int, Bitmap> Layer2DDict = new Dictionary<int, Bitmap>();


        public double PolarMaxValue;
        public string Name;
        private RasterZValueMeaning zValueType;

        public RasterZValueMeaning ZValueType { get => zValueType; }

        /// <summary>
        /// zindex must be a position read by Unpack3DKernel; otherwise the Dictionary indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public string getZLabel(int zindex)
        {
            if (ZValueType == RasterZValueMeaning.DateTime)
                return LayerLabels[zindex];
            else
                return Layerids[zindex].ToString();
        }
        /// <summary>
        /// A DateTime zVal is read as ticks and cast to long, so any fractional part is dropped.
        /// </summary>
        public string getZLabel(double zVal)
        {
            if (ZValueType == RasterZValueMeaning.DateTime)
            {
                return new DateTime((long)zVal).ToString();
            }
            else
                return zVal.ToString();
        }

       

        public static KernelDensity3DSummarydata Unpack3DKernel(byte[] rawData)
        {
            rawData = ZipUtils.DeCompress(rawData);
            KernelDensity3DSummarydata aChart = new KernelDensity3DSummarydata();

            int arrayIndex = 0;
            // arrayIndex is passed by ref and advanced by each read, so the reads must stay in the
            // writer's order.
            aChart.PolarMaxValue = PackHelper.ReadDouble(rawData, ref arrayIndex);

            int nLayers = PackHelper.ReadInt(rawData, ref arrayIndex);
            for (int i = 0; i < nLayers; i++)
            {
                aChart.Layer2DDict.Add(i, PackHelper.ReadBitMap(rawData, ref arrayIndex));
            }

            // read polars
            nLayers = PackHelper.ReadInt(rawData, ref arrayIndex);
            for (int i = 0; i < nLayers; i++)
            {
                aChart.LayerKDensities.Add(i, PackHelper.ReadDoubleArray(rawData, ref arrayIndex));
            }
            // read ids
            nLayers = PackHelper.ReadInt(rawData, ref arrayIndex);
            for (int i = 0; i < nLayers; i++)
            {
                aChart.Layerids.Add(i, PackHelper.ReadDouble(rawData, ref arrayIndex));
            }
            aChart.zValueType = Raster.IntToZValueMeaning(PackHelper.ReadInt(rawData, ref arrayIndex));
            // The labels exist only in DateTime data, so this branch must match the writer's, or
            // later reads would be misaligned.
            if (aChart.zValueType == RasterZValueMeaning.DateTime)
            {
                nLayers = PackHelper.ReadInt(rawData, ref arrayIndex);
                for (int i = 0; i < nLayers; i++)
                    aChart.LayerLabels.Add(i, PackHelper.ReadString(rawData, ref arrayIndex));
            }
            return aChart;

        }

    }
}
