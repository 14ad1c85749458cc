/*
 * Describes one variable type by ID, parent ID, name and 3D flag, and caches the Raster3D that a
 * data database builds for that type ID.
 */
using ModestRLib.Rasters;

namespace TorleNo
{
    public class EnvVarDataType
    {
        public string TypeName;
        public int TypeID;
        public int ParentTypeID;
        public bool Is3DType;
        Raster3D _raster3D = null;
        ModestREnvDataDB currentDB;

        public EnvVarDataType() { }

        public EnvVarDataType(int TypeID, int ParentTypeID, string TypeName, bool Is3DType)
        {
            this.TypeID = TypeID;
            this.ParentTypeID = ParentTypeID;
            this.TypeName = TypeName;
            this.Is3DType = Is3DType;
        }

        public Raster3D getRaster3D(ModestREnvDataDB variablesAmbientalesDB)
        {
            // The cache is rebuilt when it is empty or when a different database object is passed,
            // so a type never returns a raster loaded from another database.
            if (_raster3D == null || currentDB != variablesAmbientalesDB)
            {
                currentDB = variablesAmbientalesDB;
                _raster3D = variablesAmbientalesDB.getRaster3D(TypeID);             
            }
            return _raster3D;
        }

    }
}
