using System;
using System.Collections.Generic;
using System.Linq;
using TorleNo;
using ModestRLib.EnvLayer2D;
using ModestRLib.Rasters;
using MathUtils;

namespace ModestRLib.EnvLayer3D
{
    public class GeneradorCapaPolar3D
    {
        private MathUtils.NumericRangeD rangoEstandarizacion = new MathUtils.NumericRangeD(1.0, 2.0);

        public GeneradorCapaPolar3D( )
        {

        }

        /// <summary>
        /// Allows controling the current calculus from outside. It's used to abort calculatios and to determine the progress of them (in percent).
        /// </summary>
        public class ExternStatusTask
        {
            public volatile bool Cancel = false; // to be written by several threads
            public volatile int ProgressPercent = 0; // to be written by several threads
        }
        

        public EnvironmentalPolarMatrix3D
            CalcularMapaPolar3D(Rasters.Raster3DDataset RastersByZValue, 
            ref ExternStatusTask Estadotarea)
        {
            if(RastersByZValue.Count<2)
                throw new Exception("Error: at least two variables are needed to calculate a CEL "+
                    "(compounded environmental layer");

            Estadotarea.Cancel = false;

            GeneradorCapaPolar2D Calculador2d = new GeneradorCapaPolar2D();

            EnvironmentalPolarMatrix3D finalMap = new EnvironmentalPolarMatrix3D(RastersByZValue);
            finalMap.setDefaultVarCurrentToOriginal();

            // caculate standarization ranges at common points of view
            List<NumericRangeD> standarizationRanges = CalcMinMaxRanges(RastersByZValue);

            // clone list, keeping only the Z values every variable has
            List<double> zvalueList = RastersByZValue[0].ZValueList.Where(z => RastersByZValue.All(r => r.ZValueList.Contains(z))).ToList();
            zvalueList.Sort(); // missing layer values are at the lower layer end

            TaskUtils.ExternCancelation cancelacionExterna = new TaskUtils.ExternCancelation(); // to enable finish and continue
            int numZValues = zvalueList.Count;
            int zValueIndex=0;

            foreach (double zValue in zvalueList)
            {
                List<IRaster2D> layerRasters= RastersByZValue.Select(p => p[zValue]).ToList();

                EnvironmentalPolarMatrix2D intermediateMap =
                    Calculador2d.CalcularMapaPolar(layerRasters, standarizationRanges, ref cancelacionExterna);
                intermediateMap.Name = zValue.ToString();
                intermediateMap.setDefaultVarCurrentToOriginal();

                if (Estadotarea.Cancel)
                {
                    cancelacionExterna.Cancel = true;
                    return null;
                }

                finalMap.Add(zValue, intermediateMap);

                // report progress
                Estadotarea.ProgressPercent = (zValueIndex + 1) * 100 / numZValues;

                // next value
                zValueIndex++;
            } // end foreach

            if (Estadotarea.Cancel)
            {
                cancelacionExterna.Cancel = true;
                return null;
            }
            return finalMap;
        }

        private List<NumericRangeD> CalcMinMaxRanges(ModestRLib.Rasters.Raster3DDataset RastersByZValue)
        {
            List<NumericRangeD> ranges = new List<NumericRangeD>();
    
            foreach(var raster in RastersByZValue)         
            {
                ranges.Add(raster.GetGlobalMinMaxRange());
            }
            return ranges;
        }
    }
}
