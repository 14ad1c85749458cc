/*
 * Presents an environmental variable stored in the data database as a 2D raster whose cells load
 * on demand. The constructor copies metadata and bounds from a record but leaves the matrix null.
 * LoadVariable then fetches the cells by Name and FreeMem releases them, so LoadVariable must run
 * before any cell is read.
 */
using System;
using ModestRLib.Rasters;

namespace TorleNo
{
    public class InDBRaster : Raster, IRaster2D
    {
        ModestREnvDataDB dataBase;

        public InDBRaster(ModestREnvDataDB db, EnvVarDataDBRecordData data)
        {
            this._CalculatedFromMap = false;
            this._AppliableOnAreas = true;
            this._AppliableOnSamples = true;
            this._ForceMinAcceptanceRangeToZero = false;

            this.Name = data.Name;
            this.Description = data.Description;
            this.TypeID = data.TypeID;
            this.Type = data.Type;
            // MinLong and MaxLat give the top-left corner; MaxLong and MinLat give the opposite
            // edges.
            this.TopCornerLong = data.MinLong;
            this.TopCornerLat = data.MaxLat;
            this.RightCornerLong = data.MaxLong;
            this.BottomCornerLat = data.MinLat;
            this.CellSizeMinutes = data.CellsizeMinutes;
            this.ZValue = data.ZValue;
            this.ZValueType = data.ZValueType;
            this.internalDataMatrix = null;

            this.NoDataValue = data.NODataValue;
            
                dataBase = db;
            
        }

        public override void LoadVariable()
        {
            internalDataMatrix = dataBase.GetEnvVarData(this.Name);
        }

        public override void FreeMem()
        {
            internalDataMatrix = null;
        }
     }
}
