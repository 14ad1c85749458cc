/*
 * Bundles a 2D raster with a name and a map from dimension names to double values. The constructor
 * stores the given dictionary reference without copying it and leaves Tag at zero.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using ModestRLib.Rasters;

using DotSpatial.Projections;
namespace ModestRLib.netCDF {
    public class netCDFRaster {
        public string VarDimName;
        public IRaster2D RasterData;
        public Dictionary<string,double> CurrentDims;
        public int Tag;
        public netCDFRaster(string Name,IRaster2D r,Dictionary<string,double> dimsDict) {
            VarDimName = Name;
            RasterData = r;
            CurrentDims = dimsDict;
        }
    }
}
