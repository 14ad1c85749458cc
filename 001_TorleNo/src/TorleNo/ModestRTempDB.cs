using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace TorleNo
{
    /// <summary>
    /// Base de datos temporal (fichero SQLite en la carpeta temporal) para guardar bloques de bytes por clave,
    /// p.ej. cachés de variables ya procesadas. Tabla rawdatadictionary(nombre, data, comprimido).
    /// </summary>
    public class ModestRTempDB : ModestRDBBaseClass
    {
        string TempDBName = "";

        private ModestRTempDB(string file)
        {
            TempDBName = file;
        }

        public override string GetDBFileName()
        {
            return TempDBName;
        }

        /// <summary>
        /// Crea una BD temporal nueva con un nombre único en la carpeta temporal
        /// </summary>
        /// <param name="deleteOnExit">borrar el fichero al terminar el proceso?</param>
        public static ModestRTempDB CreateTempDB(bool deleteOnExit)
        {
            string file = Path.Combine(Path.GetTempPath(), "ModestRTemp_" + Guid.NewGuid().ToString("N") + ".db");
            SQLiteConnection.CreateFile(file);
            ModestRTempDB tempDB = new ModestRTempDB(file);

            SQLiteConnection conexion = tempDB.ConexionBD();
            conexion.Open();
            try
            {
                string CreateQuery = "Create TABLE rawdatadictionary (nombre string PRIMARY KEY, data Blob, comprimido integer)";
                SQLiteCommand comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();
            }
            finally
            {
                SafeCloseConection(conexion);
            }

            if (deleteOnExit)
            {
                AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                {
                    try
                    {
                        SQLiteConnection.ClearAllPools();
                        File.Delete(file);
                    }
                    catch { }
                };
            }
            return tempDB;
        }

        /// <summary>
        /// Guarda (o sustituye) un bloque de bytes con una clave
        /// </summary>
        /// <param name="dataId">clave</param>
        /// <param name="data">datos</param>
        /// <param name="comprimir">guardar los datos comprimidos?</param>
        public int InsertRawDatainDiccionary(string dataId, byte[] data, bool comprimir)
        {
            if (string.IsNullOrEmpty(dataId)) throw new ArgumentException("Empty key in InsertRawDatainDiccionary");
            if (comprimir && data != null) data = ZipUtils.Compress(data);

            SQLiteConnection conexion = ConexionBD();
            conexion.Open();
            try
            {
                string strQuery = "INSERT OR REPLACE INTO rawdatadictionary (nombre, data, comprimido) VALUES (@nombre, @data, @comprimido)";
                return ADOHelper.ExecuteNonQuery(conexion, strQuery, dataId, data, comprimir ? 1 : 0);
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Retorna el bloque de bytes guardado con una clave, o null si no existe
        /// </summary>
        public byte[] GetRawDataFromDictionary(string dataId)
        {
            SQLiteConnection conexion = ConexionBD();
            conexion.Open();
            try
            {
                string strQuery = "select data, comprimido from rawdatadictionary WHERE nombre=@nombre";
                DataSet ds = ADOHelper.ExecuteDataSet(conexion, strQuery, dataId);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return null;
                DataRow fila = ds.Tables[0].Rows[0];
                if (fila["data"] == DBNull.Value) return null;
                byte[] data = (byte[])fila["data"];
                if (long.Parse(fila["comprimido"].ToString()) == 1) data = ZipUtils.DeCompress(data);
                return data;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }
    }
}
