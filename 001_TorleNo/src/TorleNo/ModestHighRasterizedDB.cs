using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace TorleNo
{
    /// <summary>
    /// Clase para trabajar con la base de datos de celdas de 1ºx1º rasterizadas en alta precisión (HPDegreeRasterCell).
    /// Tabla HPCells: una fila por celda (CellID = floor(lon+180) + floor(lat+90)*360) con la celda empaquetada en data.
    /// Los pixels por minuto de la BD se guardan en el diccionario de datos (PixelsPerMinute).
    /// </summary>
    public class ModestHighRasterizedDB : ModestRDBBaseClass
    {
        public const int DATABASEVERSION = 1;
        private const int PACKVERSION = 1;

        string HPRasterDBName = "";

        // conexión de lectura de celdas, abierta en la primera lectura y usada bajo bloqueo
        SQLiteConnection conexionReadCells = null;

        public ModestHighRasterizedDB(string file)
        {
            HPRasterDBName = file;
        }

        ~ModestHighRasterizedDB()
        {
            SafeCloseConection(conexionReadCells);
        }

        public override string GetDBFileName()
        {
            return HPRasterDBName;
        }

        /// <summary>
        /// Función que crea una nueva BD de celdas de alta precisión con un nombre de fichero dado y le inserta la estructura de tablas
        /// </summary>
        /// <param name="file">Ruta y nombre dado de la nueva BD</param>
        /// <param name="pixelsPerMinute">precisión de las celdas que guardará</param>
        public static ModestHighRasterizedDB CreateHPRasterDB(string file, int pixelsPerMinute)
        {
            if (pixelsPerMinute <= 0) throw new Exception("Pixels per minute must be greater than zero");
            SQLiteConnection.CreateFile(file);
            ModestHighRasterizedDB HPDB = new ModestHighRasterizedDB(file);

            SQLiteConnection conexion = HPDB.ConexionBD();
            conexion.Open();
            try
            {
                string CreateQuery = "Create TABLE HPCells (CellID INTEGER PRIMARY KEY, data Blob)";
                SQLiteCommand comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();
            }
            finally
            {
                SafeCloseConection(conexion);
            }

            HPDB.InsertDatainDiccionary("DatabaseID", "ModestR High Precision Raster Database");
            HPDB.InsertDatainDiccionary("DatabaseVersion", DATABASEVERSION);
            HPDB.InsertDatainDiccionary("PixelsPerMinute", pixelsPerMinute);
            return HPDB;
        }

        /// <summary>
        /// Pixels por minuto de las celdas de la BD, o -1 si la BD no lo indica
        /// </summary>
        public int GetPixelsPerMinute()
        {
            object ppm = GetDataFromDictionary("PixelsPerMinute");
            if (ppm == null) return -1;
            return (int)ppm;
        }

        public bool CellExists(int cellId)
        {
            SQLiteConnection conexion = ConexionBD();
            conexion.Open();
            try
            {
                long cuenta = (long)ADOHelper.ExecuteScalar(conexion, "select count(*) from HPCells where CellID=@CellID", cellId);
                return cuenta > 0;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Guarda una celda en la BD
        /// </summary>
        /// <param name="cell">celda</param>
        /// <param name="overwrite">sustituir la celda si ya existe? (si no, una celda repetida da error)</param>
        public void InsertCell(HPDegreeRasterCell cell, bool overwrite)
        {
            HPDegreeRasterCell.PackedDegreeCell packed = cell.Pack();
            if (!packed.Full && packed.PixelsPerMinute != GetPixelsPerMinute())
                throw new Exception("Error en InsertCell: se intenta insertar una celda con un valor de pixels por minuto diferente del de la BD");
            byte[] data = ZipUtils.Compress(PackCell(packed));

            SQLiteConnection conexion = ConexionBD();
            conexion.Open();
            try
            {
                string entryComand = (overwrite ? "INSERT OR REPLACE" : "INSERT") + " INTO HPCells (CellID, data) VALUES (@CellID, @data)";
                ADOHelper.ExecuteNonQuery(conexion, entryComand, cell.CellID, data);
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Retorna una celda a través de la caché compartida de celdas de alta precisión
        /// </summary>
        public HPDegreeRasterCell GetHPRasterCell(int cellId)
        {
            return ModestHighRasterizedDBCache.GetHPCellsDBCache().getHPRasterCell(cellId, this);
        }

        /// <summary>
        /// Lee una celda de la BD
        /// </summary>
        /// <exception cref="Exception">si la celda no está en la BD</exception>
        public HPDegreeRasterCell UnCachedGetHPRasterCell(int cellId)
        {
            object data;
            lock (this)
            {
                if ((conexionReadCells == null) || (conexionReadCells.State != ConnectionState.Open))
                {
                    SafeCloseConection(conexionReadCells);
                    conexionReadCells = ConexionBD();
                    conexionReadCells.Open();
                }
                data = ADOHelper.ExecuteScalar(conexionReadCells, "select data from HPCells where CellID=@CellID", cellId);
            }
            if (data == null || data == DBNull.Value) throw new Exception("Cell " + cellId.ToString() + " not found in database " + Path.GetFileName(GetDBFileName()));
            return HPDegreeRasterCell.UnPack(UnPackCell(ZipUtils.DeCompress((byte[])data)));
        }

        #region Empaquetado de celdas

        private static void PackDictionary(BinaryWriter writer, Dictionary<PolygonType, byte[]> dict)
        {
            if (dict == null)
            {
                writer.Write(0);
                return;
            }
            writer.Write(dict.Count);
            foreach (KeyValuePair<PolygonType, byte[]> kv in dict)
            {
                writer.Write((int)kv.Key);
                byte[] bytes = kv.Value ?? new byte[0];
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }

        private static Dictionary<PolygonType, byte[]> UnPackDictionary(BinaryReader reader)
        {
            Dictionary<PolygonType, byte[]> dict = new Dictionary<PolygonType, byte[]>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                PolygonType type = (PolygonType)reader.ReadInt32();
                int length = reader.ReadInt32();
                dict.Add(type, reader.ReadBytes(length));
            }
            return dict;
        }

        /// <summary>
        /// Empaqueta una celda: versión, Full, tipo por defecto, id, pixels por minuto y los datos de polígonos y líneas por tipo
        /// </summary>
        public static byte[] PackCell(HPDegreeRasterCell.PackedDegreeCell packed)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(PACKVERSION);
                writer.Write(packed.Full);
                writer.Write((int)packed.DefaultPolyType);
                writer.Write(packed.CellId);
                writer.Write(packed.PixelsPerMinute);
                PackDictionary(writer, packed.PackedPolyData);
                PackDictionary(writer, packed.PackedLineData);
                writer.Flush();
                return ms.ToArray();
            }
        }

        public static HPDegreeRasterCell.PackedDegreeCell UnPackCell(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                int version = reader.ReadInt32();
                if (version > PACKVERSION) throw new Exception("HP raster cell stored with a newer format than this software version");
                HPDegreeRasterCell.PackedDegreeCell packed = new HPDegreeRasterCell.PackedDegreeCell();
                packed.Full = reader.ReadBoolean();
                packed.DefaultPolyType = (PolygonType)reader.ReadInt32();
                packed.CellId = reader.ReadInt32();
                packed.PixelsPerMinute = reader.ReadInt32();
                packed.PackedPolyData = UnPackDictionary(reader);
                packed.PackedLineData = UnPackDictionary(reader);
                return packed;
            }
        }

        #endregion
    }
}
