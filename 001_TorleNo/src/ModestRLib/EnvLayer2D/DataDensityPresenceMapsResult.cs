/*
 * Bundles the three bitmaps made for one map (data, density, presence) with the rastered sparse
 * matrix and two cell counters, and exposes the bitmaps as freshly built lists in a fixed order.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ModestRLib.EnvLayer2D
{
    public class DataDensityPresenceMapsResult
    {
        public Bitmap DataMap;
        public Bitmap DensityMap;
        public Bitmap PresenceMap;
        /// <summary>
        /// Builds a new list on every call, in the order data, density, presence; any map left
        /// unset appears as a null entry.
        /// </summary>
        public List<Bitmap> BitMapList
        {
            get
            {
                List<Bitmap> ans = new List<Bitmap>();
                ans.Add(DataMap);
                ans.Add(DensityMap);
                ans.Add(PresenceMap);
                return ans;
            }
        }

        public List<Image> ImageList
        {
            get 
            {
                List<Image> ans = new List<Image>();
                ans.Add(DataMap);
                ans.Add(DensityMap);
                ans.Add(PresenceMap);
                return ans;
            }
        }

        public TorleNo.RasteredMapSparseMatrix RasteredMap;

        /// <summary>
        /// Both counters start at zero and are set by the code that fills this object.
        /// </summary>
        public int TotalCells = 0;
        public int RegionCells = 0;


        
    }
}
