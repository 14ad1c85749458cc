/*
 * Holds the outcome of clipping 2D and 3D rasters. Each original raster is paired with its clipped
 * version in a dictionary, and the map mask, the occupied areas and the errors are kept beside it.
 * Both classes can recover the clipped rasters, or their count, in the order of the caller's input
 * list. Inputs that are missing from the dictionary are skipped.
 */
using System.Collections.Generic;
using ModestRLib.Geometry;
using ModestRLib.Rasters;

namespace ModestRLib.Rasters
{
    public class EnvVarClipResult
    {
        public Dictionary<IRaster2D, IRaster2D> ClippedVarsDict = new Dictionary<IRaster2D,IRaster2D>();
        
        public TorleNo.RasteredMapSparseMatrix rasteredMap = null;
        public Dictionary<TorleNo.PolygonType, double> occupiedAreas = null;
        public List<string> errorList = new List<string>();

        /// <summary>
        /// Walks originalList and keeps the clipped raster for each one that has an entry. For
        /// example, input [A, B, C] with entries for A and C gives [A', C'].
        /// </summary>
        public List<IRaster2D> ClippedVarsListInOrder(List<IRaster2D> originalList)
        {
            List<IRaster2D> result = new List<IRaster2D>();
            
            // With no dictionary it returns null rather than an empty list, so callers must tell
            // the two apart.
            if (this.ClippedVarsDict == null) return null;
                        
            foreach(IRaster2D var in originalList)
            {
                if (ClippedVarsDict.ContainsKey(var))
                    result.Add(ClippedVarsDict[var]);
            }

            return result;
        }

        /// <summary>
        /// Counts the inputs in originalList that have a clipped entry; the input [A, B, C] above
        /// gives 2. If the list holds the same raster twice, it is counted twice.
        /// </summary>
        public int CorrectlyClippedVarsFrom(List<IRaster2D> originalList)
        {
            if (this.ClippedVarsDict == null) return 0;

            int result = 0;
            foreach (IRaster2D var in originalList)
            {
                if (ClippedVarsDict.ContainsKey(var)) result++;
            }
            return result;
        }
    }

    /// <summary>
    /// The 3D twin of EnvVarClipResult, keyed by Raster3D, with the same ordering and counting
    /// rules.
    /// </summary>
    public class EnvVarClipResult3D
    {
        public Dictionary<Raster3D, Raster3D> ClippedVarsDict = new Dictionary<Raster3D, Raster3D>();

        public TorleNo.RasteredMapSparseMatrix rasteredMap = null;
        public Dictionary<TorleNo.PolygonType, double> occupiedAreas = null;
        public List<string> errorList = new List<string>();

        public List<Raster3D> ClippedVarsListInOrder(List<Raster3D> originalList)
        {
            List<Raster3D> result = new List<Raster3D>();

            if (this.ClippedVarsDict == null) return null;

            foreach (Raster3D var in originalList)
            {
                if (ClippedVarsDict.ContainsKey(var))
                    result.Add(ClippedVarsDict[var]);
            }

            return result;
        }

        public int CorrectlyClippedVarsFrom(List<Raster3D> originalList)
        {
            if (this.ClippedVarsDict == null) return 0;

            int result = 0;
            foreach (Raster3D var in originalList)
            {
                if (ClippedVarsDict.ContainsKey(var)) result++;
            }
            return result;
        }
    }
}
