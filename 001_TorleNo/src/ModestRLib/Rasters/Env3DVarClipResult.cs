/*
 * Holds the outcome of clipping a set of 3D rasters: the clipped rasters, how many succeeded, the
 * rasterized map with its area per polygon type, and one message per failed variable.
 */
using System.Collections.Generic;
using ModestRLib.Geometry;
using ModestRLib.Rasters;

namespace ModestRLib.Rasters
{
    public class Env3DVarClipResult
    {
        public int correctlyClippedVars = 0;
        public Raster3DDataset clippedVarsList = new Raster3DDataset();
                
        public TorleNo.RasteredMapSparseMatrix rasteredMap = null;
        public Dictionary<TorleNo.PolygonType, double> occupiedAreas = null;
        public List<string> errorList = new List<string>();
    }
}
