/*
 * Stores environmental raster variables and a tree of variable folders ("types") in one SQLite
 * file, and handles creating, upgrading, reading, editing and deleting them. The constructor first
 * makes sure the file exists and has the EnvironmentalVars table, rebuilding it and rerunning the
 * legacy XML import when it does not. It then upgrades the schema to DATABASEVERSION, and throws
 * if that fails. Each raster matrix is packed into bytes, compressed, and kept in a BLOB column,
 * which is decompressed on read. Listing returns lazy InDBRaster objects built without reading the
 * BLOB. Folders link through ParentTypeID, with -1 used as the top level. A folder flagged as 3D
 * groups rasters that each have a distinct ZValue. Almost every method opens and closes its own
 * connection.
 */
using ModestRLib.Rasters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TorleNo
{
    /// <summary>
    /// Builds on ModestRDBBaseClass, whose connection string, key/value dictionary and table/column
    /// helpers are used throughout. Instances are bound to one file, set in DBFileName.
    /// </summary>
    public class ModestREnvDataDB : ModestRDBBaseClass
    {
        /// <summary>
        /// Compared with the stored version in UpdateDatabaseStruct and written into new files, so
        /// raising it requires a matching UpdateToVersionN step in that method.
        /// </summary>
        public const int DATABASEVERSION = 5;
        public const bool USELATITUDEONROWS = true;
        /// <summary>
        /// Supplies the variables database path, the environmental layers database path used for
        /// cascading deletes, and the obsolete XML path checked on import.
        /// </summary>
        MapProperties mapProperties;
        /// <summary>
        /// Path of the SQLite file this instance works on. It is set either by the public
        /// constructor from mapProperties or directly by CreateEnvironmentalVarsDB on a bare
        /// instance.
        /// </summary>
        string DBFileName = "";

        /// <summary>
        /// The order matters: the file must exist with a readable EnvironmentalVars table before
        /// CheckDatabaseVersion reads its stored version, and any needed upgrade runs before the
        /// instance is handed back.
        /// </summary>
        public ModestREnvDataDB(MapProperties mapProperties)
        {
            this.mapProperties = mapProperties;

            DBFileName = mapProperties.ModestREnvironmentalVarsDB;
            RunChecking();

            if (!UpdateDatabaseStruct(CheckDatabaseVersion()))
                throw new Exception(DBFileName + " cannot be updated to a valid ModestR environmental database"); 
            
        }
        /// <summary>
        /// Gives CreateEnvironmentalVarsDB an instance that skips the existence check and the
        /// upgrade, since those would try to create the very file that is being built.
        /// </summary>
        private ModestREnvDataDB()
        {
           
        }
        /// <summary>
        /// Exposes the bound file path to the base class and to the backup/restore logic in
        /// UpdateDatabaseStruct.
        /// </summary>
        public override string GetDBFileName()
        {
            return DBFileName ;
        }
        public string CadenaConexionEnvVarDB()
        {
            return CadenaConexionBD();
        }
        /// <summary>
        /// Returns a new, unopened connection on every call. Each caller opens it and is
        /// responsible for closing or disposing it.
        /// </summary>
        public SQLiteConnection ConexionEnvVarDB()
        {
            return new SQLiteConnection(CadenaConexionEnvVarDB());
        }

        private void  RunChecking()
        {
            CheckCreateDBIfNotExists();
        }
        /// <summary>
        /// Handles two cases. A missing file is created and filled from the legacy XML. A file that
        /// exists but fails the probe query below is replaced in the same way.
        /// </summary>
        public void CheckCreateDBIfNotExists()
        {
            
            if (!File.Exists(DBFileName))
            {
                CreateEnvironmentalVarsDB(DBFileName);
               ImportFromEnvironmentalVarsXML(mapProperties,this);
            }
        
            //check if it is an old schema
            try
            {
                // Probe query: a missing EnvironmentalVars table gives SQLiteErrorCode.Error, and
                // a file that is not SQLite gives NotADb. Only those two codes lead to a rebuild;
                // any other SQLite error propagates out of the constructor.
                using (SQLiteConnection Conexion = ConexionEnvVarDB())
                {
                    Conexion.Open();
                    string CadenaComando = "select Name FROM EnvironmentalVars";
                    var ds = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);
                }
            }
            catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Error || ex.ResultCode == SQLiteErrorCode.NotADb)
            {
                // CreateEnvironmentalVarsDB deletes the existing file first, so whatever the
                // unreadable file held is discarded before the XML import runs again.
                CreateEnvironmentalVarsDB(DBFileName);
                ImportFromEnvironmentalVarsXML(mapProperties, this);
            }
        
        }
        /// <summary>
        /// Replaces any file at the path with a fresh database: the two tables, their indexes and
        /// the identification entries stamped with the current version. It returns an instance
        /// bound to that path that has not gone through the public constructor's checks.
        /// </summary>
        public static ModestREnvDataDB CreateEnvironmentalVarsDB(String FilePathnewDB)
        {
            try
            {
                // Delete failures are ignored, so a path with no existing file goes straight on to
                // CreateFile.
                File.Delete(FilePathnewDB);
            }
            catch
            {
            }

            SQLiteConnection.CreateFile(FilePathnewDB);

            ModestREnvDataDB modestREnvDataDB = new ModestREnvDataDB();
            modestREnvDataDB.DBFileName = FilePathnewDB;

            SQLiteConnection Conexion;
            string CadenaComando;
            SQLiteCommand ComandoTablaNueva;



            Conexion = modestREnvDataDB.ConexionEnvVarDB();
            Conexion.Open();
            // Name is UNIQUE, so a second insert with the same name fails at the INSERT.
            // DataMatrix holds the compressed packed matrix, and the extents, no-data value and Z
            // columns describe it.
            CadenaComando = "Create TABLE EnvironmentalVars ( " +
                            "VarID INTEGER PRIMARY KEY ASC, " +
                            " Name STRING UNIQUE," +
                            " Description STRING, " +
                            " ShortName STRING, " +
                            " TypeID INTEGER, " +
                            " Units STRING, " +
                            "MinLong FLOAT, MaxLong FLOAT, MinLat FLOAT, MaxLat FLOAT, MinValue FLOAT, MaxValue FLOAT, NODataValue FLOAT, CellsizeMinutes FLOAT, " +
                            "Rows INTEGER, Columns INTEGER, ZValue FLOAT, ZValueType INTEGER, DataMatrix BLOB " +
                            ")";
            ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();

            // ParentTypeID points at another VarTypeID, or -1 for top-level folders. D3DataSet is
            // 1 for 3D folders and 0 otherwise, as read by TypeIs3D and the other type queries.
            CadenaComando = "Create TABLE EnvironmentalVarTypes ( " +
                            "VarTypeID INTEGER PRIMARY KEY , " +
                            " VarTypeName STRING ," +
                            "ParentTypeID INTEGER," +
                            " D3DataSet INTEGER " +
                            " )";
            ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();


            // These indexes match the lookups used below, which select variables by Name and by
            // TypeID.
            CadenaComando = "Create INDEX IF NOT EXISTS NombreINDEX ON EnvironmentalVars(name)";
            ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();

            CadenaComando = "Create INDEX IF NOT EXISTS TypeIDINDEX ON EnvironmentalVars(TypeID)";
            ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();

            // The connection is closed before WriteModestRIDDatabase stores its entries through
            // InsertDatainDiccionary.
            SafeCloseConection(Conexion);

            // Stamping DATABASEVERSION here means the constructor's later CheckDatabaseVersion
            // finds the current version, so UpdateDatabaseStruct returns immediately for a new
            // file.
            modestREnvDataDB.WriteModestRIDDatabase();
            return modestREnvDataDB;
        }


        /// <summary>
        /// Fills varData's extents and value range from the ASC header. For example, xllcorner -10,
        /// cellsize 0.5 and 40 columns give MinLong -10 and MaxLong -10 + 40 * 0.5 = 10. A blank
        /// name becomes the file name without extension, so "bio1.asc" becomes "bio1".
        /// </summary>
        public void InsertFromESRIASCFile(string file, EnvVarDataDBRecordData varData, bool allowNullRaster)
        {
            ESRIASCMatrix data = ESRIASCMatrix.ReadFromFile(file, false, false);
            if (string.IsNullOrWhiteSpace(varData.Name)) varData.Name = Path.GetFileNameWithoutExtension(file);
            varData.Name = varData.Name.Trim();
            varData.CellsizeMinutes = data.CellSizeMinutes;
            varData.MinLong = data.xllcorner;
            varData.MaxLong = data.xllcorner + data.ColCount * data.cellsize;
            varData.MinLat = data.yllcorner;
            varData.MaxLat = data.yllcorner + data.RowCount * data.cellsize;
            varData.Rows = data.RowCount;
            varData.Columns = data.ColCount;
            varData.NODataValue = data.NODATA_value;
            varData.MinValue = data.MinValue;
            varData.MaxValue = data.MaxValue;
            // The matrix is passed on with latitudeOnRows set to true, so InsertNewEnvVar stores
            // it without transposing.
            double[,] DataMatrix = data.getMatrix(true);

            if (!allowNullRaster)
            {
                if (!MatrixUtils.MatrixCalculus.MatrixContainsNotNaNValues(DataMatrix))
                {
                    throw new Exception("Cannot insert a raster with all null values");
                }
            }

            InsertNewEnvVar(varData, DataMatrix, true, allowNullRaster);
        }
        /// <summary>
        /// Raster.LoadFromCSV builds the raster from the file and the metadata in varData, and the
        /// shared InsertIRaster path then validates and stores it.
        /// </summary>
        public void InsertFromCSVFile(string file, EnvVarDataDBRecordData varData, char DecimalSeparator, char FieldDelimiter,
    bool FirstRowHeaders, bool FirstColumnHeaders, bool allowNullRaster)
        {
            IRaster2D varEnv = Raster.LoadFromCSV(file,  varData, DecimalSeparator, FieldDelimiter, FirstRowHeaders, FirstColumnHeaders);               
            InsertIRaster(varEnv, allowNullRaster);
        }

        /// <summary>
        /// Accepts cell sizes greater than 0 and up to 600 minutes. For example, 0.5 passes, 0
        /// throws, and 600.1 throws. The all-null test here relies on MinValue and MaxValue both
        /// being NaN, before InsertNewEnvVar scans the matrix itself.
        /// </summary>
        public void InsertIRaster(IRaster2D varEnv, bool allowNullRaster)
        {
            // Called before any property of the raster is read by the checks and field copies
            // below.
            varEnv.LoadVariable();

            if (varEnv.CellSizeMinutes <= 0)
            {
                throw new Exception("Error: a raster cannot have a cell size of 0");
                        
            }
            if (varEnv.CellSizeMinutes > 600)
            {
                throw new Exception("Error: a raster cannot have a cell size greater than 600 minutes");
                
            }
            if (!allowNullRaster)
            {
                if (double.IsNaN(varEnv.MaxValue) && double.IsNaN(varEnv.MinValue))
                {
                    throw new Exception("Cannot insert a raster with all null values");
                }
            }

            EnvVarDataDBRecordData varData = new EnvVarDataDBRecordData();
            varData.Name = varEnv.Name;
            varData.Description = varEnv.Description;
            varData.ShortName = varEnv.ShortName;
            varData.Units = varEnv.Units;
            varData.TypeID = varEnv.TypeID;

            // The corners map to the stored extents: TopCornerLong becomes MinLong,
            // RightCornerLong becomes MaxLong, BottomCornerLat becomes MinLat, and TopCornerLat
            // becomes MaxLat.
            varData.MinLong = varEnv.TopCornerLong;
            varData.MaxLong = varEnv.RightCornerLong;
            varData.MinLat = varEnv.BottomCornerLat;
            varData.MaxLat = varEnv.TopCornerLat;
            varData.MinValue = varEnv.MinValue;
            varData.MaxValue = varEnv.MaxValue;
            varData.NODataValue = varEnv.NoDataValue;
            varData.CellsizeMinutes = varEnv.CellSizeMinutes;

            // Rows and Columns come from the copied matrix's own dimensions, so the stored counts
            // describe exactly the array packed into the BLOB.
            double[,] DataMatrix = varEnv.GetDataMatrixCopy();
            varData.Rows = DataMatrix.GetLength(0);
            varData.Columns = DataMatrix.GetLength(1);
            varData.ZValue = varEnv.ZValue;
            varData.ZValueType = varEnv.ZValueType;

            InsertNewEnvVar(varData, DataMatrix, true, allowNullRaster);
        }


        /// <summary>
        /// Every insert path ends here. The steps run in this order: null check, Z range, optional
        /// transpose, folder existence, 3D rules, then pack, compress and insert. Passing
        /// checkTypeExists as false skips only the folder lookup.
        /// </summary>
        public void InsertNewEnvVar(EnvVarDataDBRecordData varData, double[,] DataMatrix, bool latitudeOnRows, bool allowNullRaster, bool checkTypeExists = true)
        {
            if (!allowNullRaster)
            {
                if (!MatrixUtils.MatrixCalculus.MatrixContainsNotNaNValues(DataMatrix))
                {
                    throw new Exception("Cannot insert a raster with all null values");
                }
            }
            // AllowedZValue rejects values at or beyond its fixed bounds in either direction.
            // UpdateEnvVar applies the same check.
            if (!AllowedZValue(varData.ZValue))
            {
                throw new Exception("Cannot insert raster because Z value is out of allowed range");

            }
            // Stored matrices have latitude on rows. A 3×5 input given with latitudeOnRows false
            // is stored as its 5×3 transpose.
            if (!latitudeOnRows)
            {
                DataMatrix = MatrixUtils.MatrixCalculus.MatrixTranspose(DataMatrix);
            }

            // GetTypeName returns null both when no type row exists and when the query fails, and
            // either case rejects the insert.
            if (checkTypeExists && GetTypeName(varData.TypeID) == null)
            {
                throw new Exception("Cannot add variable. Folder does not exists");
            }
            // Two rules hold inside a 3D folder. No two variables may share a ZValue, and
            // Type3DContainsZValue rounds DateTime ticks before comparing. All variables must also
            // share one ZValueType.
            if (TypeIs3D(varData.TypeID))
            {
                if (Type3DContainsZValue(varData.TypeID, varData.ZValue))
                    throw new Exception("Error cannot insert another variable with an existing ZValue in a 3D Dataset");
                // The Z meaning is compared only when the folder already holds variables, because
                // Type3DZValueType throws for a folder with none.
                if (getVariablesList(varData.TypeID).Count > 0 && Type3DZValueType(varData.TypeID) != varData.ZValueType)
                    throw new Exception("Error cannot insert another variable with a different Z meaning in a 3D Dataset");
            }

            // PackHelper serializes the matrix into bytes, which ZipUtils compresses. GetEnvVar
            // and GetEnvVarData reverse these steps with DeCompress and ReadDoubleArray from
            // offset 0.
            List<byte> Bytes = new List<byte>();
            ModestRLib.PackHelper.AddDoubleArrayToPack(Bytes, DataMatrix);         

            // Add compression
            byte[] BytesComprimidos = ZipUtils.Compress(Bytes.ToArray());
            // A blank name is stored as "Unknown Name". Because Name is UNIQUE, a second
            // blank-named insert then fails at the INSERT.
            if (string.IsNullOrWhiteSpace(varData.Name))
            {
                varData.Name = "Unknown Name";
            }



            string CadenaComando;
            using (SQLiteConnection Conexion = ConexionEnvVarDB())
            {
                Conexion.Open();

                // The values below follow the placeholders' order. ZValueType is stored as the
                // integer from ZValueMeaningToInt, which GetEnvVar turns back with
                // IntToZValueMeaning.
                CadenaComando = "INSERT INTO EnvironmentalVars " +
                    "( Name, Description, ShortName, Units, TypeID, MinLong , MaxLong ,MinLat, MaxLat , MinValue, MaxValue, NODataValue, CellsizeMinutes , " +
                    "Rows , Columns, ZValue, ZValueType, DataMatrix ) " +
                     "VALUES ( @Name, @Description, @ShortName, @Units, @TypeID, @MinLong , @MaxLong ,@MinLat, @MaxLat , @MinValue, @MaxValue, @NODataValue, @CellsizeMinutes , " +
                     "@Rows , @Columns, @ZValue, @ZValueType, @DataMatrix )";
                ADOHelper.ExecuteNonQuery(Conexion, CadenaComando, varData.Name, varData.Description, varData.ShortName, varData.Units, varData.TypeID,
                    varData.MinLong, varData.MaxLong, varData.MinLat, varData.MaxLat, varData.MinValue, varData.MaxValue, varData.NODataValue,
                    varData.CellsizeMinutes, varData.Rows, varData.Columns, varData.ZValue, Raster.ZValueMeaningToInt(varData.ZValueType), BytesComprimidos);
            }


        }
        /// <summary>
        /// Changes only descriptive fields, the folder and the Z value. The matrix, extents and
        /// value range stay as they are. The row is found by exact, case-sensitive Name, unlike the
        /// NOCASE matching in DeleteEnvVar and MoveVarToType.
        /// </summary>
        public void UpdateEnvVar(string currentVarName, string newname, string shortName, string description, int typeID , string units, 
            double ZValue, RasterZValueMeaning ZValueType)
        {
            if (!AllowedZValue(ZValue))
            {
                throw new Exception("Cannot insert raster because Z value is out of allowed range");

            }

            if (string.IsNullOrWhiteSpace(newname))
            {
                newname = "Unknown Name";
            }
            string CadenaComando;

            // Another variable in the target 3D folder with the same Z blocks the update. The
            // variable being edited may keep its own Z, because a match on currentVarName is
            // allowed.
            if (TypeIs3D(typeID))
            {
                string repeatedVarname = GetVarNameWithZValue(typeID, ZValue);
                if (repeatedVarname != null && repeatedVarname != currentVarName)
                {
                    throw new Exception("Error cannot insert another variable with an existing ZValue in a 3D Dataset");
                }
            }
            //round the zvalue to second to avoid little changes in ticks when updating
            if (ZValueType == RasterZValueMeaning.DateTime && ZValue > 0)
            {
                // For DateTime meaning, ZValue holds ticks. It is cast to long and rounded, and
                // values of 0 or below are stored unchanged.
                ZValue = DateTimeEx.RoundTicksToSecond((long)ZValue);
            }
            using (SQLiteConnection Conexion = ConexionEnvVarDB())
            {
                Conexion.Open();

                CadenaComando = "UPDATE EnvironmentalVars SET Name=@Name, Description=@Description, ShortName=@ShortName, Units=@Units , TypeID=@typeID, " +
                    "ZValue=@ZValue , ZValueType=@ZValueType WHERE Name=@OldName";
                ADOHelper.ExecuteNonQuery(Conexion, CadenaComando, newname, description, shortName, units, typeID, ZValue, Raster.ZValueMeaningToInt(ZValueType),
                    currentVarName);
            }
        }
        
    
        /// <summary>
        /// Loads one variable fully, metadata plus decompressed matrix, as an InMemoryRaster. The
        /// name is trimmed and matched exactly. A name with no row makes Rows[0] throw, and a NULL
        /// DataMatrix throws with the variable name.
        /// </summary>
        public IRaster2D GetEnvVar(string name)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            string CadenaComando = "select * from EnvironmentalVars where Name=@Name";

            DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando, name.Trim());

            DataRow VarRow = RecordsDataset.Tables[0].Rows[0];

            EnvVarDataDBRecordData varData = new EnvVarDataDBRecordData();
            varData.Name = VarRow["name"].ToString();
            varData.Description = VarRow["Description"].ToString();
            varData.ShortName = VarRow["ShortName"].ToString();
            varData.Units = VarRow["Units"].ToString();
            varData.TypeID = int.Parse(VarRow["TypeID"].ToString());
            // The folder name comes from a separate GetTypeName query, which opens its own
            // connection while this one is still open.
            varData.Type = GetTypeName(varData.TypeID);
            varData.MinLong = GetDoubleField(VarRow["MinLong"]);
            varData.MaxLong = GetDoubleField(VarRow["MaxLong"]);
            varData.MinLat = GetDoubleField(VarRow["MinLat"]);
            varData.MaxLat = GetDoubleField(VarRow["MaxLat"]);
            varData.MinValue = GetDoubleField(VarRow["MinValue"]);
            varData.MaxValue = GetDoubleField(VarRow["MaxValue"]);
            varData.NODataValue = GetDoubleField(VarRow["NODataValue"]);
            varData.CellsizeMinutes = GetDoubleField(VarRow["CellsizeMinutes"]);

            varData.Rows = int.Parse(VarRow["Rows"].ToString());
            varData.Columns = int.Parse(VarRow["Columns"].ToString());

            varData.ZValue = GetDoubleField(VarRow["ZValue"]);
            varData.ZValueType = Raster.IntToZValueMeaning(int.Parse(VarRow["ZValueType"].ToString()));

            double[,] DataMatrix = null;

            if (VarRow["DataMatrix"] == DBNull.Value || VarRow["DataMatrix"] == null)
                throw new Exception("Cannot load data from Env. Database for variable " + name);
            else
            {
                byte[] carga = ZipUtils.DeCompress((byte[])VarRow["DataMatrix"]);                
                int offset = 0;
                DataMatrix = ModestRLib.PackHelper.ReadDoubleArray(carga, ref offset);
                SafeCloseConection(Conexion);
            }

            
            // The bounds passed here come from varData.getBounds(), built from the four stored
            // extent columns read above.
            InMemoryRaster varEnv = new InMemoryRaster(varData.Name, varData.Type, DataMatrix, varData.getBounds(), varData.CellsizeMinutes, varData.NODataValue, true, varData.ZValueType, varData.ZValue);
            varEnv.Description = varData.Description;
            varEnv.ShortName = varData.ShortName;
            varEnv.Units = varData.Units;

            return varEnv;
        }

        /// <summary>
        /// Reads only the DataMatrix column, for callers that need the values without building a
        /// raster. It decodes the same way as GetEnvVar and fails the same way on an unknown name
        /// or a NULL blob.
        /// </summary>
        public double[,] GetEnvVarData(string name)
        {
            
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            string CadenaComando = "select DataMatrix from EnvironmentalVars where Name=@Name";

            DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando, name.Trim());

            DataRow VarRow = RecordsDataset.Tables[0].Rows[0];
                                                             

            double[,] DataMatrix = null;

            if (VarRow["DataMatrix"] == DBNull.Value || VarRow["DataMatrix"] == null)
                throw new Exception("Cannot load data from Env. Database for variable " + name);
            else
            {
                byte[] carga = ZipUtils.DeCompress((byte[])VarRow["DataMatrix"]);
                int offset = 0;
                DataMatrix = ModestRLib.PackHelper.ReadDoubleArray(carga, ref offset);
                SafeCloseConection(Conexion);

                return DataMatrix;
            }
        
        }

        
        /// <summary>
        /// Returns null when no folder has this ID, and also when any step fails, including a parse
        /// of a NULL ParentTypeID or D3DataSet. The integer ID is written into the SQL as text.
        /// </summary>
        public EnvVarDataType GetTypeData(int id)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select * from EnvironmentalVarTypes where VarTypeID=" + id.ToString();

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);

                if (RecordsDataset.Tables[0].Rows.Count == 0) return null;
                DataRow VarTypeRow = RecordsDataset.Tables[0].Rows[0];
                EnvVarDataType envVarDataType = new EnvVarDataType();
                envVarDataType.TypeID = id;
                envVarDataType.ParentTypeID = int.Parse(VarTypeRow["ParentTypeID"].ToString());
                envVarDataType.TypeName = VarTypeRow["VarTypeName"].ToString();
                envVarDataType.Is3DType = int.Parse(VarTypeRow["D3DataSet"].ToString()) == 1;
                return envVarDataType;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
        }

        /// <summary>
        /// The name match is case-insensitive through COLLATE NOCASE, and null is searched as "".
        /// Unlike the ID overload, this one leaves ParentTypeID at its default. ChangeTypeName and
        /// getRaster3D(string) rely on it only for TypeID.
        /// </summary>
        public EnvVarDataType GetTypeData(string name)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select * from EnvironmentalVarTypes where VarTypeName=@VarTypeName COLLATE  NOCASE";

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando, name ?? "");

                if (RecordsDataset.Tables[0].Rows.Count == 0) return null;
                DataRow VarTypeRow = RecordsDataset.Tables[0].Rows[0];
                EnvVarDataType envVarDataType = new EnvVarDataType();
                envVarDataType.TypeID=int.Parse(VarTypeRow["VarTypeID"].ToString());                
                envVarDataType.TypeName = VarTypeRow["VarTypeName"].ToString();
                envVarDataType.Is3DType =int.Parse(VarTypeRow["D3DataSet"].ToString())==1;
                return envVarDataType;
            }
            catch(Exception)
            {
                return null;
            }
           finally
            {
                SafeCloseConection(Conexion);
            }
        }

        /// <summary>
        /// The ExecuteScalar result cast with "as string" yields null when no row matches, and any
        /// error also returns null. InsertNewEnvVar treats that null as "folder does not exist".
        /// </summary>
        public string GetTypeName(int id)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select VartypeName from EnvironmentalVarTypes where VarTypeID=" + id.ToString();

                var RecordsDataset = ADOHelper.ExecuteScalar(Conexion, CadenaComando) as string;
               
                return RecordsDataset;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
            
        }


        /// <summary>
        /// Maps each 3D folder's ID to its name. It returns null rather than an empty map if the
        /// query or parsing fails.
        /// </summary>
        public Dictionary<int, string> Get3DTypeIDs()
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select * from EnvironmentalVarTypes where  D3DataSet=1 ";

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);
                Dictionary<int, string> dict = new Dictionary<int, string>();
                foreach (DataRow row in RecordsDataset.Tables[0].Rows)
                {
                    dict.Add(int.Parse(row["VarTypeID"].ToString()), row["VarTypeName"].ToString());
                }
                return dict;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }

        }
           
        /// <summary>
        /// SQLite's COUNT comes back as Int64, hence the cast. Any failure reports false.
        /// </summary>
        public bool Type3DExists()
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select Count(*) from EnvironmentalVarTypes where D3DataSet=1";

                Int64 RecordsDataset = (Int64)ADOHelper.ExecuteScalar(Conexion, CadenaComando);
                return RecordsDataset>0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
        }

        /// <summary>
        /// Depth-first search over the folder tree. The direct children are checked first, then
        /// each child is searched in turn. For example, with A→B→C and only C being 3D, A's
        /// children [B] have no 3D type, recursion into B finds C, and the result is true. The
        /// search relies on the tree having no cycles, which MoveTypeToType guards against.
        /// </summary>
        public bool TypeContains3DChilds(int id)
        {
            var types = GetChildTypes(id);
            if (types == null) return false;
            if (types.Exists(t => t.Is3DType) == true) return true;
            else
            {
                foreach (EnvVarDataType v in types)
                {
                    if (TypeContains3DChilds(v.TypeID))
                         return true;
                }
                return false; 
            }
        }
        

        /// <summary>
        /// An unknown ID, including -1, gives a null scalar, so the cast throws and the result is
        /// false. A NULL D3DataSet also ends up false. Only a stored 1 counts as 3D.
        /// </summary>
        public bool TypeIs3D(int id)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select D3DataSet from EnvironmentalVarTypes where VarTypeID=" + id.ToString();

                int val = (int)((Int64)ADOHelper.ExecuteScalar(Conexion, CadenaComando));
                return val == 1;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
            
        }
        /// <summary>
        /// For DateTime folders, Z is rounded to the second before comparing, matching how
        /// UpdateEnvVar stores it. If the folder is empty, Type3DZValueType throws, the error is
        /// swallowed, and Z is compared unrounded. Any query error reports false.
        /// </summary>
        public bool Type3DContainsZValue(int typeID, double ZValue)
        {
            try
            {
                if (Type3DZValueType(typeID) == RasterZValueMeaning.DateTime)
                {
                    ZValue = DateTimeEx.RoundTicksToSecond((long)ZValue);
                }
            }
            catch
            {

            }	
            // The match is exact equality on the stored float ZValue, limited to the first hit.
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select Name from EnvironmentalVars where TypeID=@typeID  AND ZValue=@ZValue LIMIT 1";

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando, typeID, ZValue );
                if (RecordsDataset.Tables[0].Rows.Count == 0) return false;                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }

        }

        /// <summary>
        /// Takes the meaning from the first variable found in the folder. An empty folder and any
        /// read error both end in the same "type 3d not found" exception, so callers check for
        /// variables first.
        /// </summary>
        public RasterZValueMeaning Type3DZValueType(int typeID)
        {

            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select ZValueType from EnvironmentalVars where TypeID=@typeID LIMIT 1";

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando, typeID);
                if (RecordsDataset.Tables[0].Rows.Count == 0) throw new Exception("Error Type3DZValue: type 3d not found");
                DataRow row = RecordsDataset.Tables[0].Rows[0];

                return Raster.IntToZValueMeaning(int.Parse(row["ZValueType"].ToString()));
               
            }
            catch (Exception)
            {
                throw  new Exception("Error Type3DZValue: type 3d not found");
            }
            finally
            {
                SafeCloseConection(Conexion);
            }

        }
        /// <summary>
        /// Returns the first variable in the folder with exactly this Z, or null when there is none
        /// or the query fails. UpdateEnvVar uses the name to let a variable keep its own Z.
        /// </summary>
        public string GetVarNameWithZValue(int typeID, double ZValue)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select Name from EnvironmentalVars where TypeID=@TypeID AND ZValue=@ZValue";

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando, typeID,ZValue);
                if (RecordsDataset.Tables[0].Rows.Count == 0) return null;
                DataRow row = RecordsDataset.Tables[0].Rows[0];

                return row["Name"].ToString();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }

        }
        /// <summary>
        /// Blank names report false without querying. Otherwise the trimmed name is compared
        /// case-insensitively, so "climate" matches an existing "Climate".
        /// </summary>
        public bool TypeNameExists(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return false;
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select count(*) from EnvironmentalVarTypes where VarTypeName =@VarTypeName  COLLATE NOCASE";

                Int64 RecordsDataset = (Int64)ADOHelper.ExecuteScalar(Conexion, CadenaComando, type.Trim());
                return RecordsDataset > 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
        }


        /// <summary>
        /// True when at least one variable is stored with this TypeID, and false on any error.
        /// </summary>
        public bool TypeContainsVars(int type)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select count(*) from EnvironmentalVars where TypeID =" + type.ToString();

                Int64 RecordsDataset = (Int64)ADOHelper.ExecuteScalar(Conexion, CadenaComando);
                return RecordsDataset > 0;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
        }
        /// <summary>
        /// Counts the variables directly in this folder, not its subfolders, and returns 0 on
        /// error.
        /// </summary>
        public long TypeVarCount(int type)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select count(*) from EnvironmentalVars where TypeID =" + type.ToString();

                Int64 RecordsDataset = (Int64)ADOHelper.ExecuteScalar(Conexion, CadenaComando);
                return RecordsDataset;
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }

        }


        /// <summary>
        /// Direct children only, as ID-to-name pairs. The default -1 lists the top-level folders,
        /// and any failure returns null.
        /// </summary>
        public Dictionary<int, string> GetChildTypeIDs(int parentType=-1)
        {

            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select * from EnvironmentalVarTypes where ParentTypeId=" + parentType.ToString();

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);

                Dictionary<int, string> ret = new Dictionary<int, string>();
                foreach (DataRow VarTypeRow in RecordsDataset.Tables[0].Rows)
                {
                    ret.Add(int.Parse(VarTypeRow["VarTypeID"].ToString()), VarTypeRow["VarTypeName"].ToString());

                }

                return ret;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
            

        }

        /// <summary>
        /// Returns null, not an empty list, when the folder has no children. Results list the
        /// direct children first, then each child's descendants appended in turn. For example, with
        /// 1→[2,3] and 2→[4], the result for 1 is [2,3,4]. The loop walks a ToList snapshot because
        /// the list grows during the loop.
        /// </summary>
        public List<EnvVarDataType> GetAllDescendentTypes(int parentType)
        {
            List<EnvVarDataType> children = GetChildTypes(parentType);
            if (children == null || children.Count == 0) return null;
            foreach(var child in children.ToList())
            {
                //dig the childs
                var myDescen = GetAllDescendentTypes(child.TypeID);
                if (myDescen!=null) children.AddRange(myDescen);
            }
            return children;
           
        }//GetAllDescendentTypes(int parentType)


        /// <summary>
        /// Builds full EnvVarDataType records for the direct children, with -1 meaning the top
        /// level. Any parse or query failure makes the whole call return null.
        /// </summary>
        public List<EnvVarDataType> GetChildTypes(int parentType=-1)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select * from EnvironmentalVarTypes where ParentTypeId=" + parentType.ToString();

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);

                List<EnvVarDataType> ret = new List<EnvVarDataType>();
                foreach (DataRow VarTypeRow in RecordsDataset.Tables[0].Rows)
                {

                    EnvVarDataType evd = new EnvVarDataType();
                    evd.TypeID = int.Parse(VarTypeRow["VarTypeID"].ToString());
                    evd.ParentTypeID = int.Parse(VarTypeRow["ParentTypeID"].ToString());
                    evd.TypeName = VarTypeRow["VarTypeName"].ToString();
                    evd.Is3DType = int.Parse(VarTypeRow["D3DataSet"].ToString())==1;
                    ret.Add(evd);

                }

                return ret;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
         
        }
        /// <summary>
        /// Reads every row of the types table, whatever its parent, and returns null on any
        /// failure.
        /// </summary>
        public List<EnvVarDataType> GetAllDescendentTypes()
        {


            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select * from EnvironmentalVarTypes";

                DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);

                List<EnvVarDataType> ret = new List<EnvVarDataType>();
                foreach (DataRow VarTypeRow in RecordsDataset.Tables[0].Rows)
                {

                    EnvVarDataType evd = new EnvVarDataType();
                    evd.TypeID = int.Parse(VarTypeRow["VarTypeID"].ToString());
                    evd.ParentTypeID = int.Parse(VarTypeRow["ParentTypeID"].ToString());
                    evd.TypeName = VarTypeRow["VarTypeName"].ToString();
                    evd.Is3DType = int.Parse(VarTypeRow["D3DataSet"].ToString()) == 1;
                    ret.Add(evd);

                }

                return ret;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }

        }

        /// <summary>
        /// Rejects a parent that is a 3D folder. On a case-insensitive name clash, it either throws
        /// or, with searchForValidName, appends the first free numeric suffix. For example, if
        /// "Climate" and "Climate_1" both exist, the name becomes "Climate_2". The final name is
        /// written back through ref.
        /// </summary>
        public void InsertType(ref string type, int parentType, bool D3DataSet, bool throwOnException, bool searchForValidName = false)
        {
            if (TypeIs3D(parentType)) throw new Exception("Cannot insert a subfolder under a 3D or DataSet folder");
            string CadenaComando;
            
            if (TypeNameExists(type))
            {
                if (!searchForValidName) throw new Exception("A folder with this name already exists");
                int valid = 1;
                while (TypeNameExists(type + "_" + valid.ToString()))
                {
                    valid++;
                }
                type = type + "_" + valid.ToString();
            }
            // A blank name returns without inserting. It reaches this line because TypeNameExists
            // reports false for blank names.
            if (string.IsNullOrWhiteSpace(type)) return;
            type = type.Trim();
            using (SQLiteConnection Conexion = ConexionEnvVarDB())
            {
                Conexion.Open();
                try
                {
                    CadenaComando = "INSERT INTO EnvironmentalVarTypes " +
                    "( VarTypeName, ParentTypeID, D3DataSet) " +
                     "VALUES ( @VarType, @ParentType, @D3DataSet)";
                    // D3DataSet is stored as 1 or 0 to match the tests in TypeIs3D and the other
                    // readers. Insert errors are swallowed unless throwOnException is set.
                    ADOHelper.ExecuteNonQuery(Conexion, CadenaComando, type, parentType, D3DataSet ? 1 : 0);
                }
                catch
                {
                    if (throwOnException) throw;

                }
            }

                

        }
        /// <summary>
        /// This function deletes a variable and optionally the 2D Env layer(s) that includes it
        /// </summary>
        /// <param name="EnvVarName"></param>
        /// <param name="parentType"></param>
        /// <param name="ModestREnvLayersDB"></param>
        /// <param name="deleteRelatedEnvLayers"></param>
        public void DeleteEnvVar(string EnvVarName, int parentType, string ModestREnvLayersDB, bool deleteRelatedEnvLayers)
        {
            // Related layers are removed before the variable row. For a 3D folder, the layers of
            // the whole folder are deleted by folder name, not just those of this variable.
            if (deleteRelatedEnvLayers)
            {
                if (TypeIs3D(parentType))
                {
                    Delete3DEnvLayersWith3DType(GetTypeName(parentType), ModestREnvLayersDB);
                }
                else
                {
                    Delete2DEnvLayersWithVariable(EnvVarName, ModestREnvLayersDB);
                }
            }
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            // The name is trimmed and matched case-insensitively, so the delete removes the row
            // whichever case was passed.
            string CadenaComando = "DELETE FROM EnvironmentalVars WHERE Name=@Name  COLLATE NOCASE";

            SQLiteCommand ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.Parameters.AddWithValue("@Name", EnvVarName.Trim());
            ComandoTablaNueva.ExecuteNonQuery();

            SafeCloseConection(Conexion);
        }
        /// <summary>
        /// A missing layers file counts as success because there is nothing to clean up. Any
        /// failure while opening or deleting returns false instead of throwing.
        /// </summary>
        public bool Delete2DEnvLayersWithVariables(List<string> variables, string ModestREnvLayersDB)
        {
            try
            {
                if (!File.Exists(ModestREnvLayersDB))
                {
                    return true;
                }
                ModestREnvLayerDB modestREnvLayerDB = new ModestREnvLayerDB(ModestREnvLayersDB, false);
                modestREnvLayerDB.Delete2DEnvLayersUsingVariables(variables);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Same contract as the list version, for a single variable name.
        /// </summary>
        public bool Delete2DEnvLayersWithVariable(string variable, string ModestREnvLayersDB)
        {
            try
            {
                if (!File.Exists(ModestREnvLayersDB))
                {
                    return true;
                }
                ModestREnvLayerDB modestREnvLayerDB = new ModestREnvLayerDB(ModestREnvLayersDB, false);
                modestREnvLayerDB.Delete2DEnvLayersUsingVariable(variable);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes the 3D layers tied to the folder name given. The same rules apply: a missing
        /// file is success and errors give false.
        /// </summary>
        public bool Delete3DEnvLayersWith3DType(string type3dName, string ModestREnvLayersDB)
        {
            try
            {
                if (!File.Exists(ModestREnvLayersDB))
                {
                    return true;
                }
                ModestREnvLayerDB modestREnvLayerDB = new ModestREnvLayerDB(ModestREnvLayersDB, false);
                modestREnvLayerDB.Delete3DEnvLayersUsingVariable(type3dName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The selected folder and all its descendants are deleted together. Layers are cleaned up
        /// first, when requested, then the variables stored in those folders, then the folder rows,
        /// all over one connection.
        /// </summary>
        public void DeleteType(int selectedType, string ModestREnvLayersDB, bool deleteRelatedEnvLayers)
        {
            List<int> typesToDelete = new List<int>();
            typesToDelete.Add(selectedType);
            var types = GetAllDescendentTypes(selectedType);
            if (types != null)
            {
                typesToDelete.AddRange(types.Select(t => t.TypeID));
            }
            if (deleteRelatedEnvLayers)
            {
               // All variable metadata is loaded once and then filtered by TypeID inside the loop,
               // instead of querying each folder separately.
               var varsDic = getVariablesList();
                          foreach (int typeidToDelete in typesToDelete)
                {
                    if (TypeIs3D(typeidToDelete))
                    {
                        Delete3DEnvLayersWith3DType(GetTypeName(typeidToDelete), ModestREnvLayersDB);
                    }
                    else
                    {
                        Delete2DEnvLayersWithVariables(varsDic.Where(v => v.Value.TypeID == typeidToDelete).Select(v => v.Value.Name).ToList(), ModestREnvLayersDB);
                    }
                }
            }

            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();


            // The IN list is built from integer IDs only, so the selected folder and every
            // descendant are covered by a single statement per table.
            string CadenaComando = "DELETE FROM EnvironmentalVars WHERE TypeID IN (" + StringUtils.ConvertToStrSet<int>(typesToDelete) + " )";

            SQLiteCommand ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();
            CadenaComando = "DELETE FROM EnvironmentalVarTypes WHERE VarTypeID IN (" + StringUtils.ConvertToStrSet<int>(typesToDelete) + " )";

            ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();
            SafeCloseConection(Conexion);
        }

        /// <summary>
        /// A case-insensitive lookup finds any clash. A clash with the same folder is allowed, so a
        /// change only in letter case goes through. The stored name is trimmed.
        /// </summary>
        public void ChangeTypeName(int typeID, string newName)
        {
            EnvVarDataType envVarDataType1 = GetTypeData(newName);
            if (envVarDataType1!=null && envVarDataType1.TypeID != typeID)
                throw new Exception("A folder with this name already exists");
            newName = newName.Trim();
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            string CadenaComando = "UPDATE EnvironmentalVarTypes SET VarTypeName=@VarTypeName WHERE VarTypeID=" + typeID.ToString();

            SQLiteCommand ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.Parameters.AddWithValue("@VarTypeName", newName);
            ComandoTablaNueva.ExecuteNonQuery();

            SafeCloseConection(Conexion);
        }

        /// <summary>
        /// The folder is switched only after CheckComplyWith3DTypeRules passes. On failure, message
        /// carries the reasons and nothing changes.
        /// </summary>
        public bool ChangeTypeModeTo3D(int typeID, out string message)
        {
            message = "";
            if (!CheckComplyWith3DTypeRules(typeID, out message))return false;
            ChangeTypeMode(typeID, true);
            return true;
        }
        /// <summary>
        /// Clears the 3D flag without any check. The variables keep their ZValue and ZValueType.
        /// </summary>
        public void ChangeTypeModeToNo3D(int typeID)
        {             
            ChangeTypeMode(typeID, false);
        }

        /// <summary>
        /// Shared by both mode switches. It writes 1 or 0 into D3DataSet for one folder.
        /// </summary>
        private void ChangeTypeMode(int typeID, bool to3D)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            string CadenaComando = "UPDATE EnvironmentalVarTypes SET D3DataSet=" + (to3D ? 1 : 0).ToString() + " WHERE VarTypeID=" + typeID.ToString();

            SQLiteCommand ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();

            SafeCloseConection(Conexion);
        }
        /// <summary>
        /// Sets the Z meaning of every variable in the folder at once, which keeps the folder
        /// consistent for Type3DZValueType and CheckComplyWith3DTypeRules.
        /// </summary>
        public void ChangeZType(int parentType, RasterZValueMeaning newZType)
        {
            string CadenaComando;
            using (SQLiteConnection Conexion = ConexionEnvVarDB())
            {
                Conexion.Open();
                try
                {
                    CadenaComando = "UPDATE EnvironmentalVars SET ZValueType="+Raster.ZValueMeaningToInt(newZType) +" WHERE TypeID = "+parentType.ToString();
                    SQLiteCommand ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
                    ComandoTablaNueva.ExecuteNonQuery();

                }
                finally
                {
                    SafeCloseConection(Conexion);
                }                
            }
        }


        /// <summary>
        /// When the target is a 3D folder, the variable's current Z must not already be used there.
        /// The move matches the trimmed name case-insensitively.
        /// </summary>
        public void MoveVarToType(string selectedVar, int newType)
        {
            if (TypeIs3D(newType))
            {
                // GetZValueForVar returns NaN when the variable cannot be read, and that NaN is
                // what gets compared against the target's Z values.
                double zv = GetZValueForVar(selectedVar);
                if (Type3DContainsZValue(newType, zv))
                {
                    throw new Exception("Error cannot insert another variable with an existing ZValue in a 3D Dataset");
                }
            }
            selectedVar = selectedVar.Trim();
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            string CadenaComando = "UPDATE EnvironmentalVars SET TypeID=" + newType.ToString() + " WHERE Name=@Name  COLLATE NOCASE";

            SQLiteCommand ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.Parameters.AddWithValue("@Name", selectedVar);
            ComandoTablaNueva.ExecuteNonQuery();

            SafeCloseConection(Conexion);
        }

        /// <summary>
        /// Refuses a 3D parent, and refuses a parent inside the moved folder's own subtree, since
        /// that would create a cycle in ParentTypeID.
        /// </summary>
        public void MoveTypeToType(int typeToMove, int newParentType)
        {
            if (TypeIs3D(newParentType))
            {
                throw new Exception("Error cannot insert another folder into a 3D Dataset");
            }
            // Breadth-first walk of every descendant of the folder being moved. For example,
            // moving A under C where A→B→C reaches C and throws.
            List<int> brothers = GetChildTypeIDs(typeToMove).Select(k=>k.Key).ToList();
            while (brothers.Count>0)
            {
                int d = brothers[0];
                brothers.RemoveAt(0);
                if (d == newParentType) throw new Exception("Error cannot insert a folder into a subfolder of itself");
                brothers.AddRange(GetChildTypeIDs(d).Select(k => k.Key));
            }
                
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            string CadenaComando = "UPDATE EnvironmentalVarTypes SET ParentTypeID=" + newParentType.ToString() + " WHERE VarTypeID=" + typeToMove.ToString();

            SQLiteCommand ComandoTablaNueva = new SQLiteCommand(CadenaComando, Conexion);
            ComandoTablaNueva.ExecuteNonQuery();

            SafeCloseConection(Conexion);
        }
        /// <summary>
        /// Returns the stored Z for a case-insensitive name match. It gives NaN when there is no
        /// row or the value is not a double.
        /// </summary>
        public double GetZValueForVar(string varname)
        {
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();
            try
            {
                string CadenaComando = "select ZValue from EnvironmentalVars where Name=@Name  COLLATE NOCASE";

                double RecordsDataset = (double)ADOHelper.ExecuteScalar(Conexion, CadenaComando, varname ?? "");               

                return RecordsDataset;
            }
            catch (Exception)
            {
                return double.NaN;
            }
            finally
            {
                SafeCloseConection(Conexion);
            }
        }

        /// <summary>
        /// The DataSet is disconnected, so the connection is closed before the names are copied
        /// into the set.
        /// </summary>
        public HashSet<string> getVariableNamesList()
        {
            HashSet<string> varNames = new HashSet<string>();
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            string CadenaComando = "select Name FROM EnvironmentalVars";

            DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);

            SafeCloseConection(Conexion);

      
            foreach (DataRow VarRow in RecordsDataset.Tables[0].Rows)
            {
                varNames.Add(VarRow["name"].ToString());
            }
            return varNames;
        }

        /// <summary>
        /// Convenience overload that discards the error count and the list of unreadable rows. The
        /// default -1 lists every folder.
        /// </summary>
        public Dictionary<string, IRaster2D> getVariablesList(int typeID = -1)
        {
            int numErrors;
            List<EnvVarDataDBRecordData> unreadableVars;

            return getVariablesList(typeID, out numErrors, out unreadableVars);
        }

        /// <summary>
        /// Same as the full overload, but keeps only the error count.
        /// </summary>
        public Dictionary<string, IRaster2D> getVariablesList(int typeID, out int numErrors)
        {
            List<EnvVarDataDBRecordData> unreadableVars;

            return getVariablesList(typeID, out numErrors, out unreadableVars);
        }

        /// <summary>
        /// Return raster data using lazy load, unloaded by default
        /// </summary>
        /// <param name="typeID"></param>
        /// <param name="numErrors"></param>
        /// <param name="unreadableVars"></param>
        /// <returns></returns>
        public Dictionary<string, IRaster2D> getVariablesList(int typeID, out int numErrors, out List<EnvVarDataDBRecordData> unreadableVars)
        {
            // Keys in the result are variable names. Values are lazy InDBRaster objects that read
            // their matrix from this database only when needed.
            Dictionary<string, IRaster2D> varDict = new Dictionary<string, IRaster2D>();
         
            SQLiteConnection Conexion = ConexionEnvVarDB();
            Conexion.Open();

            //for improving speed we do not load the raster columns data (bytes with raster data)

            string CadenaComando = "select Name, Description, ShortName, Units, TypeID, VarTypeName, MinLong , MaxLong ,MinLat, MaxLat , MinValue, MaxValue, NODataValue, CellsizeMinutes , " +
                                    "Rows , Columns , ZValue, ZValueType  " +
                                    " FROM EnvironmentalVars, EnvironmentalVarTypes " +
                                    " WHERE EnvironmentalVars.TypeID=EnvironmentalVarTypes.VarTypeID";

            // Any negative typeID lists all variables. The inner join above also leaves out
            // variables whose TypeID has no row in EnvironmentalVarTypes.
            if (typeID >= 0)
            {
                CadenaComando += " AND EnvironmentalVars.TypeID=" + typeID.ToString();
            }
            DataSet RecordsDataset = ADOHelper.ExecuteDataSet(Conexion, CadenaComando);

            SafeCloseConection(Conexion);

            List<EnvVarDataDBRecordData> lunreadableVars = new List<EnvVarDataDBRecordData>();
            int lnumErrors = 0;
           
            // Rows are converted in parallel. The shared dictionary and the error list are only
            // touched inside lock blocks, and a row that fails to parse goes to the unreadable
            // list instead of aborting the listing.
            Parallel.ForEach(RecordsDataset.Tables[0].Rows.Cast<DataRow>(), myRow =>
            {
                EnvVarDataDBRecordData varData = new EnvVarDataDBRecordData();
                
                try
                {
                    varData.Name = myRow["name"].ToString();
                    varData.TypeID = int.Parse(myRow["TypeID"].ToString());

                    varData.Description = myRow["Description"].ToString();
                    varData.ShortName = myRow["ShortName"].ToString();
                    varData.Units = myRow["Units"].ToString();
                    varData.Type = myRow["VarTypeName"].ToString();

                    varData.MinLong = GetDoubleField(myRow["MinLong"]);
                    varData.MaxLong = GetDoubleField(myRow["MaxLong"]);
                    varData.MinLat = GetDoubleField(myRow["MinLat"]);
                    varData.MaxLat = GetDoubleField(myRow["MaxLat"]);
                    // A row whose value range cannot be read is still listed, with NaN for
                    // MinValue and MaxValue.
                    try
                    {
                        varData.MinValue = GetDoubleField(myRow["MinValue"]);
                        varData.MaxValue = GetDoubleField(myRow["MaxValue"]);
                    }
                    catch
                    {
                        varData.MinValue = double.NaN;
                        varData.MaxValue = double.NaN;
                    }
                    varData.CellsizeMinutes = GetDoubleField(myRow["CellsizeMinutes"]);

                    varData.Rows = int.Parse(myRow["Rows"].ToString());
                    varData.Columns = int.Parse(myRow["Columns"].ToString());

                    varData.ZValue = GetDoubleField(myRow["ZValue"]);
                    varData.ZValueType = Raster.IntToZValueMeaning(int.Parse(myRow["ZValueType"].ToString()));
                    varData.NODataValue = GetDoubleField(myRow["NODataValue"]);

                    // The raster keeps a reference to this instance and to its metadata record, so
                    // its data is loaded later from the same file.
                    InDBRaster varEnv = new InDBRaster(this, varData);

                    varEnv.Description = varData.Description;
                    varEnv.ShortName = varData.ShortName;
                    varEnv.Units = varData.Units;
                    varEnv.NoDataValue = varData.NODataValue;

                    lock (varDict)
                    {
                        varDict.Add(varData.Name, varEnv);
                    }

                }
                catch
                {
                    lock (lunreadableVars)
                    {
                        try
                        {
                            lunreadableVars.Add(varData);
                        }
                        catch
                        {
                        }
                        // The counter is only changed while lunreadableVars is locked, so
                        // concurrent failures are all counted.
                        lnumErrors++;
                    }                              
                }
            });

            // The out parameters are set only after Parallel.ForEach returns, when every row has
            // been handled.
            unreadableVars = lunreadableVars;
            numErrors = lnumErrors;

            return varDict;
        }


        #region 3D methods
        /// <summary>
        /// It supposes that all the variables have the same boundaries and zvalue meaning
        /// </summary>
        /// <param name="type3Name"></param>
        /// <returns></returns>
        public Raster3D getRaster3D(string type3Name)
        {
            // Looks the folder up by name, case-insensitively. Unlike the ID overload, it does not
            // check the 3D flag.
            EnvVarDataType envVarDataType =GetTypeData(type3Name);
            if (envVarDataType==null) return null;
            return getRaster3DInternal(envVarDataType.TypeID);
           
        }
        /// <summary>
        /// Returns null for a folder that is not flagged 3D, so callers can check for null.
        /// </summary>
        public Raster3D getRaster3D(int type3DID)
        {
            if (!TypeIs3D(type3DID)) return null;
            return getRaster3DInternal(type3DID);        
        }
        /// <summary>
        /// Builds a Raster3D with one layer per variable, keyed by ZValue. The insert and move
        /// rules keep those keys distinct within a 3D folder. An empty folder returns null.
        /// </summary>
        private Raster3D getRaster3DInternal(int type3DID)
        {
            Dictionary<string,IRaster2D> vars = getVariablesList(type3DID);
            if (vars == null || vars.Count == 0)
            {
                return null;
            }

            Raster3D iraster3D = new Raster3D(GetTypeName(type3DID),type3DID);
            foreach (IRaster2D iraster in vars.Values)
            {
                iraster3D.Add(iraster.ZValue, iraster);
            }
            return iraster3D;
        }
        #endregion

        /// <summary>
        /// Adds the 3D-flag check on top of CheckComplyWith3DTypeRules, so it can be used on
        /// folders that are already 3D.
        /// </summary>
        public bool Check3DTypeVars(int typeID, out string message)
        {
            message = "";
            if (!TypeIs3D(typeID))
            {
                
                message = "Type is not a 3D Dataset";
                return false;
            }
            return CheckComplyWith3DTypeRules(typeID, out message);

        }
        /// <summary>
        /// A folder with subfolders fails at once. An empty folder passes. Otherwise every rule is
        /// checked and failures are joined with newlines. For example, two rasters sharing a Z and
        /// differing in cell size give two message lines and false.
        /// </summary>
        public bool CheckComplyWith3DTypeRules(int typeID, out string message)
        {
            message = "";
            List<EnvVarDataType> types = GetChildTypes(typeID);
            if(types!=null && types.Count>0)
            {
                message = "Error: a 3D dataset cannot contain subtypes";
                return false;
            }
            List<IRaster2D> varList = getVariablesList(typeID).Select(v => v.Value).ToList();
            if (varList == null || varList.Count == 0) return true;
            if (varList.Select(v => v.ZValue).Distinct().Count() < varList.Count)
            {
                message = "Error: each raster of a 3D dataset should have a different Z value";
            }

            if (varList.Select(v => v.CellSizeMinutes).Distinct().Count() > 1)
            {
                message += (string.IsNullOrWhiteSpace(message) ? "" : Environment.NewLine)+"Error: rasters with different cell sizes; all rasters of a 3D dataset should have the same cell size";
            }
            // Every raster's bounds are compared with the first raster's using Equals. One
            // mismatch is enough to add the message.
            CoordsRectangle boundsBase = varList[0].getBounds();
            if (varList.Exists(v => v != varList[0] && !v.getBounds().Equals(boundsBase)))
            {
                message += (string.IsNullOrWhiteSpace(message) ? "" : Environment.NewLine) + "Error: rasters with different bounds; all rasters of a 3D dataset should have the same bounds";
            }

            if (varList.Select(v => v.ZValueType).Distinct().Count() > 1)
            {
                message += (string.IsNullOrWhiteSpace(message) ? "" : Environment.NewLine) + "Error: all rasters of a 3D dataset should have the same type of Z value (numeric of date&time)";
            }

          
            return string.IsNullOrWhiteSpace(message);

        }
        /// <summary>
        /// Deletes every variable that getVariablesList could not parse, with its related layers.
        /// Errors for each variable and for the whole run are swallowed, so the cleanup is best
        /// effort.
        /// </summary>
        public void RemoveUnreadableVars()
        {
            try
            {
                List<EnvVarDataDBRecordData> unreadableVars;
                int numErrors;
                var vars = getVariablesList(-1, out numErrors, out unreadableVars);
                // Returns early unless errors were counted and at least one unreadable record was
                // collected.
                if(!(numErrors > 0 && unreadableVars!=null) || !unreadableVars.Any()) return;
                foreach(EnvVarDataDBRecordData envVarData in unreadableVars)  
                {
                    try
                    {
                        // The layers database path comes from mapProperties, and related layers
                        // are always removed with the variable.
                        DeleteEnvVar(envVarData.Name, envVarData.TypeID, mapProperties.ModestREnvLayersDB, true);
                        
                    }catch(Exception)
                    {
                    }
                    
                }
            }
            catch
            {
            }

        
           
        }

        /// <summary>
        /// This function checks the database structure to allow upgrading future versions of the database
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        private bool UpdateDatabaseStruct(int version)
        {
            // The steps run in order from the stored version. For example, version 2 runs steps 3,
            // 4 and 5, recording each version as it completes. A version above DATABASEVERSION
            // runs no step and no final stamp: the backup is taken and then deleted, and the
            // result is true.
            if (version == DATABASEVERSION)
                return true;

            string backupName = "";
            bool updatedOk = true;

            bool successBackup = false;
            try
            {
                //Backup
                successBackup = MakeBackupCopy(GetDBFileName(), out backupName);
                // No step runs without a backup, because a failure is undone below by copying the
                // backup over the database.
                if (!successBackup)
                {
                    throw new Exception("Error backing up envVars database. Cancelling update task");
                }

                // update sentences
                if (version < 2)
                {
                    // A failed step sets updatedOk to false before returning, and that is what
                    // makes the finally block restore the backup.
                    if (!UpdateToVersion2())
                    {
                        updatedOk = false;
                        return false;
                    }
                    // Recording each version right after its step means the version in the file
                    // always names the last step that completed.
                    WriteModestRIDDatabase(2);
                }

                if (version < 3)
                {
                    if (!UpdateToVersion3())
                    {
                        updatedOk = false;
                        return false;
                    }
                    WriteModestRIDDatabase(3);
                }
                if (version < 4)
                {
                    if (!UpdateToVersion4())
                    {
                        updatedOk = false;
                        return false;
                    }
                    WriteModestRIDDatabase(4);
                }
                if (version < 5)
                {
                    if (!UpdateToVersion5())
                    {
                        updatedOk = false;
                        return false;
                    }
                    WriteModestRIDDatabase(5);
                }

                if (version < DATABASEVERSION)
                    WriteModestRIDDatabase(); //without version the database won't be recognized later
            }
            catch
            {
                updatedOk = false;
                return false;
            }
            finally
            {
                // On success the backup is deleted. On failure it is copied back over the
                // database, undoing the partial steps together with their version stamps. Errors
                // during this cleanup are ignored.
                try
                {
                    //delete the backup or restore the database in case the operation failled
                    if (successBackup && updatedOk) File.Delete(backupName);
                    else
                    {
                        if (!updatedOk)
                        {
                            try
                            {
                                File.Copy(backupName, GetDBFileName(), true);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return true;
        }
        /// <summary>
        /// The backup goes next to the database as &lt;name&gt;_BKP_&lt;short date with "-"&gt;. On
        /// a clash, a counter is appended to the name that was already suffixed. For example, if
        /// "env_BKP_D.db" exists, the next try is "env_BKP_D_0.db", then "env_BKP_D_0_1.db". It
        /// returns false instead of throwing when the copy fails.
        /// </summary>
        public static bool MakeBackupCopy(string mapsDBfileName, out string backupName)
        {
            string dir = Path.GetDirectoryName(mapsDBfileName) + Path.DirectorySeparatorChar;
            string dateString = DateTime.Today.ToShortDateString().Replace("/", "-");
            backupName = Path.GetFileNameWithoutExtension(mapsDBfileName) + "_BKP_" + dateString + Path.GetExtension(mapsDBfileName);
            int valid = 0;
            while (File.Exists(dir + backupName))
            {
                backupName = Path.GetFileNameWithoutExtension(backupName) + "_" + valid.ToString() + Path.GetExtension(backupName);
                valid++;
            }
            backupName = dir + backupName;
            try
            {

                File.Copy(mapsDBfileName, backupName, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stamps the current DATABASEVERSION. New files and the last step of an upgrade use this
        /// form.
        /// </summary>
        public void WriteModestRIDDatabase()
        {
            WriteModestRIDDatabase(DATABASEVERSION);

        }
        public void WriteModestRIDDatabase(int version)
        {
            InsertDatainDiccionary("DatabaseID", "ModestR Envdata Database");
            InsertDatainDiccionary("DatabaseVersion", version);
            InsertDatainDiccionary("DatabaseCopyright", "(c)University of Obdedor.2014");
        }

        /// <summary>
        /// Turns the flat types table into the parent-linked one. The old table is renamed, a new
        /// one is created, the types are copied back at the top level (-1), and each variable's
        /// TypeID is filled from its old Type text. Each step checks whether it is still needed, so
        /// a rerun after a partial failure skips what is done.
        /// </summary>
        private bool UpdateToVersion2()
        {
            SQLiteConnection conexion = ConexionEnvVarDB();
            conexion.Open();
            try
            {
                // Refreshing the wait form and pumping Windows messages keeps the UI painting
                // while the upgrade runs on this thread.
                ModestRLib.ActiveWaitForm.RefreshWaitForm("Updating database to new version. Please wait a few minutes. Don't cancel this process...");
                System.Windows.Forms.Application.DoEvents();

                string myComando = "";
                if (!CheckColumExistsInTable("EnvironmentalVarTypes", "ParentTypeID"))
                {
                    AddColumnToTable("EnvironmentalVars", "TypeID", " INTEGER", false);
                    if (!CheckTableExists("EnvironmentalVarTypesOLD"))
                    {
                        myComando = "ALTER TABLE EnvironmentalVarTypes RENAME TO EnvironmentalVarTypesOLD";
                        SQLiteCommand myCommand = new SQLiteCommand(myComando, conexion);
                        myCommand.ExecuteNonQuery();
                    }
                    if (!CheckTableExists("EnvironmentalVarTypes"))
                    {
                        // This table has no D3DataSet column yet. UpdateToVersion3 adds it, which
                        // is why the steps must run in version order.
                        myComando = "Create TABLE EnvironmentalVarTypes ( " +
                                                   "VarTypeID INTEGER PRIMARY KEY , VarTypeName STRING, " +
                                                   "ParentTypeID INTEGER " +

                                                   ")";
                        SQLiteCommand myCommand = new SQLiteCommand(myComando, conexion);
                        myCommand.ExecuteNonQuery();
                    }

                }

                if (CheckTableExists("EnvironmentalVarTypesOLD"))
                {
                    //reinsert the type data
                    string fieldName = "VarType";
                    // The old table may name its column either VarType or VarTypeName, and the
                    // copy uses whichever is present.
                    if (!CheckColumExistsInTable("EnvironmentalVarTypesOLD", fieldName)) fieldName = "VarTypeName";
                    myComando = "INSERT INTO EnvironmentalVarTypes(VarTypeName, ParentTypeID) SELECT "+fieldName+", -1 FROM EnvironmentalVarTypesOLD";
                    SQLiteCommand myCommand = new SQLiteCommand(myComando, conexion);
                    myCommand.ExecuteNonQuery();

                    myComando = "DROP TABLE IF EXISTS EnvironmentalVarTypesOLD";
                    myCommand = new SQLiteCommand(myComando, conexion);
                    myCommand.ExecuteNonQuery();

                    //set the TypeID column in the Datamatrix to the proper value
                    myComando = "UPDATE EnvironmentalVars SET TypeID=(SELECT VarTypeID FROM EnvironmentalVarTypes WHERE VarTypeName=Type)";
                    // Variables whose Type text matches no folder name get a NULL TypeID from the
                    // subquery, and the inner join in getVariablesList then leaves them out.
                    myCommand = new SQLiteCommand(myComando, conexion);
                    myCommand.ExecuteNonQuery();
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
            return true;
        }

        /// <summary>
        /// Adds D3DataSet, set to 0 so existing folders are 2D, and ZValue, set to 0 for existing
        /// variables. It also makes sure both lookup indexes exist. Each addition is skipped when
        /// its column is already there.
        /// </summary>
        private bool UpdateToVersion3()
        {
            SQLiteConnection conexion = ConexionEnvVarDB();
            conexion.Open();
            try
            {
                ModestRLib.ActiveWaitForm.RefreshWaitForm("Updating database to new version. Please wait a few minutes. Don't cancel this process...");
                System.Windows.Forms.Application.DoEvents();

                string myComando = "";
                if (!CheckColumExistsInTable("EnvironmentalVarTypes", "D3DataSet"))
                {
                    AddColumnToTable("EnvironmentalVarTypes", "D3DataSet", "INTEGER", false);

                    myComando = "UPDATE EnvironmentalVarTypes SET D3DataSet=0";
                    SQLiteCommand myCommand = new SQLiteCommand(myComando, conexion);
                    myCommand.ExecuteNonQuery();

                   
                }
                if (!CheckColumExistsInTable("EnvironmentalVars", "ZValue"))
                {
                    AddColumnToTable("EnvironmentalVars", "ZValue", "FLOAT", false);

                    myComando = "UPDATE EnvironmentalVars SET ZValue=0";
                    SQLiteCommand myCommand = new SQLiteCommand(myComando, conexion);
                    myCommand.ExecuteNonQuery();


                }
                myComando = "Create INDEX IF NOT EXISTS NombreINDEX ON EnvironmentalVars(name)";
                SQLiteCommand ComandoTablaNueva = new SQLiteCommand(myComando, conexion);
                ComandoTablaNueva.ExecuteNonQuery();

                myComando = "Create INDEX IF NOT EXISTS TypeIDINDEX ON EnvironmentalVars(TypeID)";
                ComandoTablaNueva = new SQLiteCommand(myComando, conexion);
                ComandoTablaNueva.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
            return true;
        }


        /// <summary>
        /// Makes no schema change. The step still runs so that version 4 gets recorded on the way
        /// to 5.
        /// </summary>
        private bool UpdateToVersion4()
        {
            return true;
        }
        /// <summary>
        /// Adds ZValueType and sets it to 0 for existing rows. Rows read later go through
        /// IntToZValueMeaning on that stored 0.
        /// </summary>
        private bool UpdateToVersion5()
        {
            SQLiteConnection conexion = ConexionEnvVarDB();
            conexion.Open();
            try
            {
                ModestRLib.ActiveWaitForm.RefreshWaitForm("Updating database to new version. Please wait a few minutes. Don't cancel this process...");
                System.Windows.Forms.Application.DoEvents();

                string myComando = "";             

                if (!CheckColumExistsInTable("EnvironmentalVars", "ZValueType"))
                {
                    AddColumnToTable("EnvironmentalVars", "ZValueType", "INTEGER", false);

                    myComando = "UPDATE EnvironmentalVars SET ZValueType=0";
                    SQLiteCommand myCommand = new SQLiteCommand(myComando, conexion);
                    myCommand.ExecuteNonQuery();


                }

            }
            catch
            {
                return false;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
            return true;
        }



        #region XML import/export
        /// <summary>
        /// Return dictionary with Name/raster of variables
        /// </summary>
        /// <param name="mapProperties"></param>
        /// <param name="ListaSeleccionada"></param>
        /// <returns></returns>
        public static List<IRaster2D> LoadEnvironmentalVariables(MapProperties mapProperties, IEnumerable<string> ListaSeleccionada)
        {
            // The public constructor runs the full existence check and upgrade before the listing.
            // The results follow the order of ListaSeleccionada, skipping names that are not in
            // the database and using case-sensitive matching.
            ModestREnvDataDB modestREnvDataDB = new ModestREnvDataDB(mapProperties);  

            var varDict = modestREnvDataDB.getVariablesList();
            List<IRaster2D> objEnvironmentalVars = new List<IRaster2D>();
            if (ListaSeleccionada!=null && varDict!=null)
            {
                foreach (string s in ListaSeleccionada)
                {
                    if (varDict.Keys.Contains(s))
                    {
                        objEnvironmentalVars.Add(varDict[s]);
                    }
                }
            }
            return objEnvironmentalVars;
        }

        /// <summary>
        /// To be able to import XML well formated
        /// </summary>
        /// <param name="mapProperties"></param>
        /// <param name="modestREnvDataDB"></param>
        public static bool ImportFromEnvironmentalVarsXML(MapProperties mapProperties,  ModestREnvDataDB modestREnvDataDB)
        {
           
            // Returns false only when no map properties are given. A missing legacy XML file, or
            // an "XMLImported" flag already set, returns true without importing.
            if (mapProperties == null) return false;
            if (!File.Exists(mapProperties.EnvironmentalVarsFileObsolete)) return true;
         
            try
            {
                
                // Errors reading the flag are ignored, so an unreadable or missing flag leads on
                // to running the import.
                object imported = modestREnvDataDB.GetDataFromDictionary("XMLImported");
                if (imported != null && ((bool)imported))
                {
                    return true;
                }
            }
            catch { }

            // The import form receives this instance and writes the converted variables into it.
            FormUpdatingEnvVarsToRasters.Run(mapProperties, modestREnvDataDB);
            return true;


        }
        #endregion
        #region Augmenting methods

        /// <summary>
        /// Both bounds are exclusive: 1E+28 is allowed, while 8E+28 and -8E+28 are rejected. NaN
        /// fails both comparisons and so passes.
        /// </summary>
        public static bool AllowedZValue(double zv)
        {
            if(zv >= 7.922816251426434E+28)
            {
                return false;
            }
            if (zv <= -7.922816251426434E+28)
            {
                return false;
            }
            return true;
        }
        #endregion  //AugmentingMethods
    }
}
