using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// Clase para trabajar con la base de datos de taxonomía y mapas de especies.
    /// Tabla taxonomia: una fila por especie con los nombres e identificadores de cada nivel (clase, orden, familia, género, especie).
    /// Tabla mapas: un mapa por especie (especieID), con el fichero de operaciones (macrofile), el mapa rasterizado (data),
    /// las áreas por hábitat (AreaData) y sus datos resumen.
    /// </summary>
    public class ModestRDB : ModestRDBBaseClass
    {
        public const int DATABASEVERSION = 1;

        /// <summary>
        /// Consulta que une cada mapa con la taxonomía de su especie (columnas que leen MapsClasses)
        /// </summary>
        private const string SELECTMAPAS = "SELECT * FROM taxonomia INNER JOIN mapas USING (especieID)";

        string ModestRDBName = "";

        private ModestRDB(string dbFile)
        {
            ModestRDBName = dbFile;
        }

        public override string GetDBFileName()
        {
            return ModestRDBName;
        }

        /// <summary>
        /// Función que crea una nueva BD de mapas de especies con un nombre de fichero dado y le inserta la estructura de tablas
        /// </summary>
        /// <param name="FilePathnewDB">Ruta y nombre dado de la nueva BD</param>
        public static ModestRDB CreateModestRDB(string FilePathnewDB)
        {
            SQLiteConnection.CreateFile(FilePathnewDB);
            ModestRDB mapsDB = new ModestRDB(FilePathnewDB);

            SQLiteConnection conexion = mapsDB.ConexionBD();
            conexion.Open();
            try
            {
                string CreateQuery = "Create TABLE taxonomia (especieID INTEGER PRIMARY KEY ASC, especie TEXT, generoID integer, genero TEXT, familiaID integer, familia TEXT, ordenID integer, orden TEXT, claseID integer, clase TEXT)";
                SQLiteCommand comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();

                CreateQuery = "Create TABLE mapas (especieID INTEGER PRIMARY KEY, macrofile Blob, processed integer, data Blob, AreaData Blob, tipo_especie integer, " +
                              "latitudminima Real, latitudmaxima Real, longitudminima Real, longitudmaxima Real, Area Real, PatchIndex Real, ConvexHullArea Real, EOOArea Real, " +
                              "AlphaShapeParam Real, EOOMode integer, referencemapversion TEXT, processDate integer, insertDate integer)";
                comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();

                CreateQuery = "Create INDEX IF NOT EXISTS EspecieINDEX ON taxonomia(especie)";
                comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();
            }
            finally
            {
                SafeCloseConection(conexion);
            }

            mapsDB.InsertDatainDiccionary("DatabaseID", "ModestR Species Maps Database");
            mapsDB.InsertDatainDiccionary("DatabaseVersion", DATABASEVERSION);
            return mapsDB;
        }

        /// <summary>
        /// Abre una BD de mapas de especies existente
        /// </summary>
        /// <param name="owner">ventana sobre la que mostrar los errores</param>
        /// <param name="dbFile">fichero de la BD; si es vacío se usa el de las propiedades del mapa</param>
        /// <param name="mapProperties">propiedades del mapa</param>
        /// <param name="showErrors">mostrar un mensaje si no se puede abrir?</param>
        /// <returns>la BD o null si no existe o no es una BD de mapas</returns>
        public static ModestRDB GetModestRDB(Form owner, string dbFile, MapProperties mapProperties, bool showErrors)
        {
            try
            {
                if (string.IsNullOrEmpty(dbFile) && mapProperties != null) dbFile = mapProperties.TaxoDBFile;
                if (string.IsNullOrEmpty(dbFile) || !File.Exists(dbFile))
                    throw new Exception("Database file not found: " + dbFile);
                ModestRDB mapsDB = new ModestRDB(dbFile);
                if (!mapsDB.CheckTableExists("taxonomia") || !mapsDB.CheckTableExists("mapas"))
                    throw new Exception("File is not a ModestR species maps database: " + dbFile);
                if (mapsDB.CheckDatabaseVersion() > DATABASEVERSION)
                    throw new Exception("ModestR species maps database has a format newer than your ModestR software version.");
                return mapsDB;
            }
            catch (Exception ex)
            {
                if (showErrors)
                    MessageBoxWF.Show(owner, "Species maps database cannot be opened. " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        #region Taxonomía

        private static Taxonomia TaxonomyFromRow(DataRow fila)
        {
            Taxonomia result = new Taxonomia();
            result.EspecieID = long.Parse(fila["especieID"].ToString());
            result.GeneroID = long.Parse(fila["generoID"].ToString());
            result.FamiliaID = long.Parse(fila["familiaID"].ToString());
            result.OrdenID = long.Parse(fila["ordenID"].ToString());
            result.ClaseID = long.Parse(fila["claseID"].ToString());
            result.Especie = fila["especie"].ToString();
            result.Genero = fila["genero"].ToString();
            result.Familia = fila["familia"].ToString();
            result.Orden = fila["orden"].ToString();
            result.Clase = fila["clase"].ToString();
            return result;
        }

        private DataTable Consulta(string query, params object[] parametros)
        {
            SQLiteConnection conexion = ConexionBD();
            conexion.Open();
            try
            {
                DataSet ds = ADOHelper.ExecuteDataSet(conexion, query, parametros);
                return ds.Tables[0];
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        private Taxonomia GetTaxonomy(string where, object valor, string descripcion, bool throwOnError)
        {
            try
            {
                DataTable tabla = Consulta("SELECT * FROM taxonomia WHERE " + where, valor);
                if (tabla.Rows.Count == 0) throw new Exception("Species not found in taxonomy database: " + descripcion);
                return TaxonomyFromRow(tabla.Rows[0]);
            }
            catch
            {
                if (throwOnError) throw;
                return null;
            }
        }

        /// <summary>
        /// Retorna la taxonomía de una especie dado su identificador
        /// </summary>
        /// <returns>taxonomía o null (o excepción si throwOnError) si no existe</returns>
        public Taxonomia GetTaxonomyOfSpecies(long especieID, bool throwOnError)
        {
            return GetTaxonomy("especieID=@especieID", especieID, especieID.ToString(), throwOnError);
        }

        /// <summary>
        /// Retorna la taxonomía de una especie dado su nombre
        /// </summary>
        /// <returns>taxonomía o null (o excepción si throwOnError) si no existe</returns>
        public Taxonomia GetTaxonomyOfSpecies(string especie, bool throwOnError)
        {
            if (string.IsNullOrWhiteSpace(especie))
            {
                if (throwOnError) throw new Exception("Empty species name");
                return null;
            }
            especie = Taxonomia.SetFirstUpper(especie);
            return GetTaxonomy("especie=@especie", especie, especie, throwOnError);
        }

        /// <summary>
        /// Retorna las tablas de clases, órdenes, familias, géneros y especies de la BD relacionadas entre sí.
        /// Cada tabla tiene las columnas ID, Nombre, PadreID (salvo Classes) y la de especies también HasMap.
        /// </summary>
        public ListaCompletaTablesRelations ListaCompleta()
        {
            DataSet ds = new DataSet("Taxonomia");
            ListaCompletaTablesRelations result = new ListaCompletaTablesRelations();
            result.Classes = Consulta("SELECT DISTINCT claseID AS ID, clase AS Nombre FROM taxonomia ORDER BY clase").Copy();
            result.Orders = Consulta("SELECT DISTINCT ordenID AS ID, orden AS Nombre, claseID AS PadreID FROM taxonomia ORDER BY orden").Copy();
            result.Families = Consulta("SELECT DISTINCT familiaID AS ID, familia AS Nombre, ordenID AS PadreID FROM taxonomia ORDER BY familia").Copy();
            result.Genus = Consulta("SELECT DISTINCT generoID AS ID, genero AS Nombre, familiaID AS PadreID FROM taxonomia ORDER BY genero").Copy();
            result.Species = Consulta("SELECT especieID AS ID, especie AS Nombre, generoID AS PadreID, " +
                                      "(especieID IN (SELECT especieID FROM mapas)) AS HasMap FROM taxonomia ORDER BY especie").Copy();
            result.Classes.TableName = "Classes";
            result.Orders.TableName = "Orders";
            result.Families.TableName = "Families";
            result.Genus.TableName = "Genus";
            result.Species.TableName = "Species";
            ds.Tables.AddRange(new DataTable[] { result.Classes, result.Orders, result.Families, result.Genus, result.Species });
            // createConstraints=false: una taxonomía con un mismo ID de nivel repetido con dos nombres no impide cargarla
            result.ClassOrder = ds.Relations.Add("ClassOrder", result.Classes.Columns["ID"], result.Orders.Columns["PadreID"], false);
            result.OrderFamily = ds.Relations.Add("OrderFamily", result.Orders.Columns["ID"], result.Families.Columns["PadreID"], false);
            result.FamilyGenus = ds.Relations.Add("FamilyGenus", result.Families.Columns["ID"], result.Genus.Columns["PadreID"], false);
            result.GenusSpecies = ds.Relations.Add("GenusSpecies", result.Genus.Columns["ID"], result.Species.Columns["PadreID"], false);
            return result;
        }

        #endregion

        #region Mapas

        private long CountMaps(string where, params object[] parametros)
        {
            SQLiteConnection conexion = ConexionBD();
            conexion.Open();
            try
            {
                string query = "SELECT count(*) FROM mapas";
                if (!string.IsNullOrEmpty(where)) query += " WHERE especieID IN (SELECT especieID FROM taxonomia WHERE " + where + ")";
                return (long)ADOHelper.ExecuteScalar(conexion, query, parametros);
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        public bool BDContainsMaps()
        {
            return CountMaps(null) > 0;
        }

        public bool ClassContainsMaps(long claseID)
        {
            return CountMaps("claseID=@claseID", claseID) > 0;
        }

        public bool OrderContainsMaps(long ordenID)
        {
            return CountMaps("ordenID=@ordenID", ordenID) > 0;
        }

        public bool FamilyContainsMaps(long familiaID)
        {
            return CountMaps("familiaID=@familiaID", familiaID) > 0;
        }

        public bool GenusContainsMaps(long generoID)
        {
            return CountMaps("generoID=@generoID", generoID) > 0;
        }

        /// <summary>
        /// true si existe un mapa para la especie con ese nombre
        /// </summary>
        public bool SpeciesMapExists(string especie)
        {
            if (string.IsNullOrWhiteSpace(especie)) return false;
            return CountMaps("especie=@especie", Taxonomia.SetFirstUpper(especie)) > 0;
        }

        /// <summary>
        /// Retorna el mapa de la especie con un identificador dado
        /// </summary>
        /// <returns>el mapa o null si la especie no tiene mapa</returns>
        public MapaEspecies GetSpeciesMap(long especieID)
        {
            DataTable tabla = Consulta(SELECTMAPAS + " WHERE especieID=@especieID", especieID);
            if (tabla.Rows.Count == 0) return null;
            return MapaEspecies.GetDataFromMapDataRow(tabla.Rows[0]);
        }

        /// <summary>
        /// Retorna el mapa de la especie con un nombre dado
        /// </summary>
        /// <returns>el mapa o null si la especie no tiene mapa</returns>
        public MapaEspecies GetSpeciesMap(string especie)
        {
            if (string.IsNullOrWhiteSpace(especie)) return null;
            DataTable tabla = Consulta(SELECTMAPAS + " WHERE especie=@especie", Taxonomia.SetFirstUpper(especie));
            if (tabla.Rows.Count == 0) return null;
            return MapaEspecies.GetDataFromMapDataRow(tabla.Rows[0]);
        }

        /// <summary>
        /// Guarda (inserta o sustituye) el mapa de una especie. La especie debe existir en la taxonomía de la BD.
        /// </summary>
        /// <param name="mapa">mapa con su taxonomía (TaxonomiaEspecie)</param>
        /// <returns>true si se guardó, false si la especie no está en la BD</returns>
        public bool SaveMapToDB(MapaEspecies mapa)
        {
            if (mapa == null || mapa.TaxonomiaEspecie == null) return false;
            long especieID = mapa.TaxonomiaEspecie.EspecieID;
            if (especieID < 0)
            {
                Taxonomia tax = GetTaxonomyOfSpecies(mapa.TaxonomiaEspecie.Especie, false);
                if (tax == null) return false;
                especieID = tax.EspecieID;
            }
            else if (GetTaxonomyOfSpecies(especieID, false) == null) return false;

            byte[] macrofile = mapa.RawMacroFile;
            if (macrofile != null) macrofile = ZipUtils.Compress(macrofile);
            RasteredMapSparseMatrix raster = mapa.GetRasterData();
            byte[] data = null;
            if (raster != null) data = ZipUtils.Compress(raster.Pack());
            byte[] areaData = null;
            if (mapa.AreaData != null) areaData = ZipUtils.Compress(Utils.SerializeObject(mapa.AreaData));
            long insertDate = mapa.InsertionDate > 0 ? mapa.InsertionDate : DateTime.Now.ToBinary();

            string entryComand = "INSERT OR REPLACE INTO mapas (especieID, macrofile, processed, data, AreaData, tipo_especie, latitudminima, latitudmaxima, longitudminima, longitudmaxima, " +
                                 "Area, PatchIndex, ConvexHullArea, EOOArea, AlphaShapeParam, EOOMode, referencemapversion, processDate, insertDate) VALUES (@especieID, @macrofile, @processed, " +
                                 "@data, @AreaData, @tipo_especie, @latitudminima, @latitudmaxima, @longitudminima, @longitudmaxima, @Area, @PatchIndex, @ConvexHullArea, @EOOArea, " +
                                 "@AlphaShapeParam, @EOOMode, @referencemapversion, @processDate, @insertDate)";
            SQLiteConnection conexion = ConexionBD();
            conexion.Open();
            try
            {
                ADOHelper.ExecuteNonQuery(conexion, entryComand, especieID, macrofile, (mapa.Rasterizado && data != null) ? 1 : 0, data, areaData, (int)mapa.TipoEspecie,
                    mapa.LatitudMinima, mapa.LatitudMaxima, mapa.LongitudMinima, mapa.LongitudMaxima, mapa.AreaOcupada, mapa.PatchIndex, mapa.ConvexHullArea, mapa.EOOArea,
                    mapa.AlphaShapeParam, (int)mapa.EOOMode, mapa.ReferenceMapVersion, mapa.ProcessDate, insertDate);
                return true;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Retorna el área por debajo de la cual queda la fracción dada de las especies con mapa
        /// </summary>
        /// <param name="speciesPercent">fracción de especies (0..1)</param>
        /// <param name="filtro">taxón al que limitar las especies (niveles con ID >= 0) o null</param>
        public double GetMaxAreaForSpeciesPercent(double speciesPercent, Taxonomia filtro)
        {
            return GetAreaForSpeciesPercent("Area", speciesPercent, filtro);
        }

        /// <summary>
        /// Retorna el área de EOO por debajo de la cual queda la fracción dada de las especies con mapa
        /// </summary>
        /// <param name="speciesPercent">fracción de especies (0..1)</param>
        /// <param name="filtro">taxón al que limitar las especies (niveles con ID >= 0) o null</param>
        public double GetMaxEOOAreaForSpeciesPercent(double speciesPercent, Taxonomia filtro)
        {
            return GetAreaForSpeciesPercent("EOOArea", speciesPercent, filtro);
        }

        private double GetAreaForSpeciesPercent(string campo, double speciesPercent, Taxonomia filtro)
        {
            string query = "SELECT " + campo + " FROM taxonomia INNER JOIN mapas USING (especieID) WHERE " + campo + " IS NOT NULL";
            List<object> parametros = new List<object>();
            if (filtro != null)
            {
                string[] campos = { "claseID", "ordenID", "familiaID", "generoID", "especieID" };
                long[] ids = { filtro.ClaseID, filtro.OrdenID, filtro.FamiliaID, filtro.GeneroID, filtro.EspecieID };
                for (int i = 0; i < campos.Length; i++)
                {
                    if (ids[i] < 0) continue;
                    query += " AND " + campos[i] + "=@" + campos[i];
                    parametros.Add(ids[i]);
                }
            }
            query += " ORDER BY " + campo;
            DataTable tabla = Consulta(query, parametros.ToArray());
            if (tabla.Rows.Count == 0) return 0;
            int indice = (int)Math.Ceiling(speciesPercent * tabla.Rows.Count) - 1;
            indice = Math.Max(0, Math.Min(tabla.Rows.Count - 1, indice));
            return GetDoubleField(tabla.Rows[indice][0]);
        }

        #endregion
    }
}
