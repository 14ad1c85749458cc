/*
 * Holds a raster as a latitude-by-longitude grid of doubles kept entirely in memory. Both public
 * constructors first run InitValues to fill the shared metadata. They then build the grid, either
 * sized from the region and cell size or taken from a caller's array.
 */
using MatrixUtils;

namespace ModestRLib.Rasters
{

    public class InMemoryRaster : Raster, IRaster2D, IBasicRaster
    {
        protected InMemoryRaster() 
        {
            
        }

        public InMemoryRaster(string name, string type, TorleNo.CoordsRectangle CoorsRegion, double initValue, double MinutesPrecision, double NODATAVALUE)
        {
            InitValues(name, type, CoorsRegion, MinutesPrecision, NODATAVALUE);

            // Rows cover latitude and columns cover longitude. Degrees become minutes and are
            // rounded up, so a 1.05-degree height with 10-minute cells gives ceiling(6.3) = 7
            // rows.
            int latPixels = (int)System.Math.Ceiling(CoorsRegion.Height * 60.0 / MinutesPrecision);
            int longPixels = (int)System.Math.Ceiling(CoorsRegion.Width * 60.0 / MinutesPrecision);

            internalDataMatrix = MatrixCalculus.MatrixInitTo(latPixels, longPixels, initValue);
        }
        public InMemoryRaster(string name, string type, double[,] data, TorleNo.CoordsRectangle CoorsRegion, double MinutesPrecision, double NODATAVALUE, bool latitudeOnRows, RasterZValueMeaning ZValuetype, double Zvalue = 0)
        {
            InitValues(name, type, CoorsRegion, MinutesPrecision, NODATAVALUE);
            // Without a transpose, the caller's array itself becomes the grid, so later changes
            // through either reference show in both.
            if (latitudeOnRows == false)
                internalDataMatrix = MatrixCalculus.MatrixTranspose(data);
            else
                internalDataMatrix = data;

            this.ZValue = Zvalue;
            this.ZValueType = ZValuetype;

            ModestRLib.Rasters.RasterUtils.SetNoDataValueToNaN(internalDataMatrix, NODATAVALUE);
        }


        private void InitValues(string name, string type, TorleNo.CoordsRectangle CoorsRegion, double MinutesPrecision, double NODATAVALUE)
        {
            this._CalculatedFromMap = false;

            this._AppliableOnAreas = true;
            this._AppliableOnSamples = true;
            this._ForceMinAcceptanceRangeToZero = false;

            this.Name = name;
            this.Description = name;
            this.Type = type;
            setBounds(CoorsRegion);
            this.CellSizeMinutes = MinutesPrecision;
            this.NoDataValue = NODATAVALUE;
        }

        /// <summary>
        /// Left empty, so the grid stays held after this call.
        /// </summary>
        override public void FreeMem()
        {
            //do nothing
        }

    }
}
