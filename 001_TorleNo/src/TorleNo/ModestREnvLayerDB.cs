/*
 * Stores composite environmental layers in a SQLite file: 2D layers go in EnvironmentalLayers and
 * 3D layers in EnvironmentalLayers3D. Each row is keyed by a unique Name and holds the compressed
 * packed layer plus serialized variable lists. Opening through the public constructors creates the
 * file if asked, then upgrades its schema to DATABASEVERSION, backing the file up first and
 * restoring it when an upgrade step reports failure. Each operation opens its own connection and
 * closes it with SafeCloseConection. Listing reads only descriptions, and the cleanup methods use
 * those lists to delete layers whose source variables no longer exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using ModestRLib.EnvLayers;
using System.Data;
using ModestRLib.EnvLayer2D;
using System.IO;

namespace TorleNo
{
    /// <summary>
    ///  Clase para almacenamiento de capas ambientales en una base de datos SQLite
    /// </summary>
    public class ModestREnvLayerDB: ModestRDBBaseClass
    {
        /// <summary>
        /// Target schema version; UpdateDatabaseStruct returns at once when the file already
        /// reports this number.
        /// </summary>
        public const int DATABASEVERSION = 2;
        #region Variables internas de clase
        /// <summary>
        /// Path of the SQLite file, returned through the GetDBFileName override.
        /// </summary>
        string DBFileName = "";
        #endregion

        // Sólo se llama dentro de esta clase como privado
        private ModestREnvLayerDB()
        {
        }

        /// <summary>
        /// Opens the layer database whose path is stored in the map properties.
        /// </summary>
        public ModestREnvLayerDB(MapProperties mapProperties, bool CreateifNotExist)
            : this(mapProperties.ModestREnvLayersDB, CreateifNotExist)
        {
        }

        /// <summary>
        /// Throws when the file is missing and creation is not allowed, or when the version check
        /// and upgrade do not succeed.
        /// </summary>
        public ModestREnvLayerDB(string envLayerDBName, bool CreateifNotExist)
        {
            DBFileName = envLayerDBName;
            if (!File.Exists(envLayerDBName))
            {
                if (CreateifNotExist)
                {
                    CreateEnVarsDB(envLayerDBName);
                }
                else
                {
                    throw new Exception("File do not exist");
                }
            }
            // The version check runs for both newly created and existing files.
            if (!UpdateDatabaseStruct(CheckDatabaseVersion())) throw new Exception(envLayerDBName + " cannot be updated to a valid ModestR compounded environmental layers database");
        }

        public override string GetDBFileName()
        {
            return DBFileName;
        }

        /// <summary>
        /// Devuelve la cadena de conexión para SQLite
        /// </summary>
        public string CadenaConexionEnvVarDB()
        {
            return base.CadenaConexionBD();
        }


        /// <summary>
        /// Each call returns a new, unopened connection; callers open it and release it with
        /// SafeCloseConection.
        /// </summary>
        public SQLiteConnection ConexionEnvLayerDB()
        {
            return new SQLiteConnection(CadenaConexionEnvVarDB());
        }

        string getTableFor(EnvLayerType t)
        {
            // Every kind other than Layer2D maps to the 3D table.
            if (t == EnvLayerType.Layer2D) return "EnvironmentalLayers"; else return "EnvironmentalLayers3D";
        }

        string getTableFor(IEnvironmentalLayer layer)
        {
            // Chooses by runtime class: only EnvironmentalPolarMatrix2D goes to the 2D table, and
            // any other layer goes to the 3D one.
            if (layer is EnvironmentalPolarMatrix2D) return "EnvironmentalLayers"; else return "EnvironmentalLayers3D";
        }


        #region Creacion de base de datos SQLite


        /// <summary>
        /// Creates the file and both tables, then writes the ID entries. It goes through the
        /// private constructor, so no version check runs here.
        /// </summary>
        public static ModestREnvLayerDB CreateEnVarsDB(string FilePathnewDB)
        {
            //1.- Creación de fichero y tablas
            SQLiteConnection.CreateFile(FilePathnewDB);
            ModestREnvLayerDB enviBD = new ModestREnvLayerDB();
            enviBD.DBFileName = FilePathnewDB;
            SQLiteConnection connectionBd = enviBD.ConexionEnvLayerDB();
            connectionBd.Open();

            // Name is UNIQUE, which InsertEnvLayer relies on to reject duplicates. CreationDate
            // holds DateTime.ToBinary values, and the list columns hold serialized objects.
            string sql = "Create TABLE EnvironmentalLayers ( ID INTEGER PRIMARY KEY ASC,  Name STRING UNIQUE, Description STRING, CreationDate INTEGER, UsedVarList BLOB, OrigVarList BLOB, Data BLOB )";
            SQLiteCommand cmd = new SQLiteCommand(sql, connectionBd);
            cmd.ExecuteNonQuery();

            sql = "Create TABLE EnvironmentalLayers3D ( ID INTEGER PRIMARY KEY ASC,  Name STRING UNIQUE, Description STRING, CreationDate INTEGER, UsedVarList BLOB, OrigVarList BLOB, Data BLOB )";
            cmd = new SQLiteCommand(sql, connectionBd);
            cmd.ExecuteNonQuery();

            SafeCloseConection(connectionBd);
            // Runs after the connection is closed and records the database ID and version as
            // dictionary entries.
            enviBD.WriteModestRIDDatabase();

            return enviBD;
        }

        #endregion

        #region Insercion
        /// <summary>
        /// Inserta un registro nuevo en la base de datos
        /// </summary>
        /// <param name="LayerData"></param>
        public void InsertEnvLayer(IEnvironmentalLayer LayerData)
        {
            string sql;
            SQLiteConnection cnn = ConexionEnvLayerDB();
            cnn.Open();
            try
            {
                List<string> UsedVarList = LayerData.getUsedVarList();
                List<string> OrigVarList = LayerData.getOriginalVarList();
                // The table is chosen from the layer's class, so a 2D and a 3D layer may share a
                // name.
                sql = "INSERT INTO " + getTableFor(LayerData) + " ( Name, Description, UsedVarList, OrigVarList, Data, CreationDate) VALUES ( @Name, @Description, @UsedVarList, @OrigVarList, @Data, @CreationDate)";
                DateTime createdate = DateTime.Now;
                // The packed layer is compressed before storage; GetEnvLayer decompresses and then
                // unpacks it, the reverse order.
                byte[] data = ZipUtils.Compress(LayerData.Pack());
                // Values are listed in the same order as the @ placeholders. CreationDate is
                // stored as the ToBinary long, which GetFullList decodes with FromBinary.
                ADOHelper.ExecuteNonQuery(cnn,
                    sql,
                    LayerData.Name,
                    LayerData.Description,
                    Utils.SerializeObject(UsedVarList),
                    Utils.SerializeObject(OrigVarList),
                    data,
                    createdate.ToBinary());
            }
            catch
            {
                // On any failure the name is looked up. If it is already taken, a readable
                // duplicate-name error replaces the original; otherwise the original exception is
                // rethrown unchanged.
                long num = (long)ADOHelper.ExecuteScalar(cnn, "select count(*) from " + getTableFor(LayerData) + " where Name=@Name", LayerData.Name);
                if (num > 0) throw new Exception("Error: this layer name already exists. Use another name.");
                throw;
            }
            finally
            {
                SafeCloseConection(cnn);
            }
        }

        #endregion

        #region CheckEx

        /// <summary>
        /// Loads one full layer: it reads the row with exactly this name, decompresses the Data
        /// blob and unpacks it as a 2D or 3D matrix according to t. A name with no row makes
        /// Rows[0] throw, and a null blob throws a readable error.
        /// </summary>
        public IEnvironmentalLayer GetEnvLayer(string name, EnvLayerType t)
        {
            SQLiteConnection cnn = ConexionEnvLayerDB();
            cnn.Open();
            try
            {
            string sql = "select * from " + getTableFor(t) + " where Name=@Name";
            DataSet ds = ADOHelper.ExecuteDataSet(cnn, sql, name);
            DataRow data = ds.Tables[0].Rows[0];

            if (data["Data"] == DBNull.Value || data["Data"] == null)
            {
                throw new Exception("Error: this layer is empty or cannot be loaded");
            }

            byte[] compressedArray = (byte[])data["Data"];
            byte[] arrayDescomprimido = ZipUtils.DeCompress(compressedArray);
            IEnvironmentalLayer envLayer;
            if (t == EnvLayerType.Layer2D)
                envLayer = EnvironmentalPolarMatrix2D.UnPack(arrayDescomprimido, true);
            else envLayer = ModestRLib.EnvLayer3D.EnvironmentalPolarMatrix3D.UnPack(arrayDescomprimido, true);

            // Name and Description come from the row, not from the packed bytes, so a rename
            // through UpdateEnvLayer shows up even though the blob is unchanged.
            envLayer.Name = data["Name"].ToString();
            envLayer.Description = data["Description"].ToString();
            return envLayer;
            }
            finally
            {
                SafeCloseConection(cnn);
            }

        }

        /// <summary>
        /// Obtiene una capa ambiental 2D cargando los datos de la base de datos
        /// </summary>
        /// <param name="name"></param>
        public EnvironmentalPolarMatrix2D GetEnvLayer2D(string name)
        {
            return GetEnvLayer(name, EnvLayerType.Layer2D) as EnvironmentalPolarMatrix2D;
        }


        public ModestRLib.EnvLayer3D.EnvironmentalPolarMatrix3D GetEnvLayer3D(string name)
        {
            return GetEnvLayer(name, EnvLayerType.Layer3D) as ModestRLib.EnvLayer3D.EnvironmentalPolarMatrix3D;
        }
        #endregion

        #region Listados

        /// <summary>
        /// Concatenates the 2D descriptions followed by the 3D ones. Unlike GetFullList, it returns
        /// an empty list rather than null when both tables are empty.
        /// </summary>
        public List<EnvironmentalLayerDescrip> GetFull2D3DList()
        {
            List<EnvironmentalLayerDescrip> l = new List<EnvironmentalLayerDescrip>();
            List<EnvironmentalLayerDescrip> l1 = GetFullList(EnvLayerType.Layer2D);
            List<EnvironmentalLayerDescrip> l2 = GetFullList(EnvLayerType.Layer3D);
            if (l1 != null) l.AddRange(l1);
            if (l2 != null) l.AddRange(l2);
            return l; 
        }


        /// <summary>
        /// Obtiene las descripciones de las capas ambientales de la base de datos.
        /// De cara a mayor eficiencia, no se obtienen los datos
        /// </summary>
        /// <returns>Lista de descripciones de capas, o null si no hay ninguna</returns>
        public List<EnvironmentalLayerDescrip> GetFullList(EnvLayerType t)
        {
            string sql;
            List<EnvironmentalLayerDescrip> l = null;
            SQLiteConnection cnn = ConexionEnvLayerDB();
            cnn.Open();
            DataSet ds = new DataSet("ResultadoSQL");
            string tableName = getTableFor(t);
            
                sql = "SELECT Name, Description,UsedVarList,OrigVarList,CreationDate FROM " + tableName;
                SQLiteCommand command = new SQLiteCommand(sql, cnn);
                SQLiteDataAdapter dA = new SQLiteDataAdapter(command);
                dA.Fill(ds, "Datos");
                if (ds.Tables[0].Rows.Count > 0)
                {
                    l = new List<EnvironmentalLayerDescrip>();
                    foreach (DataRow fila in ds.Tables[0].Rows)
                    {
                        EnvironmentalLayerDescrip e = new EnvironmentalLayerDescrip();
                        e.Name = fila["Name"].ToString();
                        e.Description = fila["Description"].ToString();
                        // A null list column keeps the empty list created by the field
                        // initializer, so callers can test OrigVarList without a null check.
                        if ((fila["UsedVarList"] != DBNull.Value) && (fila["UsedVarList"] != null))
                        {
                            e.UsedVarList = (List<string>)Utils.UnSerializeObject((byte[])fila["UsedVarList"]);
                        }
                        if ((fila["OrigVarList"] != DBNull.Value) && (fila["OrigVarList"] != null))
                        {
                            e.OrigVarList = (List<string>)Utils.UnSerializeObject((byte[])fila["OrigVarList"]);
                        }
                        // The stored long is read back as text and parsed; a non-numeric value
                        // makes long.Parse throw.
                        e.CreationDate = DateTime.FromBinary(long.Parse(fila["CreationDate"].ToString()));
                        // LayerType is not stored in the row; it is taken from the table that was
                        // read.
                        e.LayerType = t;
                        l.Add(e);
                    }
                }
          
            SafeCloseConection(cnn);
            return l;
        }

        public List<EnvironmentalLayerDescrip> GetFull2DList()
        {
            return GetFullList(EnvLayerType.Layer2D);
        }

        public List<EnvironmentalLayerDescrip> GetFull3DList()
        {
            return GetFullList(EnvLayerType.Layer3D);
        }

        public bool EnvLayerExists(string name, EnvLayerType t)
        {
            SQLiteConnection cnn = ConexionEnvLayerDB();
            cnn.Open();
            try
            {
                string sql = "select count(*) from " + getTableFor(t) + " where Name=@Name";
                // Matches the trimmed argument, so spaces around the query do not matter, but a
                // stored name that has surrounding spaces will not match.
                long num = (long)ADOHelper.ExecuteScalar(cnn, sql, name.Trim());
                return num > 0;
            }
            finally
            {
                SafeCloseConection(cnn);
            }
        }

        public bool Env2DLayerExists(string name)
        {
            return EnvLayerExists(name, EnvLayerType.Layer2D);
        }

        public bool Env3DLayerExists(string name)
        {
            return EnvLayerExists(name, EnvLayerType.Layer3D);
        }
        #endregion

        #region Modificación
        /// <summary>
        /// Actualiza los datos de un registro en concreto
        /// </summary>
        /// <param name="layerID"></param>
        /// <param name="LayerDescrip"></param>
        public void UpdateEnvLayer(string layerID, EnvironmentalLayerDescrip LayerDescrip, EnvLayerType t)
        {
            string sql;
            SQLiteConnection cnn = ConexionEnvLayerDB();
            cnn.Open();
            try
            {
                // Only Name and Description change, and the row is found by its old name in
                // layerID. A new name already in use is rejected by the UNIQUE constraint.
                sql = "UPDATE " + getTableFor(t) + " SET Name=@Name, Description=@Description  WHERE Name=@OldName";
                // Arguments follow the placeholder order @Name, @Description, @OldName.
                ADOHelper.ExecuteNonQuery(cnn,
                    sql,
                   LayerDescrip.Name,
                   LayerDescrip.Description,
                   layerID);
            }
            finally
            {
                SafeCloseConection(cnn);
            }
        }

        public void UpdateEnv2DLayer(string layerID, EnvironmentalLayerDescrip LayerDescrip)
        {
            this.UpdateEnvLayer(layerID, LayerDescrip, EnvLayerType.Layer2D);
        }

        public void UpdateEnv3DLayer(string layerID, EnvironmentalLayerDescrip LayerDescrip)
        {
            this.UpdateEnvLayer(layerID, LayerDescrip, EnvLayerType.Layer3D);
        }

        #endregion

        #region Borrado

        public void DeleteEnvLayer(string envlayer, EnvLayerType t)
        {
            DeleteEnvLayers(new string[] { envlayer }.ToList(), t);
        }


        public void DeleteEnvLayers(List<string> EnvLayersToDelete, EnvLayerType t)
        {
            // A null or empty list returns without opening a connection.
            if (EnvLayersToDelete == null || EnvLayersToDelete.Count == 0) return;
            SQLiteConnection cnn = ConexionEnvLayerDB();
            cnn.Open();
            try
            {
            string sql;
            SQLiteCommand cmd;

            // Names are built into the SQL text as literals, so each single quote is doubled to
            // keep one name as one literal; for example a'b becomes a''b.
            string idList = StringUtils.ConvertStringListToCommaSeparated(EnvLayersToDelete.Select(e => e == null ? null : e.Replace("'", "''")),
                        true,
                        '\'');

            sql = "DELETE FROM " + getTableFor(t) + " WHERE Name IN (" + idList + ")"; ;
            cmd = new SQLiteCommand(sql, cnn);
            cmd.ExecuteNonQuery();
            // A second pass deletes by the trimmed names, so a row stored under the trimmed form
            // is removed too; for example, ' soil ' deletes both ' soil ' and 'soil'.
            idList = StringUtils.ConvertStringListToCommaSeparated(EnvLayersToDelete.Select(e=>e.Trim().Replace("'", "''")),
                        true,
                        '\'');
            sql = "DELETE FROM " + getTableFor(t) + " WHERE Name IN (" + idList + ")"; ;
            cmd = new SQLiteCommand(sql, cnn);
            cmd.ExecuteNonQuery();
            }
            finally
            {
                SafeCloseConection(cnn);
            }
        }

        public void DeleteEnv2DLayers(List<string> envLayersToDelete)
        {
            DeleteEnvLayers(envLayersToDelete, EnvLayerType.Layer2D);
        }

        public void DeleteEnv3DLayers(List<string> envLayersToDelete)
        {
            DeleteEnvLayers(envLayersToDelete, EnvLayerType.Layer3D);
        }


        #endregion

        #region Cross Variable data

        public void Delete3DEnvLayersUsingVariable(string variable)
        {
            Delete3DEnvLayersUsingVariables(new string[] { variable }.ToList());
        }

        /// <summary>
        /// Deletes every 3D layer whose OrigVarList contains any of the given variables. Any
        /// exception is swallowed, so a failure goes unreported.
        /// </summary>
        public void Delete3DEnvLayersUsingVariables(List<string> variableNames)
        {
            try
            {
                List<EnvironmentalLayerDescrip> full3DList = GetFull3DList();
                List<string> envLayersToDelete = new List<string>();
                foreach (EnvironmentalLayerDescrip op in full3DList.Where(op => op.OrigVarList.Exists(v => variableNames.Contains(v))))
                {
                    envLayersToDelete.Add(op.Name);
                }
                this.DeleteEnv3DLayers(envLayersToDelete);
            }
            catch
            {
            }
        }

        public void Delete2DEnvLayersUsingVariable(string variable)
        {
            Delete2DEnvLayersUsingVariables((new string[] { variable }).ToList());
        }

        /// <summary>
        /// The 2D counterpart: it deletes 2D layers whose OrigVarList contains any given variable,
        /// and it also swallows exceptions.
        /// </summary>
        public void Delete2DEnvLayersUsingVariables(List<string> variableNames)
        {
            try
            {
                List<EnvironmentalLayerDescrip> full2DList = GetFull2DList();
                List<string> envLayersToDelete = new List<string>();
                foreach (EnvironmentalLayerDescrip op in full2DList.Where(op => op.OrigVarList.Exists(v => variableNames.Contains(v))))
                {
                    envLayersToDelete.Add(op.Name);
                }
                this.DeleteEnv2DLayers(envLayersToDelete);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes layers whose sources are gone. A 2D layer is kept only when every OrigVarList
        /// entry is a current variable name, and a 3D layer only when every entry is among the 3D
        /// type values of the data database. All steps share one try, so an error swallows the rest
        /// of the cleanup.
        /// </summary>
        public void CheckAndCleanDB(MapProperties mapProperties)
        {
            try
            {
                ModestREnvDataDB envVarMemoryDB = new ModestREnvDataDB(mapProperties);
                HashSet<string> fullVarsList = envVarMemoryDB.getVariableNamesList();
                // Compares against the values of the type map, not its keys.
                List<string> full3DTypesList = envVarMemoryDB.Get3DTypeIDs().Values.ToList();
                List<EnvironmentalLayerDescrip> full2DList = GetFull2DList();
                List<string> envLayersToDelete = new List<string>();
                foreach (EnvironmentalLayerDescrip op in full2DList ?? new List<EnvironmentalLayerDescrip>())
                {
                    if (op.OrigVarList.Exists(v => !fullVarsList.Contains(v)))
                        envLayersToDelete.Add(op.Name);
                }
                this.DeleteEnv2DLayers(envLayersToDelete);

                envLayersToDelete = new List<string>();
                List<EnvironmentalLayerDescrip> full3DList = GetFull3DList();
                foreach (EnvironmentalLayerDescrip op in full3DList)
                {
                    if (op.OrigVarList.Exists(v => !full3DTypesList.Contains(v)))
                        envLayersToDelete.Add(op.Name);
                }
                this.DeleteEnv3DLayers(envLayersToDelete);
            }
            catch
            {
            }
        }
        #endregion



        #region Update database structure from previous versions
        /// <summary>
        /// Upgrades an older file in place. A backup is made first; it is deleted when the upgrade
        /// succeeds, and it is copied back over the database when the upgrade fails. Returns true
        /// at once when the version already matches, and false when the backup or an upgrade step
        /// throws.
        /// </summary>
        bool UpdateDatabaseStruct(int version)
        {
            if (version == DATABASEVERSION) return true;
            string BackupFilePath = ""; bool goodresult = true; bool backupSuccess = false;
            try
            {
                backupSuccess = MakeBackupCopy(GetDBFileName(), out BackupFilePath);
                if (!backupSuccess)
                {
                    throw new Exception("Error backing up shapes database. Cancelling update task");
                }

                // Each step is guarded by the version it upgrades from, so a file several versions
                // behind runs every step it needs in turn.
                if (version < 2)
                {
                    if (!UpdateToVersion2()) goodresult = false;
                }

                // After the steps, the stored ID and version entries are rewritten.
                if (version  < DATABASEVERSION)
                    WriteModestRIDDatabase();

            }
            catch
            {
                goodresult = false;
                return false;
            }
            finally
            {
                // Errors while deleting or restoring the backup are ignored so they do not replace
                // the return value.
                try
                {
                    if (backupSuccess && goodresult)
                        File.Delete(BackupFilePath);
                    else if (!goodresult)
                    {
                        try { File.Copy(BackupFilePath, GetDBFileName(), true); }
                        catch { }
                    }
                }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// Copies the file beside itself, named from the base name, _BKP_ and today's short date
        /// with slashes turned into dashes. While that name exists, _n is appended to the previous
        /// candidate, so the names run name_BKP_D.db, name_BKP_D_0.db, name_BKP_D_0_1.db. Returns
        /// false instead of throwing when the copy fails; backupName is set either way.
        /// </summary>
        public static bool MakeBackupCopy(string mapsDBfileName, out string backupName)
        {
            string dir = Path.GetDirectoryName(mapsDBfileName) + Path.DirectorySeparatorChar;
            string backupDate = DateTime.Today.ToShortDateString().Replace("/", "-");
            backupName = Path.GetFileNameWithoutExtension(mapsDBfileName) + "_BKP_" + backupDate + Path.GetExtension(mapsDBfileName);
            int n = 0;
            while (File.Exists(dir + backupName))
            {
                backupName = Path.GetFileNameWithoutExtension(backupName) + "_" + n.ToString() + Path.GetExtension(backupName);
                ++n;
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

        private bool UpdateToVersion2()
        {
            SQLiteConnection cnn = ConexionEnvLayerDB();
            cnn.Open();
            // Adds the 3D table for files below version 2; IF NOT EXISTS lets it run on a file
            // that already has the table.
            string sql = "Create TABLE IF NOT EXISTS EnvironmentalLayers3D ( ID INTEGER PRIMARY KEY ASC,  Name STRING UNIQUE, Description STRING, CreationDate INTEGER, UsedVarList BLOB, OrigVarList BLOB, Data BLOB )";
            SQLiteCommand cmd = new SQLiteCommand(sql, cnn);
            cmd.ExecuteNonQuery();
            SafeCloseConection(cnn);
            return true;
        }


        public void WriteModestRIDDatabase()
        {
            InsertDatainDiccionary("DatabaseID", "ModestR Envlayer Database");
            InsertDatainDiccionary("DatabaseVersion", 2);
            InsertDatainDiccionary("DatabaseCopyright", "(c)University of Obdedor.2014");
        }
        #endregion
    }
}
