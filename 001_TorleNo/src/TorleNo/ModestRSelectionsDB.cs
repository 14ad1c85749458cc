/*
 * Keeps a tree of named polygon selections in one SQLite table, Polygons, where each row links to
 * its parent through padre and top-level rows use -1 as parent. Most operations build a fresh
 * connection from the stored file path, run one or a few SQL statements and close it, so an
 * instance holds no open connection between calls. Polygon lists are packed and compressed into
 * blobs when written and unpacked when read, and all listing queries turn rows into nodes through
 * one shared converter. The public constructor compares the file's stored version with
 * DATABASEVERSION and upgrades the schema step by step after taking a backup copy, which is copied
 * back if a step fails. On top of this sit breadth-wise walks down basin levels, export and import
 * of whole branches between files, bulk key shifting, and a small table logging downloaded country
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

using ModestRLib.Geometry;
using ModestRLib;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Data.Common;

namespace TorleNo
{
    /// <summary>
    /// Clase para trabajar con la base de datos de selecciones personalizadas
    /// </summary>
    public class ModestRSelectionsDB : ModestRDBBaseClass
    {
        /// <summary>
        /// Schema version this code writes and expects. UpdateDatabaseStruct compares the file's
        /// stored version with it: equal means nothing to do, higher makes the file Newer and the
        /// constructor refuses it, and lower runs every UpdateToVersionN step whose threshold the
        /// stored version is below. Raising it needs a matching upgrade step, and
        /// CreateSelectionsDB must produce the same table shape, because new files are stamped with
        /// this value and are never upgraded.
        /// </summary>
        public const int DATABASEVERSION = 10;
        
        /// <summary>
        /// Static and not const, so SetShapeLevelsSeparator can change it at run time for every
        /// instance at once. Insert, update and rename all replace it with "_" inside node names,
        /// so a stored name never contains the separator that was current when it was written;
        /// changing it later does not rewrite names already stored.
        /// </summary>
        public static string LONGNAMESSEPARATOR = ";";
        /// <summary>
        /// Separator for the Short name mode. Unlike the long separator, node names are not
        /// scrubbed of it when they are written.
        /// </summary>
        public static string SHORTNAMESSEPARATOR = ">";
        /// <summary>
        /// Parent key of every top-level row, and the key that ExportarRamaConRaiz and
        /// ImportarBDARama treat as the whole database. Several lookups below also return -1 on
        /// failure, which is the same value, so a caller cannot tell a missing key from a top-level
        /// parent by the number alone.
        /// </summary>
        public const long NODONIVELCERO = -1L;
        public const string MODESTRSELECTIONSPREFIX = "MRSELDB";
        public const string USERSELECTIONSPREFIX = "USERSELDB";
        /// <summary>
        /// Name of the top-level node that heads the countries tree in integrated databases;
        /// GetWorldContinentsRootNodeId looks it up under parent -1 and
        /// GenerarDBPreseleccionesPaisesSimplificada creates it with this name when absent.
        /// </summary>
        public const string ModestRPreselectionsCountriesRootName = "World Countries";
        /// <summary>
        /// Name of the node heading the basins tree; GetBasinsOfLevel and the other basin walks
        /// start from the node found with this name.
        /// </summary>
        public const string ModestRPreselectionsBasinsRootName = "World Basins";

        /// <summary>
        /// Kind of file an instance wraps. The four GetWorld... root lookups return -1 or null
        /// unless the instance is IntegratedModestRDB, so a user database never exposes the country
        /// or basin trees through them.
        /// </summary>
        public enum ModestRSelectionsDBType
        {
            IntegratedModestRDB,
            UserDB
        }

        /// <summary>
        /// Picks which integrated file GetPaisesCoastLine opens: Higher uses the
        /// ModestRPreSelectionsDB path of MapProperties, Medium the simplified one.
        /// </summary>
        public enum CoastLineQualityData
        {
            Higher,
            Medium
        }

        /// <summary>
        /// Outcome of UpdateDatabaseStruct: OK when the file was current or every upgrade step
        /// succeeded, Older when an upgrade failed and the backup was copied back, Newer when the
        /// file is ahead of DATABASEVERSION.
        /// </summary>
        enum ModestRSelectionsDBVersionStatus
        {
            OK,
            Older,
            Newer
        }

        /// <summary>
        /// Set only by the public constructor. Instances made through the private constructor
        /// (CreateSelectionsDB, OpenWithoutUpdate) keep the enum default, which is its first
        /// member, IntegratedModestRDB.
        /// </summary>
        private ModestRSelectionsDBType DBType;



        /// <summary>
        /// Path of the SQLite file, returned by the GetDBFileName override; connection strings come
        /// from CadenaConexionBD of the base class, so this must be set before any query runs.
        /// </summary>
        string SelectionsDBName = "";
        /// <summary>
        /// Both fields are stored before the version check because the check and every upgrade step
        /// open connections through GetDBFileName. An Older result throws, and a Newer one first
        /// shows a modal error box on the calling thread and then throws, so an instance that is
        /// returned has a file on the current schema or one just upgraded to it.
        /// </summary>
        public ModestRSelectionsDB(string selectionsDBName, ModestRSelectionsDBType DBType)
        {
            SelectionsDBName = selectionsDBName;
            this.DBType = DBType;

            //¿Actualizar?
            switch (UpdateDatabaseStruct(CheckDatabaseVersion()))
            {
                case ModestRSelectionsDBVersionStatus.Older:
                    throw new Exception("Cannot update current ModestR shapes database to new version.");
                case ModestRSelectionsDBVersionStatus.Newer:
                    MessageBoxWF.Show(null, "ModestR shapes database has a format newer than your ModestR software version. You should download and install required updates for ModestR Software to use this database.", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new Exception("Cannot use current ModestR shapes database with this software version.");
            }
        }

        /// <summary>
        /// Skips the version check and upgrade entirely; used where the file is brand new
        /// (CreateSelectionsDB) or must be opened as it is (OpenWithoutUpdate).
        /// </summary>
        private ModestRSelectionsDB()
        {

        }

        public ModestRSelectionsDBType DatabaseType {
            get
            {
                return DBType;
            }
        }


        /// <summary>
        /// Binds an instance to a path without reading the file, checking its version or running
        /// upgrades; its DBType stays at the enum default.
        /// </summary>
        private static ModestRSelectionsDB OpenWithoutUpdate(string selectionsDBName)
        {
            ModestRSelectionsDB mrselDB = new ModestRSelectionsDB();
            mrselDB.SelectionsDBName = selectionsDBName;

            return mrselDB;
        }

        /// <summary>
        /// Función que indica si existe una Base de datos de usuario para guardar preselecciones personalizadas
        /// </summary>
        /// <param name="mapproperties">cuadro de diálogo de propiedades del mapa</param>
        /// <returns>True si existe una BD de preselecciones de usuario</returns>
        public static bool DatabaseWithSelectionsExists(MapProperties mapproperties)
        {
            try
            {
                // A missing file answers false before any connection is opened, since opening a
                // connection to a missing path would not report absence here.
                if (!File.Exists(mapproperties.UserPreSelectionsDB)) return false;
                // Going through the public constructor may upgrade the user file as a side effect;
                // a Newer file, a failed upgrade or any other exception ends in the catch and
                // yields false.
                ModestRSelectionsDB tempBD = new ModestRSelectionsDB(mapproperties.UserPreSelectionsDB,ModestRSelectionsDBType.UserDB);

                // Counts top-level rows only, so a file with at least one root node answers true
                // even if all its nodes lack polygon data; throwOnError is true so a query failure
                // also lands in the catch.
                return tempBD.ChildCount(-1L, true) > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Función que retorna la cadena de conexión a la BD de selecciones
        /// </summary>
        /// <returns>Cadena de conexión a la BD de selecciones </returns>
        public override string GetDBFileName()
        {
            return SelectionsDBName;
        }

        /// <summary>
        /// Función que retorna la cadena de conexión a la BD de muestras con coordenadas
        /// </summary>
        /// <returns>Cadena de conexión a la BD de selecciones </returns>
        public string CadenaConexionBDSelections()
        {
            // Delegates to the base class, which builds the string from GetDBFileName, so the path
            // set in SelectionsDBName decides which file is used.
            return CadenaConexionBD();
        }

        /// <summary>
        /// Función que retorna la conexión a la BD de muestras con coordenadas
        /// </summary>
        /// <returns>Conexión a la BD de selecciones </returns>
        public SQLiteConnection ConexionBDSelections()
        {
            // Returns a new, unopened connection on every call; each caller opens it and closes it
            // through SafeCloseConection, and no connection is shared between methods.
            return new SQLiteConnection(CadenaConexionBDSelections());
        }


        /// <summary>
        /// Función que crea una nueva BD de tipo Selections con un nombre de fichero dado y le inserta la estructura de tablas
        /// </summary>
        /// <param name="FilePathnewDB">Ruta y nombre dado de la nueva BD</param>
        public static ModestRSelectionsDB CreateSelectionsDB(string FilePathnewDB) 
        {
            // Starts the new database from an empty file at the given path; the tables are created
            // next on the first open connection.
            SQLiteConnection.CreateFile(FilePathnewDB);
            // The private constructor is used because the empty file has no version entry yet and
            // must not go through the upgrade path.
            ModestRSelectionsDB SelectionsDB = new ModestRSelectionsDB();
            SelectionsDB.SelectionsDBName = FilePathnewDB;

            SQLiteConnection conexion = SelectionsDB.ConexionBDSelections();
            conexion.Open();

            // Clave is INTEGER PRIMARY KEY, so SQLite assigns it when an INSERT omits it, as
            // InsertSelection does. This column list must stay identical to PolygonsNEW in
            // UpdateToVersion10, since both describe the version-10 table.
            string CreateQuery = "Create TABLE Polygons (Clave INTEGER PRIMARY KEY ASC,   name TEXT, description TEXT, padre integer, data Blob,  HasData integer, SelectChilds integer,  Preview Blob, ShowSubsPreview integer,  UseDefaultPreview integer,  PreviewX1 Real, PreviewX2 Real,  PreviewY1 Real, PreviewY2 Real )";
            SQLiteCommand comando = new SQLiteCommand(CreateQuery, conexion);
            comando.ExecuteNonQuery();

            // Index on padre serves every child listing, ChildCount and the padre part of the
            // GetKey lookup.
            CreateQuery = "Create INDEX IF NOT EXISTS PADREINDEX ON Polygons(padre)";
            comando = new SQLiteCommand(CreateQuery, conexion);
            comando.ExecuteNonQuery();
            
            // Index on name serves GetKey, which InsertSelection and MoveSelection call repeatedly
            // while probing for a free name, and the name searches.
            CreateQuery = "Create INDEX IF NOT EXISTS NombreINDEX ON Polygons(name)";
            comando = new SQLiteCommand(CreateQuery, conexion);
            comando.ExecuteNonQuery();

            // Stamps the new file with the current version so the next public constructor finds it
            // up to date and runs no upgrade.
            SelectionsDB.WriteModestRIDDatabase();

            SafeCloseConection(conexion);
            return SelectionsDB;
        }

        /// <summary>
        /// Función que retorna el caracter separador de niveles jerárquicos de un shape
        /// </summary>
        /// <returns>caracter separador</returns>
        public static string GetShapeLevelsSeparator(MRSelectionNode.NameMode mode)
        {
            // Maps a display mode to the current separator; Single mode and any unlisted value
            // give an empty string, meaning levels are not joined.
            switch (mode)
            {
                case MRSelectionNode.NameMode.Full:
                    return LONGNAMESSEPARATOR;
                case MRSelectionNode.NameMode.Short:
                    return SHORTNAMESSEPARATOR;
                case MRSelectionNode.NameMode.Single:
                    return "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Only Full and Short modes can change; any other mode is ignored without error. The
        /// change is process-wide because both separators are static.
        /// </summary>
        public static void SetShapeLevelsSeparator(MRSelectionNode.NameMode mode, string separator)
        {
            switch (mode)
            {
                case MRSelectionNode.NameMode.Full:
                    LONGNAMESSEPARATOR = separator;
                    break;
                case MRSelectionNode.NameMode.Short:
                    SHORTNAMESSEPARATOR = separator;
                    break;
            }
        }

        /// <summary>
        /// Función que retorna el nombre asociado a una clave primaria de un shape
        /// </summary>
        /// <param name="clave">Clave primaria</param>
        public string GetNameOfKey(long clave, bool throwOnError)
        {
            // The virtual root has no row, so its name is answered without touching the database.
            if (clave == NODONIVELCERO) return "Root";

            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // The key is a long formatted into the SQL text; the name is read from the first
                // matching row, and any exception becomes null unless throwOnError is set.
                string entryComand = "select name from Polygons where clave=" + clave.ToString();

                string nombre = (string)ADOHelper.ExecuteScalar(conexion, entryComand);
                return nombre;
            }
            catch
            {
                if (throwOnError) throw;
                return null;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Función que retorna la clave primaria asociada al padre de una clave de shape
        /// </summary>
        /// <param name="clave">Clave primaria</param>
        public long GetParentOfKey(long clave, bool throwOnError)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Reads the parent key of one row; the scalar is cast straight to long.
                string entryComand = "select padre from Polygons where clave=" + clave.ToString();

                long padre = (long)ADOHelper.ExecuteScalar(conexion, entryComand);
                return padre;
            }
            catch
            {
                if (throwOnError) throw;
                // On a swallowed error the result is -1, the same value as NODONIVELCERO, so this
                // return alone does not distinguish a missing row from a top-level node.
                return -1L;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Función que retorna la clave primaria asociada al nombre de un una selección de shape con una clave de padre asociada
        /// </summary>
        /// <param name="name">nombre de la selección</param>
        /// <param name="padre">clave de su padre</param>
        public long GetKey(string name, long padre = NODONIVELCERO, bool throwOnError = false)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Name goes in as a bound parameter while padre is formatted into the text. Names
                // are matched exactly under one parent only; the same name under another parent is
                // a different row.
                string entryComand = "select clave from Polygons where name=@name AND padre=" + padre.ToString();
                long clave = (long)ADOHelper.ExecuteScalar(conexion, entryComand, new Object[] { name });
                return clave;
            }
            catch
            {
                // InsertSelection, MoveSelection and the generators treat any negative result as
                // meaning the name is free under that parent, so with throwOnError false every
                // failure reads as free.
                if (throwOnError) throw;
                return -1L;
            }
            finally
            {
                SafeCloseConection(conexion); ;
            }
        }

        /// <summary>
        /// Función que retorna nodo de selección de shape correspondiente a una fila dada en la bd de shapes
        /// </summary>
        /// <param name="fila">Fila en la que se encuentran los datos del nodo de la BD de shapes</param>
        /// <returns>Nodo de selección de shape</returns>
        MRSelectionNode GetMRSelectionNodeFromRow(DataRow fila)
        {
            // The node is bound to this instance, so later calls on it that reach the database go
            // to this file; ImportarBDARama relies on nodes from the source instance reading their
            // blobs from the source.
            MRSelectionNode nodo = new MRSelectionNode(this);

            // Values are converted through ToString and parsed, so integer and text storage of the
            // same number both work; a NULL in clave, padre or HasData turns into an empty string
            // and throws.
            nodo.Clave = long.Parse(fila["clave"].ToString());
            nodo.Padre = long.Parse(fila["padre"].ToString());
            nodo.Nombre = fila["name"].ToString();
            nodo.Descripcion = fila["description"].ToString();
            // The flag comes from HasData even when the blob itself was not selected, so listings
            // without data still tell which nodes carry polygons.
            nodo.TieneSeleccion = long.Parse(fila["HasData"].ToString()) == 1;

            // Blob decoding happens only when the query included the data column, which
            // ListaNodosHijos adds when loadSelectionData is true; otherwise SetSelectionData is
            // not called here.
            if (nodo.TieneSeleccion && fila.Table.Columns.Contains("data"))
            {
                Object selectionData = null;
                // A NULL blob with HasData set to 1 still calls SetSelectionData, passing null.
                if (fila["data"] != null && (fila["data"] != System.DBNull.Value))
                    selectionData = ExPolygonF.UnPackList(ZipUtils.DeCompress((byte[])fila["data"]));
                nodo.SetSelectionData((List<ExPolygonF>)selectionData);
            }

            // Rows from files that lack the column, or hold NULL in it (DBNull gives an empty
            // string and parsing fails), get false instead of stopping the whole listing.
            try
            {
                nodo.SelectChildsWhenSelecting = long.Parse(fila["SelectChilds"].ToString()) == 1;
            }
            catch
            {
                nodo.SelectChildsWhenSelecting = false;
            }

            // Preview coordinates default to zero; a rectangle of zeros is assigned before
            // parsing, so a row whose coordinates cannot be parsed keeps that zero rectangle and
            // gets UseDefaultPreview forced to false in the catch.
            double x1 = 0;
            double x2 = 0;
            double y1 = 0;
            double y2 = 0;
            try
            {
                nodo.CargarPreviewDeSubs = long.Parse(fila["ShowSubsPreview"].ToString()) == 1;
                nodo.UseDefaultPreview = long.Parse(fila["UseDefaultPreview"].ToString()) == 1;
                nodo.PreviewInitCoords = new CoordsRectangle(x1, x2, y2, y1);
                // Writers store Left in X1, Right in X2, Down in Y1 and Up in Y2; the rectangle
                // below is built with y2 before y1, mirroring that mapping.
                x1 = double.Parse(fila["PreviewX1"].ToString());
                x2 = double.Parse(fila["PreviewX2"].ToString());
                y1 = double.Parse(fila["PreviewY1"].ToString());
                y2 = double.Parse(fila["PreviewY2"].ToString());
                nodo.PreviewInitCoords = new CoordsRectangle(x1, x2, y2, y1);
            }
            catch
            {
                nodo.UseDefaultPreview = false;
            }

            return nodo;
        }

        /// <summary>
        /// Función que retorna el nodo de selección de shape con una clave dada
        /// </summary>
        /// <param name="key">Clave de selección</param>
        /// <returns>Fila con datos de nodo de selección</returns>
        public MRSelectionNode GetNodo(long key)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                DataSet Datos = new DataSet("ResultadoSQL");
                // Neither blob column is selected, so the returned node has no polygon or preview
                // data attached by this method even when HasData is 1.
                string queryRow = "SELECT clave, padre, name, description , SelectChilds, ShowSubsPreview, UseDefaultPreview, HasData, PreviewX1,  PreviewX2, PreviewY1, PreviewY2 FROM Polygons WHERE clave=" + key.ToString();
                SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
                SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
                adaptadorSQL.Fill(Datos, "Datos");
                // A key with no row gives null, not an exception; the finally closes the
                // connection on both paths and when Fill throws.
                if (Datos.Tables[0].Rows.Count > 0)
                {
                    DataRow fila = Datos.Tables[0].Rows[0];
                    return GetMRSelectionNodeFromRow(fila);
                }

                return null;
            }
            finally
            {
                SafeCloseConection(conexion); ;
            }
        }

        /// <summary>
        /// Función que retorna el número de nodos descendientes de una clave de posible padre
        /// </summary>
        /// <param name="padre">Clave primaria</param>
        /// <returns>número de positivo de elementos, -1 si hay algún error</returns>
        public long ChildCount(long padre, bool throwOnError)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Counts direct children only; the whole subtree is counted by
                // CuentaTotalSubNodos.
                string entryComand = "select count(*) from Polygons where padre=" + padre.ToString();

                long numeroDeHijos = (long)ADOHelper.ExecuteScalar(conexion, entryComand);
                return numeroDeHijos;
            }
            catch
            {
                if (throwOnError) throw;
                // -1 here means failure, since a successful count is never negative.
                return -1;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Función que inserta un nuevo nodo de selección de shape en la base
        /// </summary>
        /// <param name="Nombre">Nombre del nuevo nodo</param>
        /// <param name="descripcion">descripción del nodo</param>
        /// <param name="padre">Clave de su nodo Padre</param>
        /// <param name="data">Datos de la selección o null si no tiene selección</param>
        /// <param name="Preview">Datos del preview de la selección</param>
        /// <param name="previewInitBounds">Límites iniciales del preview</param>
        /// <param name="SelectChilds">Al seleccionar con doble click marcar el selec.submaps?</param>
        /// <param name="ShowSubsPreview">Da preferencia a las propiedades de su rama de subsShapes?</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <param name="finalName">Nombre finalmente asignado. El original o el original con " _ " seguido de un entero para evitar repeticiones</param>
        /// <param name="conexionModestR">conexión a la base de datos</param>
        /// <returns>true si se insertó correctamente, false si no</returns>
        public bool InsertSelection(string Nombre, string descripcion,
                                    long padre, List<ExPolygonF> data, List<ExPolygonF> Preview, CoordsRectangle previewInitBounds, 
                                    bool SelectChilds, bool ShowSubsPreview, bool UseDefaultPreview, 
                                    bool throwOnError,
                                    out string finalName, SQLiteConnection conexionModestR = null)
        {
            // Separator occurrences become "_" before the uniqueness probe, so the probe tests the
            // name that is actually stored.
            Nombre = Nombre.Replace(LONGNAMESSEPARATOR, "_");

            int contar = 0;
            finalName = Nombre;
            // Probes name, then name_1, name_2 and so on until GetKey finds no row under the same
            // parent. Example: with "Spain" and "Spain_1" already under parent 5, the loop ends at
            // contar 2 and stores "Spain_2". Each probe opens its own connection.
            while(GetKey(finalName, padre, false)>=0)
            {
                contar++;
                finalName = Nombre + "_" + contar.ToString();
            }
            Nombre = finalName;
            // A connection passed in by the caller is used as it is and never closed here; only
            // one opened by this method is closed.
            bool internalConnection = (conexionModestR == null);
            if (conexionModestR == null) { conexionModestR = ConexionBDSelections(); conexionModestR.Open(); }
            try
            {
                // The polygon list is packed, then compressed; GetMRSelectionNodeFromRow and
                // GetBlobData undo the two steps in reverse order.
                byte[] compressedData = null;
                if (data != null)
                {
                    compressedData = ExPolygonF.PackList(data);
                    compressedData = ZipUtils.Compress((byte[])compressedData);
                }
                byte[] compressedPreview = null;
                if (Preview != null)
                {
                    compressedPreview = ExPolygonF.PackList(Preview);
                    compressedPreview = ZipUtils.Compress((byte[])compressedPreview);
                }
                // HasData follows only the presence of selection data; the preview does not affect
                // it.
                int tieneSeleccion = (compressedData != null)?1:0;

                double previewX1 = 0;
                double previewX2 = 0;
                double previewY1 = 0;
                double previewY2 = 0;

                // Null bounds store four zeros, which read back as a zero rectangle.
                if (previewInitBounds != null)
                {
                    previewX1 = previewInitBounds.Left;
                    previewX2 = previewInitBounds.Right;
                    previewY1 = previewInitBounds.Down;
                    previewY2 = previewInitBounds.Up;
                }

                // Clave is left out so SQLite assigns it; callers that need the new key read it
                // back with GetKey on the final name and parent, as the branch export and import
                // do.
                string entryComand = "INSERT INTO Polygons ( name, description , padre, data , SelectChilds, hasdata,  ShowSubsPreview, UseDefaultPreview, preview, PreviewX1,  PreviewX2,  PreviewY1,  PreviewY2  ) "
                                            + " VALUES ( @name, @description ,@padre , @data , @SelectChilds, @hasData, @ShowSubsPreview,  @UseDefaultPreview, @Preview,  @PreviewX1,  @PreviewX2,  @PreviewY1,  @PreviewY2 )";

                // Values are listed in the same order as the parameters appear in the command
                // text.
                Object[] argsEnsambledData = new Object[] { Nombre, descripcion, padre, compressedData, SelectChilds, tieneSeleccion,  ShowSubsPreview, UseDefaultPreview, compressedPreview, previewX1,  previewX2,  previewY1,  previewY2 };

                ADOHelper.ExecuteNonQuery(conexionModestR, entryComand, argsEnsambledData);
                if (internalConnection) SafeCloseConection(conexionModestR);
                return true;
            }
            catch
            {
                #region intento de modificación
                // When the INSERT throws, the same values are written as an UPDATE of the row that
                // has this name under this parent, leaving name and padre unchanged; success is
                // reported once the command runs, whether or not a row matched.
                try
                {
                    byte[] compressedData = null;
                    if (data != null)
                    {
                        compressedData = ExPolygonF.PackList(data);
                        compressedData = ZipUtils.Compress((byte[])compressedData);
                    }

                    byte[] compressedPreview = null;
                    if (Preview != null)
                    {
                        compressedPreview = ExPolygonF.PackList(Preview);
                        compressedPreview = ZipUtils.Compress((byte[])compressedPreview);
                    }

                    int tieneSeleccion = (compressedData != null) ? 1 : 0;

                    double previewX1 = 0;
                    double previewX2 = 0;
                    double previewY1 = 0;
                    double previewY2 = 0;

                    if (previewInitBounds != null)
                    {
                        previewX1 = previewInitBounds.Left;
                        previewX2 = previewInitBounds.Right;
                        previewY1 = previewInitBounds.Down;
                        previewY2 = previewInitBounds.Up;
                    }



                    string entryComand = "UPDATE Polygons SET description=@description , data=@data , SelectChilds=@SelectChilds, hasData=@hasData,  ShowSubsPreview=@ShowSubsPreview,  UseDefaultPreview=@UseDefaultPreview, Preview=@Preview,  PreviewX1=@PreviewX1,  PreviewX2=@PreviewX2,  PreviewY1=@PreviewY1,  PreviewY2=@PreviewY2  WHERE name=@name AND padre=" + padre.ToString();
                                               

                    // Nombre comes last because @name is the last parameter in the command text,
                    // inside the WHERE clause.
                    Object[] argsEnsambledData = new Object[] { descripcion, compressedData,  SelectChilds, tieneSeleccion, ShowSubsPreview, UseDefaultPreview, compressedPreview, previewX1,  previewX2,  previewY1,  previewY2, Nombre };

                    ADOHelper.ExecuteNonQuery(conexionModestR, entryComand, argsEnsambledData);
                    if (internalConnection) SafeCloseConection(conexionModestR);
                    return true;
                }
                #endregion
                catch
                {

                    // Only a failure of the fallback UPDATE reaches here; the first failure is
                    // never reported.
                    if (throwOnError) throw;
                    return false;
                }
            }
        }

        /// <summary>
        /// Variante que no lanza excepciones: inserta con ShowSubsPreview=active y UseDefaultPreview=visible
        /// (la tabla Polygons no tiene columna para locked) y retorna en errorStr el error, o null si lo insertó
        /// </summary>
        public bool InsertSelection(string Nombre, string descripcion, long padre, List<ExPolygonF> data, List<ExPolygonF> Preview, CoordsRectangle previewInitBounds,
                                    bool SelectChilds, out string errorStr, bool active = true, bool visible = true, bool locked = false)
        {
            // Null means no error; it is set only when the call below throws.
            errorStr = null;
            try
            {
                string finalName;
                // throwOnError is forced to true so every failure reaches the catch and its
                // message lands in errorStr. active feeds ShowSubsPreview and visible feeds
                // UseDefaultPreview; the final unique name is discarded, so a caller cannot learn
                // whether the node was renamed.
                return InsertSelection(Nombre, descripcion, padre, data, Preview, previewInitBounds, SelectChilds, active, visible, true, out finalName);
            }
            catch (Exception ex)
            {
                errorStr = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Función que actualiza datos de un nodo de selección de shape en la base de datos
        /// </summary>
        /// <paramna name="nodo">Nodo de selección de shape</param>
        /// <returns>true si se actualizó correctamente, false si no</returns>
        public bool UpdateSelection(MRSelectionNode nodo)
        {
            // A null node counts as success and writes nothing.
            if (nodo == null) return true;
            List<ExPolygonF> selectionData = null;
            // Data is sent only when the node is marked as having a selection; otherwise null is
            // written, which clears the blob and sets HasData to 0.
            if (nodo.TieneSeleccion)
            {
                selectionData = nodo.GetSelectionData();
            }

            // Errors throw because throwOnError is true; the row is found by Clave, so this can
            // rename the node.
            return UpdateSelection(nodo.Clave, nodo.Nombre, nodo.Descripcion, selectionData, nodo.GetPreview(), nodo.PreviewInitCoords, nodo.SelectChildsWhenSelecting, nodo.CargarPreviewDeSubs, nodo.UseDefaultPreview, true);
        }

        /// <summary>
        /// Función que inserta un nodo de selección de shape en la base de datos
        /// </summary>
        /// <paramna name="nodo">Nodo de selección de shape</param>
        /// <returns>true si se insertó correctamente, false si no</returns>
        public bool InsertSelection(MRSelectionNode nodo)
        {
            // A null node counts as success and inserts nothing.
            if (nodo == null) return true;
            List<ExPolygonF> selectionData = null;
            if (nodo.TieneSeleccion)
            {
                selectionData = nodo.GetSelectionData();
            }
            // The node's own Nombre receives the final unique name through out, so afterwards it
            // shows the stored name; its Clave is not updated.
            return InsertSelection(nodo.Nombre, nodo.Descripcion, nodo.Padre, selectionData, nodo.GetPreview(), nodo.PreviewInitCoords, nodo.SelectChildsWhenSelecting, nodo.CargarPreviewDeSubs, nodo.UseDefaultPreview, true,out nodo.Nombre, null);
        }
        
        /// <summary>
        /// Función que actualiza datos de un nodo de selección de shape en la base de datos
        /// </summary>
        /// <param name="clave">Clave de selección del nodo</param>
        /// <param name="nombre">Nombre de selección del nodo</param>
        /// <param name="descripcion">descripción del nodo</param>
        /// <param name="data">Datos de la selección o null si no tiene selección</param>
        /// <param name="Preview">Datos del preview de la seleccion o null si no debe tener preview</param>
        /// <param name="previewInitBounds">Límites iniciales del preview</param>
        /// <param name="SelectChilds">Al seleccionar con doble click marcar el selec.submaps?</param>
        /// <param name="ShowSubsPreview">Mostrar una vista preliminar del preview de la rama de submapas correspondiente al nodo?</param>
        /// <param name="UseDefaultPreview">Usar el procedimiento automático (o no) para generar la vista preliminar de previews?</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se actualizó correctamente, false si no</returns>
        public bool UpdateSelection(long clave, string nombre, string descripcion, List<ExPolygonF> data, List<ExPolygonF> Preview, CoordsRectangle previewInitBounds, bool SelectChilds, bool ShowSubsPreview, bool UseDefaultPreview, bool throwOnError)
        {
            // Rows are addressed by clave, so the name can change; unlike InsertSelection there is
            // no check for a sibling with the same name.
            nombre = nombre.Replace(LONGNAMESSEPARATOR, "_");

            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Both blobs are rebuilt from the lists given; null lists store NULL and discard
                // what the row held.
                byte[] compressedData = null;
                if (data != null)
                {
                    compressedData = ExPolygonF.PackList(data);
                    compressedData = ZipUtils.Compress((byte[])compressedData);
                }
                byte[] compressedPreview = null;
                if (Preview != null)
                {
                    compressedPreview = ExPolygonF.PackList(Preview);
                    compressedPreview = ZipUtils.Compress((byte[])compressedPreview);
                }

                double previewX1 = 0;
                double previewX2 = 0;
                double previewY1 = 0;
                double previewY2 = 0;

                if (previewInitBounds != null)
                {
                    previewX1 = previewInitBounds.Left;
                    previewX2 = previewInitBounds.Right;
                    previewY1 = previewInitBounds.Down;
                    previewY2 = previewInitBounds.Up;
                }


                // HasData again follows only the presence of selection data.
                int tieneSeleccion = (compressedData != null) ? 1 : 0;
                // Every column except clave and padre is overwritten, so moving a node needs
                // MoveSelection.
                string entryComand = "UPDATE Polygons SET description=@description , data=@data , name=@nombre, SelectChilds=@SelectChilds, hasData=@hasData,  ShowSubsPreview=@ShowSubsPreview,  UseDefaultPreview=@UseDefaultPreview, Preview=@Preview , PreviewX1=@PreviewX1,  PreviewX2=@PreviewX2,  PreviewY1=@PreviewY1,  PreviewY2=@PreviewY2  WHERE clave=" + clave.ToString();
                Object[] argsEnsambledData = new Object[] { descripcion, compressedData,  nombre,  SelectChilds, tieneSeleccion, ShowSubsPreview, UseDefaultPreview, compressedPreview, previewX1,  previewX2,  previewY1,  previewY2 };

                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw;
                return false;
            }
        }

        /// <summary>
        /// Función que actualiza el nombre de un nodo de selección de shape en la BD
        /// </summary>
        /// <param name="clave">Clave de selección del nodo</param>
        /// <param name="nombre">Nuevo nombre de selección del nodo</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se actualizó correctamente, false si no</returns>
        public bool UpdateSelectionName(long clave, string nombre, bool throwOnError)
        { 
            // UpdateToVersion8 passes names unchanged and relies on this replacement to strip the
            // separator.
            nombre = nombre.Replace(LONGNAMESSEPARATOR, "_");

            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Only the name changes; no sibling uniqueness check is made.
                string entryComand = "UPDATE Polygons SET name=@name WHERE clave=" + clave.ToString();

                ADOHelper.ExecuteNonQuery(conexion, entryComand, new Object[] { nombre });
                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw;
                return false;
            }
        }

        /// <summary>
        /// Función que actualiza los datos de un nodo de selección de shape en la BD
        /// </summary>
        /// <param name="clave">Clave de selección del nodo</param>
        /// <param name="data">Datos de la selección o null si no tiene selección</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se actualizó correctamente, false si no</returns>
        public bool UpdateSelectionData(long clave, List<ExPolygonF> data, bool throwOnError)
        { 
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Null data clears the blob and sets HasData to 0; all other columns keep their
                // values.
                byte[] compressedData = null;
                if (data != null)
                {
                    compressedData = ExPolygonF.PackList(data);
                    compressedData = ZipUtils.Compress((byte[])compressedData);
                }
                int tieneSeleccion = (compressedData != null) ? 1 : 0;
                string entryComand = "UPDATE Polygons SET data=@data , hasData=@hasData  WHERE clave=" + clave.ToString();
                Object[] argsEnsambledData = new Object[] { compressedData, tieneSeleccion };

                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw;
                return false;
            }
        }

        /// <summary>
        /// Función que actualiza los datos de un nodo de selección de shape en la BD
        /// </summary>
        /// <param name="clave">Clave de selección del nodo</param>
        /// <param name="Preview">Nuevos datos del preview de la seleccion o null si no debe tener preview</param>
        /// <param name="previewInitBounds">Límites iniciales del preview</param>
        /// <param name="UseDefaultPreview">Usar el procedimiento automático (o no) para generar la vista preliminar de previews?</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se actualizó correctamente, false si no</returns>
        public bool UpdateNodePreview(long clave, List<ExPolygonF> Preview, bool UseDefaultPreview, CoordsRectangle previewInitBounds, bool throwOnError)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Null Preview stores NULL; ShowSubsPreview and the selection data are left as
                // they are.
                byte[] compressedPreview = null;
                if (Preview != null)
                {
                    compressedPreview = ExPolygonF.PackList(Preview);
                    compressedPreview = ZipUtils.Compress((byte[])compressedPreview);
                }

                double previewX1 = 0;
                double previewX2 = 0;
                double previewY1 = 0;
                double previewY2 = 0;

                // Null bounds store four zeros, as in InsertSelection.
                if (previewInitBounds != null)
                {
                    previewX1 = previewInitBounds.Left;
                    previewX2 = previewInitBounds.Right;
                    previewY1 = previewInitBounds.Down;
                    previewY2 = previewInitBounds.Up;
                }

                string entryComand = "UPDATE Polygons SET  Preview=@Preview, UseDefaultPreview=@UseDefaultPreview ,  PreviewX1=@PreviewX1,  PreviewX2=@PreviewX2,  PreviewY1=@PreviewY1,  PreviewY2=@PreviewY2  WHERE clave=" + clave.ToString();
                Object[] argsEnsambledData = new Object[] { compressedPreview, UseDefaultPreview, previewX1,  previewX2,  previewY1,  previewY2 };

                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw;
                return false;
            }
        }

        /// <summary>
        /// Función que mueve (si es posible) una selección de shape
        /// </summary>
        /// <param name="clave">Clave de selección del nodo</param>
        /// <param name="Nuevopadre">Clave del nuevo padre</param>
        /// <param name="avoidNameRepeat">Evitar la repetición de nombres cambiándole el nombre si es necesario</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se movió correctamente, false si no</returns>
        public bool MoveSelection(long clave, long Nuevopadre, bool avoidNameRepeat, bool throwOnError)
        { 
            // Null means the name is left untouched; it is set only when a rename is needed to
            // avoid a clash.
            string newName = null;
            if (avoidNameRepeat)
            {
                // The current name is read first so the clash check runs against the new parent's
                // children.
                MRSelectionNode op = GetNodo(clave);
                int contar = 0;
                newName = op.Nombre;
                // Same probing as InsertSelection but under Nuevopadre. Example: moving "Lake"
                // where the new parent already has "Lake" gives "Lake_1".
                while (GetKey(newName, Nuevopadre, false) >= 0)
                {
                    contar++;
                    newName = op.Nombre + "_" + contar.ToString();
                }
                // A name that needed no suffix is reset to null so the UPDATE below sets only
                // padre.
                if (newName == op.Nombre) newName = null;
            }

            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                string entryComand;
                Object[] argsEnsambledData=null;
                
                // Name and parent change in one statement, so the row never sits under the new
                // parent with the clashing name.
                if (newName != null)
                {
                    entryComand = "UPDATE Polygons SET padre=@padre, name=@name WHERE clave=" + clave.ToString();
                    argsEnsambledData = new Object[] { Nuevopadre, newName };
                }
                else
                {
                    entryComand = "UPDATE Polygons SET padre=@padre WHERE clave=" + clave.ToString();
                    argsEnsambledData = new Object[] { Nuevopadre };
                }

                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw ;
                return false;
            }
        }

        /// <summary>
        /// Función que elimina (si es posible) un elemento de shape de la base de datos
        /// </summary>
        /// <param name="clave">Clave de selección del nodo</param>
        /// <param name="recursive">Eliminar también los descendientes?</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se eliminó correctamente, false si no</returns>
        public bool DeleteSelection(long clave, bool recursive, bool throwOnError)
        {
            // With recursive set, descendants go first: DeleteSelections removes the children's
            // subtrees level by level before this row is deleted.
            if (recursive)
            {
                List<MRSelectionNode> hijos = ListaNodosHijos(clave);
                if ((hijos != null) && (hijos.Count > 0))
                {
                    List<long> claveshijos = hijos.Select(op => op.Clave).ToList();
                    DeleteSelections(claveshijos, true, true);
                }
            }

            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                string entryComand = "DELETE FROM Polygons WHERE clave=" + clave.ToString();

                ADOHelper.ExecuteNonQuery(conexion, entryComand);
                if (recursive)
                {
                    // Also removes rows whose padre is this key, covering direct children in the
                    // same call.
                    entryComand = "DELETE FROM Polygons WHERE padre=" + clave.ToString();
                    ADOHelper.ExecuteNonQuery(conexion, entryComand);
                }
                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw ;
                return false;
            }
        }

        /// <summary>
        /// Función que elimina (si es posible) los descendientes de un elemento de shape de la base de datos
        /// </summary>
        /// <param name="clave">Clave de selección del nodo</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se eliminó correctamente, false si no</returns>
        public bool DeleteChildsOf(long clave, bool throwOnError)
        {
            try
            {
                // Deletes the whole subtree below the key and keeps the node itself.
                List<MRSelectionNode> hijos = ListaNodosHijos(clave);
                if ((hijos != null) && (hijos.Count > 0))
                {
                    List<long> claveshijos = hijos.Select(op => op.Clave).ToList();
                    DeleteSelections(claveshijos, true, throwOnError);
                }
                return true;
            }
            catch
            {
                if (throwOnError) throw;
                return false;
            }
 
        }

        /// <summary>
        /// Función que elimina (si es posible) una lista de elementos de shape en la base de datos
        /// </summary>
        /// <param name="claves">Lista de claves de selección</param>
        /// <param name="recursive">Eliminar también los descendientes de los elementos de la lista?</param>
        /// <param name="throwOnError">Lanzar una excepción si hay error o retornar false?</param>
        /// <returns>true si se eliminó correctamente, false si no</returns>
        public bool DeleteSelections(List<long> claves, bool recursive, bool throwOnError)
        {
            // Children of all the keys are fetched in one query, and the call recurses on them
            // until a level has no children, where ListaNodosHijos returns null and recursion
            // stops; the deepest rows are therefore deleted first.
            if (recursive)
            {
                List<MRSelectionNode> hijos = ListaNodosHijos(claves);
                if ((hijos != null) && (hijos.Count > 0))
                {
                    List<long> claveshijos = hijos.Select(op => op.Clave).ToList();
                    DeleteSelections(claveshijos, true, true);
                }
            }

            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // Keys are boxed and joined with commas by CSVUtils.DataToCSV into the
                // parenthesised list used by IN.
                Object[] args = claves.ToArray().Cast<Object>().Select(op => op).ToArray();
                string arg = "( " + CSVUtils.DataToCSV(args, ",", ".", 2)+" )";
                
                string entryComand = "DELETE FROM Polygons WHERE clave IN " + arg;

                ADOHelper.ExecuteNonQuery(conexion, entryComand);
                if (recursive)
                {
                    // Removes rows whose parent is any of the listed keys.
                    entryComand = "DELETE FROM Polygons WHERE padre IN" + arg;
                    ADOHelper.ExecuteNonQuery(conexion, entryComand);
                }

                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw ;
                return false;
            }
        }

        /// <summary>
        /// Reads the data blob through Utils.UnSerializeObject instead of ExPolygonF.UnPackList,
        /// the encoding used before the version-4 rewrite; a key with no row throws at Rows[0].
        /// </summary>
        public Object OLDGetSelectionDataParaUpdateaV4(long clave)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();

            string entryComand = "select * from Polygons where clave=" + clave.ToString();
            DataSet dsnodo = ADOHelper.ExecuteDataSet(conexion, entryComand);
            DataRow fila = dsnodo.Tables[0].Rows[0];

            Object selectionData = null;
            if (fila["data"] != null && (fila["data"] != System.DBNull.Value))
                selectionData = Utils.UnSerializeObject(ZipUtils.DeCompress((byte[])fila["data"]));
            
            SafeCloseConection(conexion);
            return selectionData;
        }

        /// <summary>
        /// Shared reader for the two blob columns; the whole row is fetched and only the named
        /// column decoded. The result is null when the column is NULL, and a key with no row throws
        /// at Rows[0].
        /// </summary>
        private Object GetBlobData(long clave, string field)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();

            string entryComand = "select * from Polygons where clave=" + clave.ToString();
            DataSet dsnodo = ADOHelper.ExecuteDataSet(conexion, entryComand);
            DataRow fila = dsnodo.Tables[0].Rows[0];

            Object selectionData = null;
            // DataRow column lookup falls back to a case-insensitive match, so "preview" finds the
            // column created as "Preview".
            if (fila[field] != null && (fila[field] != System.DBNull.Value))
                selectionData = ExPolygonF.UnPackList(ZipUtils.DeCompress((byte[])fila[field]));
            
            SafeCloseConection(conexion);
            return selectionData;
        }

        /// <summary>
        /// Función que retorna el array de datos de la selección asociada a una clave de shape dada
        /// </summary>
        /// <param name="clave">Clave que identifica el nodo de selección</param>
        /// <returns>Array de datos de la selección correspondiente</returns>
        public Object GetSelectionData(long clave)
        {
            // The result is the unpacked polygon list typed as Object, or null when the row holds
            // no data.
            return GetBlobData(clave, "data");
        }

        /// <summary>
        /// Función que retorna el array de datos del preview de la selección asociada a una clave de shape dada
        /// </summary>
        /// <param name="clave">Clave que identifica el nodo de selección</param>
        /// <returns>Array de datos del preview de la selección correspondiente</returns>
        public Object GetPreview(long clave)
        {
            // Same decoding as the selection data, applied to the preview blob.
            return GetBlobData(clave, "preview");
        }

        /// <summary>
        /// Función que retorna el tamaño en Mb de la selección asociada a una clave de shape dada
        /// </summary>
        /// <param name="clave">Clave que identifica el nodo de selección</param>
        /// <returns>Tamaño en Mb de la selección correspondiente</returns>
        public long GetSelectionMegaBytes(long clave)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // length(data) measures the compressed blob as stored, not the unpacked polygons.
                string entryComand = "select length(data) from Polygons where clave=" + clave.ToString();
                long result = long.Parse(ADOHelper.ExecuteScalar(conexion, entryComand).ToString());
                // Integer division by 1,048,576 truncates, so 3,500,000 bytes gives 3 and anything
                // under one mebibyte gives 0. A NULL blob yields an empty string, the parse fails
                // and the catch returns 0.
                result = result / (1024 * 1024);
                return result;
            }
            catch
            {
                return 0L;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Función que retorna el tamaño en Mb del conjunto de selecciones asociadas a claves dadas de shape
        /// </summary>
        /// <param name="claves">Conjunto de claves que identifican los nodos de selección</param>
        /// <returns>Tamaño en Mb del conjunto de selecciones</returns>
        public long GetSelectionMegaBytes(List<long> claves)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                Object[] args = claves.ToArray().Cast<Object>().Select(op => op).ToArray();
                string arg = "( " + CSVUtils.DataToCSV(args, ",", ".", 2) + " )";
                
                // Sums the stored blob sizes of all listed keys; NULL blobs are skipped by sum,
                // and if all are NULL the parse fails and the result is 0.
                string entryComand = "select sum(length(data)) from Polygons where clave IN "+arg;
                long result = long.Parse(ADOHelper.ExecuteScalar(conexion, entryComand).ToString());
                // Truncated to whole mebibytes, as in the single-key version.
                result = result / (1024*1024);
                return result;
            }
            catch
            {
                return 0L;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Función que retorna lista de nodos de selección de shapes con un nombre dado 
        /// </summary>
        /// <param name="nombre">Criterio de búsqueda (nombre)</param>
        /// <returns>lista de nodos de selección de shape, null si no hay ninguno</returns>
        public List<MRSelectionNode> ListaNodosPorNombre(string nombre)
        {
            List<MRSelectionNode> lista =  null;
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            DataSet Datos = new DataSet("ResultadoSQL");
            // Exact name match at any depth and under any parent; neither blob is loaded. The
            // result is null rather than empty when nothing matches.
            string queryRow = "SELECT clave, padre, name, description , SelectChilds,HasData, ShowSubsPreview, UseDefaultPreview ,PreviewX1,  PreviewX2, PreviewY1, PreviewY2 FROM Polygons WHERE name=@nombre";
            SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
            comandoSQL.Parameters.AddWithValue("@nombre", nombre);
            SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
            adaptadorSQL.Fill(Datos, "Datos");
            if (Datos.Tables[0].Rows.Count > 0)
            {
                lista = new List<MRSelectionNode>();
                foreach (DataRow fila in Datos.Tables[0].Rows)
                {
                    lista.Add(GetMRSelectionNodeFromRow(fila));
                }
            }
            
            SafeCloseConection(conexion);
            return lista;
        }

        /// <summary>
        /// Función que retorna lista de nodos de selección de shapes descendientes de un criterio de búsqueda 
        /// </summary>
        /// <param name="criterioBusqueda">Criterio de búsqueda</param>
        /// <returns>lista de nodos de selección de shape, null si no hay ninguno</returns>
        public List<MRSelectionNode> ListaNodosPorCriterio(string criterioBusqueda)
        {
            List<MRSelectionNode> lista = null;
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            DataSet Datos = new DataSet("ResultadoSQL");
            // The pattern is passed to LIKE as given, so the caller supplies the % or _ wildcards;
            // SQLite's LIKE ignores case for ASCII letters by default.
            string queryRow = "SELECT clave, padre, name, description , SelectChilds,HasData, ShowSubsPreview, UseDefaultPreview ,PreviewX1,  PreviewX2, PreviewY1, PreviewY2 FROM Polygons WHERE name LIKE @criterio";
            SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
            comandoSQL.Parameters.AddWithValue("@criterio", criterioBusqueda);
            SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
            adaptadorSQL.Fill(Datos, "Datos");
            if (Datos.Tables[0].Rows.Count > 0)
            {
                lista = new List<MRSelectionNode>();
                foreach (DataRow fila in Datos.Tables[0].Rows)
                {
                    lista.Add(GetMRSelectionNodeFromRow(fila));
                }
            }

            SafeCloseConection(conexion);
            return lista;
        }

        /// <summary>
        /// Función que retorna lista de nodos de selección de shapes descendientes de un nodo padre dado 
        /// </summary>
        /// <param name="Padre">Clave de nodo padre</param>
        /// <param name="loadSelectionData">Cargar los datos de la selección de cada nodo?</param>
        /// <returns>lista de nodos de selección de shape</returns>
        public List<MRSelectionNode> ListaNodosHijos(long Padre, bool loadSelectionData = false)
        {
            List<MRSelectionNode> lista = null;
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            DataSet Datos = new DataSet("ResultadoSQL");
            // The data column is spliced in only when requested, which is what lets
            // GetMRSelectionNodeFromRow decode polygons; with no children the result is null, not
            // an empty list, and callers test for null.
            string queryRow = "SELECT clave, padre, name, description , SelectChilds, "+(loadSelectionData?" data, ":"")+"HasData, ShowSubsPreview, UseDefaultPreview ,PreviewX1,  PreviewX2, PreviewY1, PreviewY2 FROM Polygons WHERE padre=" + Padre.ToString();
            SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
            SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
            adaptadorSQL.Fill(Datos, "Datos");
            if (Datos.Tables[0].Rows.Count > 0)
            {
                lista = new List<MRSelectionNode>();
                foreach (DataRow fila in Datos.Tables[0].Rows)
                {
                    lista.Add(GetMRSelectionNodeFromRow(fila));
                }
            }
 
            SafeCloseConection(conexion);
            return lista;
        }

        /// <summary>
        /// Función que retorna lista de nodos de selección de shapes descendientes de nodos padre dados 
        /// </summary>
        /// <param name="Padres">Claves de nodos padre</param>
        /// <param name="loadSelectionData">Cargar los datos de la selección de cada nodo?</param>
        /// <returns>lista de nodos de selección de shape</returns>
        public List<MRSelectionNode> ListaNodosHijos(List<long> Padres, bool loadSelectionData = false)
        {
            List<MRSelectionNode> lista = null;
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            DataSet Datos = new DataSet("ResultadoSQL");

            // Parent keys are boxed and joined with commas for the IN list.
            Object[] args = Padres.ToArray().Cast<Object>().Select(op => op).ToArray();
            string arg = "( " + CSVUtils.DataToCSV(args, ",", ".", 2) + " )";
                
            // All children of all listed parents come back in one query with no ORDER BY, so nodes
            // of different parents are mixed in whatever order SQLite returns.
            string queryRow = "SELECT clave, padre, name, description , SelectChilds, HasData, ShowSubsPreview,"+(loadSelectionData?" data, ":"")+"UseDefaultPreview, PreviewX1,  PreviewX2, PreviewY1, PreviewY2  FROM Polygons WHERE padre IN " + arg;
            SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
            SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
            adaptadorSQL.Fill(Datos, "Datos");
            if (Datos.Tables[0].Rows.Count > 0)
            {
                lista = new List<MRSelectionNode>();
                foreach (DataRow fila in Datos.Tables[0].Rows)
                {
                    lista.Add(GetMRSelectionNodeFromRow(fila));
                }
            }
 
            SafeCloseConection(conexion);

            return lista;
        }

        /// <summary>
        /// Función que retorna lista de todos los nodos de selección de shapes
        /// </summary>
        /// <returns>lista de nodos de selección de shape sin datos de selección cargados</returns>
        public List<MRSelectionNode> ListaCompletaNodos()
        {
            List<MRSelectionNode> lista = null;
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            DataSet Datos = new DataSet("ResultadoSQL");
            // Every row without blobs; the result is null for an empty table.
            string queryRow = "SELECT clave, padre, name, description , SelectChilds,  HasData, ShowSubsPreview, UseDefaultPreview, PreviewX1,  PreviewX2, PreviewY1, PreviewY2  FROM Polygons";
            SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
            SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
            adaptadorSQL.Fill(Datos, "Datos");
            if (Datos.Tables[0].Rows.Count > 0)
            {
                lista = new List<MRSelectionNode>();
                foreach (DataRow fila in Datos.Tables[0].Rows)
                {
                    lista.Add(GetMRSelectionNodeFromRow(fila));
                }
            }
            
            SafeCloseConection(conexion);
            return lista;
        }

        /// <summary>
        /// Función que retorna un diccionario con las relaciones padre/hijos entre shapes guardados en la base de datos
        /// </summary>
        /// <param name="DictClavePadre">diccionario de relación clave/padre</param>
        /// <param name="DictPadreHijos">diccionario de relación padre/claves de hijos</param>
        public void ListaCompletaNodosId(out Dictionary<long, long> DictClavePadre, out Dictionary<long, HashSet<long>> DictPadreHijos)
        {
            // Both maps are created before the query, so callers always get non-null dictionaries,
            // empty for an empty table.
            DictClavePadre = new Dictionary<long, long>();
            DictPadreHijos = new Dictionary<long, HashSet<long>>();

            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            DataSet Datos = new DataSet("ResultadoSQL");
            // One pass fills both maps. Example: rows (1,-1), (2,1), (3,1) give key-to-parent
            // {1:-1, 2:1, 3:1} and parent-to-children {-1:{1}, 1:{2,3}}, so top-level rows are
            // listed under -1.
            string queryRow = "SELECT clave, padre FROM Polygons";
            SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
            SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
            adaptadorSQL.Fill(Datos, "Datos");
            if (Datos.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow fila in Datos.Tables[0].Rows)
                {
                    long clave = long.Parse(fila["clave"].ToString());
                    long padre = long.Parse(fila["padre"].ToString());
                    
                    DictClavePadre.Add(clave,padre);
                    if (!DictPadreHijos.ContainsKey(padre)) DictPadreHijos.Add(padre, new HashSet<long>());
                    DictPadreHijos[padre].Add(clave);
                }
            }

            SafeCloseConection(conexion);
        }

        /// <returns>clave del nodo de selección de shape que representa a los continentes del mundo</returns>
        public long GetWorldContinentsRootNodeId()
        {
            // Looks only among top-level rows; the node variant below searches deeper levels as
            // well, so the two can disagree when the root is not top-level.
            if (DBType != ModestRSelectionsDBType.IntegratedModestRDB) return -1L;
            return GetKey(ModestRPreselectionsCountriesRootName, -1L, false);
        }

        /// <summary>
        /// Returns null for user databases; otherwise a breadth-first search by name through
        /// GetFirstNodeWithName.
        /// </summary>
        public MRSelectionNode GetWorldContinentsRootNode()
        {
            if (DBType != ModestRSelectionsDBType.IntegratedModestRDB) return null;
            return GetFirstNodeWithName(ModestRPreselectionsCountriesRootName);
        }

        /// <summary>
        /// Same top-level-only lookup as the continents root, for the basins root.
        /// </summary>
        public long GetWorldBassinsRootNodeId()
        {
            if (DBType != ModestRSelectionsDBType.IntegratedModestRDB) return -1L;
            return GetKey(ModestRPreselectionsBasinsRootName, -1L, false);
        }

        /// <summary>
        /// Null for user databases, otherwise a breadth-first name search.
        /// </summary>
        public MRSelectionNode GetWorldBassinsRootNode()
        {
            if (DBType != ModestRSelectionsDBType.IntegratedModestRDB) return null;
            return GetFirstNodeWithName(ModestRPreselectionsBasinsRootName);
        }
        
        public List<MRSelectionNode> GetBasinsOfLevel(int level, bool loadShapes = false)
        {
            // Without a basins root, for example in a user database, no level exists and the
            // result is null.
            MRSelectionNode worldbasins = GetWorldBassinsRootNode();
            if (worldbasins == null) return null;

            // Starts from the direct children of the basins root.
            List<MRSelectionNode> currentLevelBasins = ListaNodosHijos(worldbasins.Clave, loadShapes);

            // Each pass of the outer loop descends at least one level, so level 0 already returns
            // nodes below the root's children. Example: for level 1 the outer loop runs twice,
            // each pass going down until it reaches a level that has polygon data.
            while ((level >= 0) && currentLevelBasins != null && (currentLevelBasins.Count > 0))
            {
                // Keeps descending past levels where no node has polygon data, so grouping-only
                // levels are skipped. If a level has no children the list becomes null and both
                // loops end, returning null.
                do
                {
                    currentLevelBasins = ListaNodosHijos(currentLevelBasins.Select(n => n.Clave).ToList(), loadShapes);
                }
                while (currentLevelBasins != null && !currentLevelBasins.Exists(n => n.TieneSeleccion));
                // One requested level is consumed only after reaching a level that has data.
                level--;
            }
            return currentLevelBasins;
        }

        /// <summary>
        /// Returns the first level with polygon data below the node's children, not the children
        /// themselves, because the loop below always descends at least once.
        /// </summary>
        public List<MRSelectionNode> GetSubBasinsOf(long padreId, bool loadShapes = false)
        {
            // A node without children has no sub-basins, answered as null.
            List<MRSelectionNode> subLevelBasins = ListaNodosHijos(padreId, loadShapes);
            if (subLevelBasins == null || subLevelBasins.Count == 0) return null;

            // Descends in one query per level through all current nodes, stopping at the first
            // level where at least one node has data, or at null when the tree runs out.
            do
            {
                subLevelBasins = ListaNodosHijos(subLevelBasins.Select(n => n.Clave).ToList(), loadShapes);
            }
            while (subLevelBasins != null && !subLevelBasins.Exists(n => n.TieneSeleccion));

            return subLevelBasins;
        }

        /// <summary>
        /// Takes the basins of the requested level in one step and keeps those that pass
        /// GetPreselectionsWithSamples against the map's samples; the level-by-level variant below
        /// refines this per top basin.
        /// </summary>
        public List<MRSelectionNode> GetBasinsOfLevelWithSamplesOLD(MapMacroOperationList mapa, int level, int minimumSamplesByBassin, ref TaskUtils.ExternCancelation externCancel, bool onlyDistinctSamples = true)
        {
            // Without a map or without samples nothing can be matched, so the result is null.
            if (mapa == null || !mapa.ContainsSamples(true)) return null;

            List<MRSelectionNode> levelBasins = GetBasinsOfLevel(level, true);
            List<MRSelectionNode> basins = MRSelectionNode.GetPreselectionsWithSamples(levelBasins, mapa, minimumSamplesByBassin, true, onlyDistinctSamples, ref externCancel);
            return basins;
        }

        public List<MRSelectionNode> GetBasinsOfLevelWithSamples(MapMacroOperationList mapa, int level, int minimumSamplesByBassin, ref TaskUtils.ExternCancelation externCancel, bool onlyDistinctSamples = true)
        {
            // Nothing to match without a map holding samples.
            if (mapa == null || !mapa.ContainsSamples(true)) return null;

            // Filtering starts at level 0, and deeper levels are reached per basin below so a
            // basin stops refining when it runs out of sub-basins.
            List<MRSelectionNode> levelBasins = GetBasinsOfLevel(0, true);
            List<MRSelectionNode> basins = MRSelectionNode.GetPreselectionsWithSamples(levelBasins, mapa, minimumSamplesByBassin, true, onlyDistinctSamples, ref externCancel);
            // No level-0 basin has enough samples, so there is nothing to refine.
            if (basins == null || basins.Count == 0) return null;

            // A ref parameter cannot be used inside a lambda, so the loop body reads Cancel from
            // this local copy.
            TaskUtils.ExternCancelation lexternCancel = externCancel;
            List<MRSelectionNode> result = new List<MRSelectionNode>();
            // Each top basin is refined on its own thread; the results are merged under a lock on
            // result, so their order is not fixed.
            Parallel.ForEach(basins, (basin, loopstate) =>
                {
                    List<MRSelectionNode> currentLevelBasins;
                    currentLevelBasins = new List<MRSelectionNode>();
                    currentLevelBasins.Add(basin);

                    // Descends level times; a basin's branch ends early when any node of its
                    // current set has no sub-basins, keeping the last complete level.
                    for (int lvl = 1; lvl <= level; lvl++)
                    {
                        List<MRSelectionNode> nextsublevel = new List<MRSelectionNode>();
                        foreach (var node in currentLevelBasins)
                        {
                            // node.DB is the instance that created the node, so the sub-basin
                            // query runs against the file the node came from.
                            List<MRSelectionNode> sublevel = node.DB.GetSubBasinsOf(node.Clave, true);
                            // One childless node is enough to stop descending the whole branch, so
                            // every node of a branch stays at the same depth.
                            if (sublevel == null || sublevel.Count == 0)
                            {
                                nextsublevel = null;
                                break;
                            }
                            nextsublevel.AddRange(sublevel);
                            
                            if (lexternCancel.Cancel)
                            {
                                loopstate.Stop();
                                break;
                            }
                        }
                        // Cancellation stops the parallel loop; basins already in progress still
                        // add their current level to the result.
                        if (lexternCancel.Cancel)
                        {
                            loopstate.Stop();
                            break;
                        }
                        if (nextsublevel == null) break;
                        // The new level is filtered by samples again before it replaces the
                        // current one.
                        nextsublevel = MRSelectionNode.GetPreselectionsWithSamples(nextsublevel, mapa, minimumSamplesByBassin, true, onlyDistinctSamples, ref lexternCancel);
                        if (lexternCancel.Cancel)
                        {
                            loopstate.Stop();
                            break;
                        }
                        else currentLevelBasins = nextsublevel;
                    }

                    // Lock because several basin branches append concurrently.
                    lock (result)
                    {
                        result.AddRange(currentLevelBasins);
                    }
                }
                );
            // The result may be empty but not null once level-0 basins exist.
            return result;
        }


        /// <summary>
        /// Descends all basins together, one level at a time, for as long as the number of
        /// contiguous groups formed by their polygons does not grow.
        /// </summary>
        public List<MRSelectionNode> GetMinimumBasinsWithSamplesOLD(MapMacroOperationList mapa, int minimumSamplesByBassin, ref TaskUtils.ExternCancelation externCancel, bool onlyDistinctSamples = true)
        {
            if (mapa == null || !mapa.ContainsSamples(true)) return null;

            List<MRSelectionNode> basins = GetBasinsOfLevelWithSamples(mapa, 0, minimumSamplesByBassin, ref externCancel, onlyDistinctSamples);
            if (basins == null || basins.Count == 0) return null;
            // Baseline count of contiguous groups at level 0, grouped with distance 0.1.
            int minorBassinsCount = ExPolygonF.GroupByContiguousShapes((from p in basins select p.GetSelectionData()).ToList(),ref externCancel,0.1).Count();
            List<MRSelectionNode> currentLevelBasins = basins;
            List<MRSelectionNode> nextsublevel;
            do
            {
                nextsublevel = new List<MRSelectionNode>();
                foreach (var node in currentLevelBasins)
                {
                    List<MRSelectionNode> sublevel = node.DB.GetSubBasinsOf(node.Clave, true);
                    if (sublevel == null || sublevel.Count == 0)
                    {
                        nextsublevel = null;
                        break;
                    }
                    nextsublevel.AddRange(sublevel);
                }
                if (externCancel.Cancel) break;

                if (nextsublevel != null)
                {
                    nextsublevel = MRSelectionNode.GetPreselectionsWithSamples(nextsublevel, mapa, minimumSamplesByBassin, true, onlyDistinctSamples, ref externCancel);
                    int newGroupsCount = ExPolygonF.GroupByContiguousShapes((from p in nextsublevel select p.GetSelectionData()).ToList(),ref externCancel,0.1).Count();
                    if (externCancel.Cancel) break;
                    // A level that splits into more groups than the previous one is rejected and
                    // the previous level is returned.
                    if (minorBassinsCount < newGroupsCount)
                    {
                        nextsublevel = null;
                    }
                    else
                    {
                        minorBassinsCount = newGroupsCount;
                        currentLevelBasins = nextsublevel;
                    }
                }
            }
            while (nextsublevel != null);
            
            return currentLevelBasins;
        }

        /// <summary>
        /// Groups the level-0 basins with samples into contiguous clusters, then for each cluster
        /// keeps descending while every node still has sub-basins and the sample-filtered sub-level
        /// still forms at most one contiguous group; each cluster contributes the deepest level
        /// that passed.
        /// </summary>
        public List<MRSelectionNode> GetMinimumContiguousBasinsWithSamples(MapMacroOperationList mapa, int minimumSamplesByBassin, ref TaskUtils.ExternCancelation externCancel, bool onlyDistinctSamples = true, double minimaldistanceThreshoold = 0.05)
        {
            if (mapa == null || !mapa.ContainsSamples(true)) return null;

            // Level 0 with sample filtering supplies the starting basins.
            List<MRSelectionNode> basins = GetBasinsOfLevelWithSamples(mapa, 0, minimumSamplesByBassin, ref externCancel, onlyDistinctSamples);
            if (basins == null || basins.Count == 0) return null;

            // Local copy so the lambda can read the cancellation flag, since ref parameters cannot
            // be captured.
            TaskUtils.ExternCancelation lexternCancel = externCancel; 
            List<MRSelectionNode> result = new List<MRSelectionNode>();
            // Grouping uses the caller's distance threshold, which defaults to 0.05; the same
            // threshold is used for the sub-level check below.
            List<HashSet<MRSelectionNode>> groups = MRSelectionNode.GroupByContiguousShapes( basins, ref externCancel, minimaldistanceThreshoold);
            // Clusters are refined in parallel and independently; result order is not fixed.
            Parallel.ForEach(groups, (grupo, loopstate) =>
                {
                    List<MRSelectionNode> nodosFinales = grupo.ToList();
                    // Stays true only while every node of the cluster has sub-basins and the
                    // refined level is still one contiguous group.
                    bool continuar = true;
                    do
                    {
                        List<MRSelectionNode> nextsublevel = new List<MRSelectionNode>();
                        foreach (var node in nodosFinales)
                        {
                            // A childless node ends the descent for the whole cluster, which keeps
                            // its last accepted level.
                            List<MRSelectionNode> sublevel = node.DB.GetSubBasinsOf(node.Clave, true);
                            if (sublevel == null || sublevel.Count == 0)
                            {
                                continuar = false;
                                break;
                            }
                            nextsublevel.AddRange(sublevel);

                            if (lexternCancel.Cancel)
                            {
                                loopstate.Stop();
                                continuar = false;
                                break;
                            }
                        }
                        if (lexternCancel.Cancel)
                        {
                            loopstate.Stop();
                            continuar = false;
                            break;
                        }

                        if (continuar)
                        {
                            nextsublevel = MRSelectionNode.GetPreselectionsWithSamples(nextsublevel, mapa, minimumSamplesByBassin, true, onlyDistinctSamples, ref lexternCancel);
                            // Counts contiguous groups among the filtered sub-basins' polygons to
                            // decide whether the cluster still holds together.
                            int newGroupsCount = ExPolygonF.GroupByContiguousShapes((from p in nextsublevel select p.GetSelectionData()).ToList(), ref lexternCancel, minimaldistanceThreshoold).Count();
                            if (lexternCancel.Cancel)
                            {
                                loopstate.Stop();
                                continuar = false;
                                break;
                            }
                            // A split into two or more groups stops the descent and keeps
                            // nodosFinales at the previous level.
                            if (newGroupsCount > 1)
                            {
                                continuar = false;
                                break;
                            }
                            else
                            {
                                nodosFinales = nextsublevel;
                            }
                        }
                    }
                    while (continuar);
                    // Lock because clusters append concurrently.
                    lock (result)
                    {
                        result.AddRange(nodosFinales);
                    }
                }
                );

            return result;
        }


        /// <summary>
        /// Breadth-first search by exact name, starting from the top-level rows; a match at a
        /// shallower depth is found before any deeper one.
        /// </summary>
        public MRSelectionNode GetFirstNodeWithName(string Name)
        {
            List<MRSelectionNode> rootnodes = ListaNodosHijos(NODONIVELCERO);
             return GetFirstNodeWithName(Name, rootnodes);

        }

        /// <summary>
        /// Tests one depth level per call and recurses into the next; the result is null once a
        /// level is empty or missing.
        /// </summary>
        private MRSelectionNode GetFirstNodeWithName(string Name, List<MRSelectionNode> rootnodes)
        {
            if (rootnodes == null || rootnodes.Count == 0) return null;

            // The first match in list order wins when several nodes at the same depth share the
            // name.
            MRSelectionNode selected = rootnodes.FirstOrDefault(n => n.Nombre == Name);
            if (selected != null)
            {
                return selected;
            }
            MRSelectionNode result = null;

            // Children of every node at this depth are fetched in parallel and gathered under a
            // lock, and the recursive call below tests them, so the search proceeds one depth at a
            // time.
            List<MRSelectionNode> nextLevel = new List<MRSelectionNode>();
            Parallel.ForEach(rootnodes, node =>
                {
                    if (result == null)
                    {
                        List<MRSelectionNode> children = ListaNodosHijos(node.Clave);
                        if (children != null)
                        {
                            MRSelectionNode resultnow = rootnodes.FirstOrDefault(n => n.Nombre == Name);
                            if (resultnow != null)
                            {
                                result = resultnow;
                            }
                            else
                            {
                                lock (nextLevel)
                                {
                                    nextLevel.AddRange(children);
                                }
                            }
                        }
                    }


                }
                );
            
            if (result != null)
            {

                return result;
            }

            // The next depth is searched with the gathered children; an empty list ends the
            // recursion with null.
            return GetFirstNodeWithName(Name, nextLevel);
        }

        /// <summary>
        /// Loads the whole key/parent map once and counts from memory, so the subtree walk runs no
        /// further queries.
        /// </summary>
        public int CuentaTotalSubNodos(long clave)
        {
            Dictionary<long, long> DictClavePadre; 
            Dictionary<long, HashSet<long>> DictPadreHijosInvertido;
            ListaCompletaNodosId(out DictClavePadre, out DictPadreHijosInvertido);
            // Keys not present in the table count 0.
            if (!DictClavePadre.ContainsKey(clave)) return 0;

            return CuentaTotalSubNodos(clave, DictPadreHijosInvertido);
        }

        /// <summary>
        /// Recursive count over the parent-to-children map. Example: node 1 with children 2 and 3,
        /// and 2 with child 4, gives 2 + 1 + 0 + 0 = 3.
        /// </summary>
        private int CuentaTotalSubNodos(long clave, Dictionary<long, HashSet<long>> DictPadreHijos)
        {
            // Keys without an entry or with an empty set are leaves and add nothing.
            if (!(DictPadreHijos.ContainsKey(clave) && DictPadreHijos[clave] != null) || DictPadreHijos[clave].Count == 0) return 0;
            int total = DictPadreHijos[clave].Count;

            // Children are counted in parallel, each adding its subtree size to the shared total.
            Parallel.ForEach(DictPadreHijos[clave], hijo =>
            {
                int sub = CuentaTotalSubNodos(hijo, DictPadreHijos);
                // Interlocked because several branches add to total at the same time.
                Interlocked.Add(ref total, sub);
            }
                );

            return total;
        }

        public long GetMaxKey(bool throwOnError = true)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // On an empty table max returns NULL, the cast throws, and the result is an
                // exception or -1 depending on throwOnError.
                string entryComand = "select max(clave) from Polygons";
                long maxClave = (long)ADOHelper.ExecuteScalar(conexion, entryComand);

                return maxClave;
            }
            catch
            {
                if (throwOnError) throw;
                return -1L;
            }
            finally
            {
                SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Shifts every key and every non-negative parent link by offset + 1 inside one
        /// transaction, so links stay consistent and top-level rows keep parent -1. Example: offset
        /// 50 shifts by 51, so node 1 with child 2 becomes 52 with child 53. Passing another file's
        /// GetMaxKey value puts all keys above that file's largest key.
        /// </summary>
        public bool UpdateAddingKeys(long offset, bool throwOnError)
        {
            // The extra 1 makes the smallest shifted key exceed offset itself, since keys can
            // start at 1.
            offset += 1;
            try
            {
                SQLiteConnection conexion = ConexionBDSelections();
                conexion.Open();
                // Opened as an explicit transaction so both UPDATE statements commit together.
                string entryComand = "BEGIN transaction";
                SQLiteCommand comando = new SQLiteCommand(entryComand, conexion);
                comando.ExecuteNonQuery();

                // Both statements share the one-element argument array holding the shift.
                entryComand = "UPDATE Polygons SET clave=clave+@offset";
                Object[] argsEnsambledData = new Object[] { offset };
                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);

                // Esto puede dar problemas de FOREING KEY porque se actualiza primero el padre y luego el hijo...
                entryComand = "UPDATE Polygons SET padre=padre+@offset WHERE padre>=0";
                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                 
                // Commit is reached only if both updates ran; on an exception the catch does not
                // roll back or close this connection.
                entryComand = "COMMIT transaction";
                comando = new SQLiteCommand(entryComand, conexion);
                comando.ExecuteNonQuery();
                
                SafeCloseConection(conexion);
                return true;
            }
            catch
            {
                if (throwOnError) throw;
                return false;
            }
        }


        #region Parte relativa a los preselecciones 

        /// <summary>
        /// Función que retorna una lista de nodos de tipo país de la base de datos de preselecciones
        /// </summary>
        /// <returns>Lista de nodos de selección de tipo país</returns>
        public static List<MRSelectionNode> ListaPaisesModestRPreselecciones(ModestRSelectionsDB selDB)
        {
            // Countries are the children of every continent, two levels below the countries root.
            List<MRSelectionNode> NodosEuropa = ListaContinentesModestRPreselecciones(selDB);
            // One query for all continents; the list mixes countries of different continents.
            List<MRSelectionNode> NodosPaises = selDB.ListaNodosHijos(NodosEuropa.Select(op => op.Clave).ToList());
            return NodosPaises;
        }

        /// <summary>
        /// Función que retorna una lista de nodos de tipo continente de la base de datos de preselecciones
        /// </summary>
        /// <returns>Lista de nodos de selección de tipo continente</returns>
        public static List<MRSelectionNode> ListaContinentesModestRPreselecciones(ModestRSelectionsDB selDB)
        {
            // Children of the countries root; on a user database the root key comes back as -1, so
            // this returns the top-level rows instead.
            List<MRSelectionNode> NodosEuropa = selDB.ListaNodosHijos(selDB.GetWorldContinentsRootNodeId());
            return NodosEuropa;
        }

        /// <summary>
        /// Función que retorna una lista de ExPolygons que forman la totalidad de los países
        /// </summary>
        /// <returns>Lista de ExPolygons de preselecciones</returns>
        public static List<ExPolygonF> GetPaisesCoastLine(MapProperties mapProperties, CoastLineQualityData quality)
        {
            // Either file is opened through the public constructor, so it may be upgraded as a
            // side effect.
            ModestRSelectionsDB preselectionsDB = null;
            if (quality == CoastLineQualityData.Higher)
                preselectionsDB = new ModestRSelectionsDB(mapProperties.ModestRPreSelectionsDB,ModestRSelectionsDBType.IntegratedModestRDB);
            else
                preselectionsDB = new ModestRSelectionsDB(mapProperties.ModestRSimplifiedPreSelectionsDB, ModestRSelectionsDBType.IntegratedModestRDB);

            List<MRSelectionNode> NodosPaises = ModestRSelectionsDB.ListaPaisesModestRPreselecciones(preselectionsDB);
            // Flattens every country's polygons into one list, each node loading its own data
            // through GetSelectionData.
            List<ExPolygonF> shapesPaises = NodosPaises.SelectMany(p => p.GetSelectionData()).ToList();
            // No country polygons at all is treated as a broken integrated database and throws.
            if (shapesPaises == null ||  shapesPaises.Count == 0)
            {
                throw new Exception("Cannot fin coastal line data in preselections database");
            }

           return shapesPaises;
        }

        /// <summary>
        /// Función que genera una BD de preselecciones de países con los polígonos simplificados
        /// </summary>
        public static  void GenerarDBPreseleccionesPaisesSimplificada(MapProperties mapProperties,string InputDBFile,  string newDBFileName, double MinutesTolerance)
        {
            // Copies the countries tree into another file with simplified polygons, rebuilding
            // root, continent and country by name; countries already present in the target are
            // skipped, so a rerun continues where an earlier run stopped.
            ModestRSelectionsDB preselectionsDB = new ModestRSelectionsDB(InputDBFile,ModestRSelectionsDBType.IntegratedModestRDB);

            #region Lista de continentes
            List<MRSelectionNode> continentes = ListaContinentesModestRPreselecciones(preselectionsDB);
            #endregion
            #region Lista de paises
            List<MRSelectionNode> paises = ListaPaisesModestRPreselecciones(preselectionsDB);
            #endregion

            ModestRSelectionsDB ModestRPreSelectionsDB = null;
            long rootId = -1;

            // A missing target is created fresh; an existing one is opened through the public
            // constructor and may be upgraded.
            if (!File.Exists(newDBFileName))
            {
                ModestRPreSelectionsDB = ModestRSelectionsDB.CreateSelectionsDB(newDBFileName);
            }
            else ModestRPreSelectionsDB = new ModestRSelectionsDB(newDBFileName,ModestRSelectionsDBType.IntegratedModestRDB);

            // Finds the countries root among the target's top-level rows and creates it, with no
            // polygon data, when absent.
            rootId = ModestRPreSelectionsDB.GetKey(ModestRSelectionsDB.ModestRPreselectionsCountriesRootName, -1, false);
            if (rootId < 0)
            {
                string finalnme;
                // The root is inserted with its name as description, no data or preview, and
                // errors thrown.
                ModestRPreSelectionsDB.InsertSelection(ModestRSelectionsDB.ModestRPreselectionsCountriesRootName, ModestRSelectionsDB.ModestRPreselectionsCountriesRootName, -1, null,null,null, true,true, true, true, out finalnme);
                rootId = ModestRPreSelectionsDB.GetKey(finalnme, -1, false);
            }
            // Re-reads the key by the fixed root name after the optional insert.
            rootId = ModestRPreSelectionsDB.GetKey(ModestRSelectionsDB.ModestRPreselectionsCountriesRootName, -1, false);

            int cuenta = paises.Count;
            int cuentaActual = 0;
            foreach (var pais in paises)
            {
                // Continent name comes from the source, by matching the country's parent key
                // against the continent list.
                string nombreContinente = continentes.First(op => op.Clave == pais.Padre).Nombre;
                // The continent is looked up by name under the target root and inserted empty when
                // missing, so keys in the target need not match the source.
                long padre = ModestRPreSelectionsDB.GetKey(nombreContinente, rootId, false);
                if (padre < 0)
                {
                    ModestRPreSelectionsDB.InsertSelection(nombreContinente, nombreContinente, rootId, null, null,null, true, true,true, true, out nombreContinente);
                    padre = ModestRPreSelectionsDB.GetKey(nombreContinente, rootId, false);
                }

                // Existing countries are left untouched, which is what makes reruns resumable.
                if (ModestRPreSelectionsDB.GetKey(pais.Nombre, padre, false) < 0)
                {
                    // Progress shows the country being processed and how many of the total are
                    // done.
                    ActiveWaitForm.SetPanelProgressBar("Simplifying country " + pais.Nombre, cuenta, cuentaActual);
                    List<ExPolygonF> nodoData = pais.GetSelectionData();
                    // Simplification uses the given tolerance and the map properties; only the
                    // simplified list is stored.
                    nodoData = ModestRLib.Geometry.GeometryUtils.SimplifyPolygonsMultiThreaded(nodoData, MinutesTolerance, mapProperties);
                    // The source node's Nombre receives the final stored name through out.
                    ModestRPreSelectionsDB.InsertSelection(pais.Nombre, pais.Descripcion, padre, nodoData, null,null, pais.SelectChildsWhenSelecting, true, true, true, out pais.Nombre);
                }

                cuentaActual++;
            }
        }

        /// <summary>
        /// For every country of the integrated file, computes a reduced polygon set and stores it
        /// as that country's preview in the same file.
        /// </summary>
        public static void GenerarDBPreseleccionesPaisesPreview(MapProperties mapProperties, double refMinutesTolerance, bool skipExistings)
        {
            // Opened through the public constructor, so the integrated file may be upgraded first.
            ModestRSelectionsDB preselectionsDB = new ModestRSelectionsDB(mapProperties.ModestRPreSelectionsDB, ModestRSelectionsDBType.IntegratedModestRDB);

            #region Lista de continentes
            List<MRSelectionNode> continentes = ListaContinentesModestRPreselecciones(preselectionsDB);
            #endregion

            foreach (var continente in continentes)
            {
                // Countries are processed continent by continent so the progress text can name the
                // continent.
                List<MRSelectionNode> paises = preselectionsDB.ListaNodosHijos(continente.Clave);
                // The total is one more than the country count.
                int cuenta = paises.Count + 1;
                int cuentaActual = 0;
                List<ExPolygonF> todoslospoligonos = new List<ExPolygonF>();
                foreach (var pais in paises)
                {
                    // With skipExistings, countries that already have their own preview are passed
                    // over.
                    if (skipExistings)
                    {
                        if (pais.SpecificPreviewExists())
                        {
                            todoslospoligonos.AddRange(pais.GetSelectionData());
                            continue;
                        }
                    }

                    ActiveWaitForm.SetPanelProgressBar("Simplifying country " + pais.Nombre + " from  " + continente.Nombre, cuenta, cuentaActual);
                    List<ExPolygonF> nodoData = pais.GetSelectionData();

                    // The tolerance is adapted per country.
                    double MinutesTolerance = refMinutesTolerance;
                    // Widest bounding-box width among the country's polygons.
                    double maximaLongitud = nodoData.Max(p => CoordsRectangle.From(p, CoordsRectangleRound.None).Width);
                    // Small countries get a finer tolerance, a tenth of that width. Example:
                    // tolerance 5 and widest width 20 give 20 < 50, so the tolerance becomes 2.
                    if (maximaLongitud < MinutesTolerance * 10) MinutesTolerance = maximaLongitud / 10;
                    // Drops polygons whose own width does not exceed the tolerance divided by 60.
                    List<ExPolygonF> nuevoData = nodoData.Where(p => CoordsRectangle.From(p, CoordsRectangleRound.None).Width > MinutesTolerance / 60).ToList();
                    // The reduced set is kept only if it is non-empty and still spans at least 80%
                    // of the full set's width and of its height. Example: full width 10 with the
                    // reduced set spanning 9 passes, while a span of 7 keeps the full set.
                    if (nuevoData.Count > 0 && CoordsRectangle.From(nuevoData, CoordsRectangleRound.None).Width >= CoordsRectangle.From(nodoData, CoordsRectangleRound.None).Width * 0.8 &&
                        CoordsRectangle.From(nuevoData, CoordsRectangleRound.None).Height >= CoordsRectangle.From(nodoData, CoordsRectangleRound.None).Height * 0.8) nodoData = nuevoData;

                    // Simplification runs on whichever set was kept.
                    nodoData = nodoData.SimplifyPolygonsMultiThreaded(MinutesTolerance,mapProperties);

                    // The same small-polygon filter is applied after simplification.
                    List<ExPolygonF> ultimoData = nodoData.Where(p => CoordsRectangle.From(p, CoordsRectangleRound.None).Width > MinutesTolerance / 60).ToList();
                    // Falls back to the whole simplified set when the filtered one is empty or
                    // shrinks either extent below 80%.
                    if (!(ultimoData.Count > 0 && CoordsRectangle.From(ultimoData, CoordsRectangleRound.None).Width >= CoordsRectangle.From(nodoData, CoordsRectangleRound.None).Width * 0.8 &&
                        CoordsRectangle.From(ultimoData, CoordsRectangleRound.None).Height >= CoordsRectangle.From(nodoData, CoordsRectangleRound.None).Height * 0.8)) ultimoData = nodoData;

                    // Stores the preview with UseDefaultPreview set, null bounds (stored as zeros)
                    // and errors thrown.
                    preselectionsDB.UpdateNodePreview(pais.Clave, ultimoData, true, null, true);
                    cuentaActual++;
                    todoslospoligonos.AddRange(nodoData);
                }
            }
        }
        /// <summary>
        /// With key -1 the whole file is copied; otherwise the branch is rebuilt node by node in a
        /// new file with the branch root as a top-level node. The result is false when the key does
        /// not exist or the walk is cancelled at its start.
        /// </summary>
        public bool ExportarRamaConRaiz(long clave, string dbFileTarget, ref TaskUtils.ExternCancelation externCancel)
        {
            if (clave != NODONIVELCERO && GetNodo(clave) == null) return false;

            if (clave == NODONIVELCERO)
            {
                // File.Copy without the overwrite argument throws when the target already exists.
                File.Copy(GetDBFileName(), dbFileTarget);
                return true;
            }
            // All nodes are loaded once without blobs, and the walk below finds parents and
            // children in this list instead of querying.
            List<MRSelectionNode> listaCompletaNodos = ListaCompletaNodos();
            MRSelectionNode rama = listaCompletaNodos.First(n => n.Clave == clave);
            // Changed only in memory, so the root is inserted under -1 in the target while the
            // source row keeps its parent.
            rama.Padre = NODONIVELCERO;

            // The target file is created fresh, so the branch starts in an empty table.
            ModestRSelectionsDB targetDB = ModestRSelectionsDB.CreateSelectionsDB(dbFileTarget);
            Dictionary<long, long> mapclaves = new Dictionary<long, long>();
            // Seeds the key map so the root's in-memory parent -1 maps to -1 in the target.
            mapclaves.Add(NODONIVELCERO, NODONIVELCERO);
            return ExportarRamaConRaiz(clave, targetDB, listaCompletaNodos, mapclaves, ref externCancel);
        }

        /// <summary>
        /// Función almacena rama de una db de selecciones en una  db de selecciones dada
        /// </summary>
        /// <param name="clave">Clave padre de la rama.</param>
        /// <param name="targetDb">db de selecciones destino </param>
        /// <param name="listaCompletaNodos">lista completa de nodos del sistema jerárquico</param>
        /// <param name="mapclaves">mapeo de claves origen hacia claves destino para crear el sistema de filiación jerárquica en el destino respetando la filiación jerárquica en origen</param>
        /// <param name="externCancel">objeto de cancelación por trabajo externo</param>
        /// <returns>true si tiene éxito</returns>
        private bool ExportarRamaConRaiz(long clave, ModestRSelectionsDB targetDb, List<MRSelectionNode> listaCompletaNodos, Dictionary<long, long> mapclaves, ref TaskUtils.ExternCancelation externCancel)
        {
            // Cancellation is checked before each node, so a cancelled walk stops inserting
            // without undoing what was already copied.
            if (externCancel.Cancel) return false;

            // Parents are inserted before their children are scheduled, so the parent's target key
            // is always in the map by the time a child reads it.
            MRSelectionNode rama = listaCompletaNodos.First(n => n.Clave == clave);
            long padreTarget;
            // Lock because sibling branches read and write the map concurrently.
            lock (mapclaves)
            {
                padreTarget = mapclaves[rama.Padre];
            }
            string finalNameTarget;
            // Blobs come from each node's own GetSelectionData and GetPreview, since the listing
            // loaded none; errors throw.
            targetDb.InsertSelection(rama.Nombre, rama.Descripcion, padreTarget, rama.GetSelectionData(), rama.GetPreview(), rama.PreviewInitCoords, rama.SelectChildsWhenSelecting, rama.CargarPreviewDeSubs, rama.UseDefaultPreview, true, out finalNameTarget);
            // The key SQLite assigned is read back by the final name and the target parent, which
            // are unique together after InsertSelection's renaming.
            long claveTarget = targetDb.GetKey(finalNameTarget, padreTarget, true);
            lock (mapclaves)
            {
                mapclaves.Add(rama.Clave, claveTarget);
            }

            // Children are found in the in-memory list by parent key.
            IEnumerable<MRSelectionNode> hijos = listaCompletaNodos.Where(n => n.Padre == clave);
            if (hijos == null || hijos.Count() == 0) return true;

            // Local copy so the lambda can pass the cancellation object by ref.
            var externCancelLocal = externCancel;
            // Siblings are exported in parallel; their return values are ignored, so this returns
            // true even when a deeper node was cancelled.
            Parallel.ForEach(hijos, hijo => {
                if (externCancelLocal.Cancel) return;
                ExportarRamaConRaiz(hijo.Clave,  targetDb, listaCompletaNodos, mapclaves, ref externCancelLocal); 
            });
            return true;
        }


        /// <summary>
        /// Imports every top-level node of another file, with its subtree, under the given key of
        /// this file, or at top level when the key is -1.
        /// </summary>
        public bool ImportarBDARama(string dbFileSource, long clave, ref TaskUtils.ExternCancelation externCancel)
        {
            // The target key must be -1 or an existing row, and the source file must exist;
            // otherwise nothing is imported.
            if (!(clave == NODONIVELCERO || GetNodo(clave) != null) || !File.Exists(dbFileSource)) return false;

            // The source is opened through the public constructor, so it may be upgraded before
            // reading.
            ModestRSelectionsDB sourceDB = new ModestRSelectionsDB(dbFileSource, ModestRSelectionsDBType.UserDB);
            List<MRSelectionNode> listaCompletaNodos = sourceDB.ListaCompletaNodos();

            Dictionary<long, long> mapclavesOrigenDestino = new Dictionary<long, long>();
            // Source top-level rows have parent -1, which maps to the target key, so they land
            // under it.
            mapclavesOrigenDestino.Add(NODONIVELCERO, clave); 
            
            // Children already under the target, used to rename clashing top-level source nodes
            // before insertion.
            List<MRSelectionNode> nodosRamaActual = ListaNodosHijos(clave);
            foreach (var del in sourceDB.ListaNodosHijos(NODONIVELCERO))
            {
                if (nodosRamaActual != null)
                {
                    // Suffixes start at 1. Example: with "Lakes" and "Lakes_1" already present,
                    // the imported node becomes "Lakes_2". Only names present before the import
                    // are checked; InsertSelection still renames clashes among imported siblings.
                    int contar = 1;
                    string currentName = del.Nombre;
                    // The lambda reads currentName as it changes on each pass, so each check uses
                    // the latest candidate.
                    while (nodosRamaActual.Exists(n => n.Nombre == currentName))
                    {
                        currentName = del.Nombre + "_" + contar.ToString();
                        contar++;
                    }
                    del.Nombre = currentName;
                }
                
                // Top-level source nodes are imported one after another; their subtrees go in
                // parallel inside the recursive call.
                ImportarBDARama(del, sourceDB, listaCompletaNodos, mapclavesOrigenDestino, ref externCancel);
            }
            return true;
        }

        /// <summary>
        /// Mirror of the export walk, inserting into this instance from nodes of the source.
        /// </summary>
        private bool ImportarBDARama(MRSelectionNode nodo, ModestRSelectionsDB sourceDB, List<MRSelectionNode> listaCompletaNodos, Dictionary<long, long> mapClaves, ref TaskUtils.ExternCancelation externCancel)
        {
            if (externCancel.Cancel) return false;

            // Lock because sibling branches share the map.
            long padreTarget;
            lock (mapClaves)
            {
                padreTarget = mapClaves[nodo.Padre];
            }
            string finalname;
            // The node was built by the source instance, so its blobs are read from the source
            // file.
            InsertSelection(nodo.Nombre, nodo.Descripcion, padreTarget, nodo.GetSelectionData(), nodo.GetPreview(), nodo.PreviewInitCoords, nodo.SelectChildsWhenSelecting, nodo.CargarPreviewDeSubs, nodo.UseDefaultPreview, true, out finalname);
            // The new key is read back by final name and target parent so the node's children can
            // find their parent.
            long claveTarget = GetKey(finalname, padreTarget, true);
            lock (mapClaves)
            {
                mapClaves.Add(nodo.Clave, claveTarget);
            }

            // Children are found in the in-memory list loaded from the source.
            var hijos = listaCompletaNodos.Where(n => n.Padre == nodo.Clave);
            if (hijos == null || hijos.Count() == 0) return true;

            var externCancelLocal = externCancel;
            // Siblings are imported in parallel; each reads the cancellation flag from the local
            // copy.
            Parallel.ForEach(hijos, hijo =>
            {
                if (externCancelLocal.Cancel) return;
                ImportarBDARama(hijo, sourceDB, listaCompletaNodos, mapClaves, ref externCancelLocal);
            });
            return true;
        }

        #endregion
        
        #region Parte relativa a datos genéricos

        /// <summary>
        /// Writes the identifying entries through InsertDatainDiccionary of the base class; the
        /// DatabaseVersion entry is what marks the file as current, and UpdateDatabaseStruct calls
        /// this after a successful upgrade.
        /// </summary>
        public void WriteModestRIDDatabase()
        {
            InsertDatainDiccionary("DatabaseID", "ModestR Selections Database");
            // Stores DATABASEVERSION so the next open sees a current file.
            InsertDatainDiccionary("DatabaseVersion", DATABASEVERSION);
            InsertDatainDiccionary("DatabaseCopyright", "(c)Sample Institute.2015");
        }

        public void CreateGADMDownloaderLogTable()
        {
            try
            {
                // The test answers false both when the table is missing and when it is empty, so
                // for an empty existing table the CREATE below fails and the catch swallows it.
                if (!TestExisteGADMDownloaderLog())
                {
                    SQLiteConnection conexion = ConexionBDSelections();
                    conexion.Open();
                    // CodPais is the primary key, so logging the same code twice fails on insert.
                    string CreateQuery = "Create TABLE GADMDownloaderLog (CodPais string PRIMARY KEY,  Pais string)";
                    SQLiteCommand comando = new SQLiteCommand(CreateQuery, conexion);
                    comando.ExecuteNonQuery();

                    SafeCloseConection(conexion);
                }
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// The result is read back from the table rather than taken from the insert, so a code
        /// already logged still returns true.
        /// </summary>
        public bool InsertPaisGADMDownloaderLog(string codPais, string nombre, bool throwOnError = false)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                string entryComand = "INSERT INTO GADMDownloaderLog ( CodPais, Pais)  VALUES ( @CodPais, @Pais)";
                Object[] argsEnsambledData = new Object[] { codPais, nombre };
                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                SafeCloseConection(conexion);
                // True once the code is present in the log.
                return PaisHaSidoDescargado(codPais);
            }
            catch
            {
                // A failed insert may mean the table is missing, so it is created and the insert
                // retried on the same connection, which is still open because it is closed only
                // after success.
                CreateGADMDownloaderLogTable();
                try
                {
                    string entryComand = "INSERT INTO GADMDownloaderLog ( CodPais, Pais)  VALUES ( @CodPais, @Pais)";
                    Object[] argsEnsambledData = new Object[] { codPais, nombre };
                    ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                    SafeCloseConection(conexion);
                    return PaisHaSidoDescargado(codPais);
                }
                catch
                {
                    if (throwOnError) throw;
                    // Even after both attempts fail the answer comes from the table, so a
                    // duplicate code reports true.
                    return PaisHaSidoDescargado(codPais); 
                }
            }
        }

        /// <summary>
        /// Empties the log; a missing table is created instead, leaving it empty either way.
        /// </summary>
        public void LimpiarGADMDownloaderLog()
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                // No WHERE, so every logged code is removed.
                string entryComand = "DELETE FROM GADMDownloaderLog";
                ADOHelper.ExecuteNonQuery(conexion, entryComand);
                SafeCloseConection(conexion);
            }
            catch
            {
                // Reached when the delete fails, as when the table does not exist yet.
                CreateGADMDownloaderLogTable();
            }
        }

        /// <summary>
        /// Deletes only the listed codes; a null or empty list deletes every row.
        /// </summary>
        public void LimpiarGADMDownloaderLog(List<string> CodesList)
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                string entryComand = "DELETE FROM GADMDownloaderLog ";
                Object[] argsEnsambledData = null;
                // Without codes the argument array stays null and the plain DELETE removes all
                // rows.
                if (CodesList!=null && CodesList.Count>0)
                {
                    StringBuilder sb = new StringBuilder();
                    List<Object> codigos = new List<Object>();
                    foreach (var s in CodesList)
                    {
                        // One numbered placeholder per code. Example: ["ES", "FR"] builds
                        // "@CodPais0 , @CodPais1 , ".
                        sb.Append("@CodPais" + codigos.Count.ToString() + " , ");
                        codigos.Add(s);
                    }
                    // Removes the last " ," pair, leaving "@CodPais0 , @CodPais1 " with one
                    // trailing space inside the parentheses.
                    sb.Remove(sb.Length - 3, 2);
                    entryComand +=" WHERE CodPais IN ("+sb.ToString()+")";
                    argsEnsambledData = codigos.ToArray();
                }
                
                // Codes are bound as parameters in the same order as the numbered placeholders.
                ADOHelper.ExecuteNonQuery(conexion, entryComand, argsEnsambledData);
                SafeCloseConection(conexion);
            }
            catch
            {
                CreateGADMDownloaderLogTable();
            }
        }

        public bool PaisHaSidoDescargado(string CodPais)
        {
            // The using block and the explicit close both release the connection; the finally
            // closes it before the using disposes it.
            using (SQLiteConnection conexion = ConexionBDSelections())
            {
                conexion.Open();
                string entryComand = "select Count(*) from GADMDownloaderLog  WHERE  CodPais=@CodPais";

                try
                {
                    // Any error, including a missing table, reads as not downloaded.
                    long numeroDeHijos = (long)ADOHelper.ExecuteScalar(conexion, entryComand, new Object[] { CodPais });
                    return numeroDeHijos > 0;
                }
                catch
                {
                   return false;
                }
                finally
                {
                    SafeCloseConection(conexion);
                }
            }
        }

        public List<string> ListaPaisesDescargados()
        {
            List<string> lista = null;
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            DataSet Datos = new DataSet("ResultadoSQL");
            // Query and fill run outside any try, so a missing table throws; no logged codes gives
            // null rather than an empty list.
            string queryRow = "select CodPais from GADMDownloaderLog";
            SQLiteCommand comandoSQL = new SQLiteCommand(queryRow, (SQLiteConnection)conexion);
            SQLiteDataAdapter adaptadorSQL = new SQLiteDataAdapter(comandoSQL);
            adaptadorSQL.Fill(Datos, "Datos");
            if (Datos.Tables[0].Rows.Count > 0)
            {
                lista = new List<string>();
                foreach (DataRow fila in Datos.Tables[0].Rows)
                {
                    lista.Add(fila["CodPais"].ToString());
                }
            }
            
            SafeCloseConection(conexion);
            return lista;
        }

        public bool TestExisteGADMDownloaderLog()
        {
            using (SQLiteConnection conexion = ConexionBDSelections())
            {
                conexion.Open();
                // True only when the table exists and holds at least one row; an error such as a
                // missing table gives false.
                string entryComand = "select Count(*) from GADMDownloaderLog ";

                try
                {
                    long numeroDeHijos = (long)ADOHelper.ExecuteScalar(conexion, entryComand);
                    return numeroDeHijos > 0;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    SafeCloseConection(conexion);
                }
            }
        }

        #endregion
        #region Parte relativa al mantenimiento

        /// <summary>
        /// Upgrades step by step from the stored version. Example: version 6 skips the steps for 2,
        /// 3 and 4 and runs those for 7, 8, 9 and 10 in order, since there are no steps for 5 or 6.
        /// A backup is taken first; any failing step throws, the result is Older and the finally
        /// copies the backup over the file.
        /// </summary>
        private ModestRSelectionsDBVersionStatus UpdateDatabaseStruct(int version)
        {
            // Current files need no backup or changes.
            if (version == ModestRSelectionsDB.DATABASEVERSION) return ModestRSelectionsDBVersionStatus.OK;
            // A newer file is left untouched; the constructor decides what to do with it.
            if (version > ModestRSelectionsDB.DATABASEVERSION)
            {
                return ModestRSelectionsDBVersionStatus.Newer;
            }

            // Filled by MakeBackupCopy with the full backup path, used by the finally to delete or
            // restore.
            string backupNameForRecovery = "";
            bool backUpSucceed = false;
            bool updateSucceed = true;
            try
            {
                // Without a backup no step runs: the throw leads to Older.
                backUpSucceed = MakeBackupCopy(GetDBFileName(), out backupNameForRecovery);
                if(!backUpSucceed)
                {
                    throw new Exception("Error backing up shapes database. Cancelling update task");
                }
                
                // Each step checks the original version, so later steps also run after earlier
                // ones succeed.
                if (version < 2)
                {
                    if (!UpdateToVersion2()) throw new Exception("Error updating to version 2");
                    
                }
                if (version < 3)
                {
                    if (!UpdateToVersion3()) throw new Exception("Error updating shapes database. Trying to restore older version");
                    
                }
                if (version < 4)
                {
                    if (!UpdateToVersion4()) throw new Exception("Error updating shapes database. Trying to restore older version");
                    
                }
                if (version < 7)
                {
                    if (!UpdateToVersion7()) throw new Exception("Error updating shapes database. Trying to restore older version");
                    
                }
                if (version < 8)
                {
                    if (!UpdateToVersion8()) throw new Exception("Error updating shapes database. Trying to restore older version");
                    
                }
                if (version < 9)
                {
                    if (!UpdateToVersion9()) throw new Exception("Error updating shapes database. Trying to restore older version");
                    
                }
                // The last step is tied to DATABASEVERSION itself, so it runs for any file older
                // than the current version.
                if (version < ModestRSelectionsDB.DATABASEVERSION)
                {
                    if (!UpdateToVersion10()) throw new Exception("Error updating shapes database. Trying to restore older version"); 
                }

                // Escribir info en la base de datos
                if (version < ModestRSelectionsDB.DATABASEVERSION)  WriteModestRIDDatabase();

            }
            catch
            {
                // Set before returning because the finally runs after this return and reads the
                // flag to choose restore over delete.
                updateSucceed = false;
                // The catch cannot tell which step failed; every failure maps to Older.
                return ModestRSelectionsDBVersionStatus.Older;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the status being returned.
                try
                {
                    // After a full success the backup is no longer needed and is deleted.
                    if (backUpSucceed && updateSucceed) System.IO.File.Delete(backupNameForRecovery);
                    else
                    {
                        if (!updateSucceed)
                        {
                            try
                            {
                                // Overwrites the database with the backup taken before the first
                                // step; a failed copy is ignored.
                                System.IO.File.Copy(backupNameForRecovery, this.GetDBFileName(), true);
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

            // Reached only after every needed step succeeded.
            return ModestRSelectionsDBVersionStatus.OK;
        }

        /// <summary>
        /// Copies the file into a new backup in the same folder, returning false instead of
        /// throwing when the copy fails.
        /// </summary>
        public static bool MakeBackupCopy(string mapsDBfileName, out string backupName)
        {
            // The trailing separator lets the directory be joined with bare file names below.
            string pathToDB = Path.GetDirectoryName(mapsDBfileName) + Path.DirectorySeparatorChar;
            // Short date in the current culture, with slashes turned into dashes; other separators
            // stay as they are.
            string currentDay = DateTime.Today.ToShortDateString().Replace("/", "-");
            // Name is the file stem, then "_BKP_" and the date, then the original extension.
            backupName = Path.GetFileNameWithoutExtension(mapsDBfileName) + "_BKP_" + currentDay + Path.GetExtension(mapsDBfileName); int contar = 0;
            // When the name is taken, "_0" is appended; if that too exists "_1" is appended after
            // it, so suffixes pile up as "_0_1" rather than replace one another.
            while (File.Exists(pathToDB + backupName))
            {
                backupName = Path.GetFileNameWithoutExtension(backupName) + "_" + contar.ToString() + Path.GetExtension(backupName);
                contar++;
            }
            // Returned through out as the full path, which UpdateDatabaseStruct uses to restore or
            // delete.
            backupName = pathToDB + backupName;
            try
            {
                // Overwrite is allowed, though the loop above already picked a name that does not
                // exist.
                System.IO.File.Copy(mapsDBfileName, backupName, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds HasData and fills it from whether each row has a data blob.
        /// </summary>
        private bool UpdateToVersion2()
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                WaitformThreaded.ShowWaitForm("Updating shapes database", "Updating database to new version. Please wait a few minutes...", null);
                // An error adding the column is swallowed, so a table that already has HasData
                // still gets the backfill.
                string AlterCMD = "ALTER TABLE Polygons ADD COLUMN HasData Integer";
                SQLiteCommand comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                // corrergir datos de la BD
                AlterCMD = "UPDATE Polygons SET HasData=1 WHERE data IS NOT NULL";
                // Backfill in two statements: rows with a blob get 1 and rows without get 0.
                comando = new SQLiteCommand(AlterCMD, conexion);
                comando.ExecuteNonQuery();

                AlterCMD = "UPDATE Polygons SET HasData=0 WHERE data IS NULL";
                comando = new SQLiteCommand(AlterCMD, conexion);
                comando.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(null);
                SafeCloseConection(conexion);
            }
            return true;
        }

        /// <summary>
        /// Adds the index on padre; IF NOT EXISTS makes a rerun harmless.
        /// </summary>
        private bool UpdateToVersion3()
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                WaitformThreaded.ShowWaitForm("Updating shapes database", "Updating database to new version. Please wait a few minutes...", null);
                string AlterCMD = "Create INDEX IF NOT EXISTS PADREINDEX ON Polygons(padre)";
                SQLiteCommand comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }
            }
            catch
            {
                return false;
            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(null);
                SafeCloseConection(conexion);
            }
            return true;
        }

        /// <summary>
        /// Re-encodes every stored selection: each is read with the old deserializer and written
        /// back through UpdateSelection, which packs with ExPolygonF.PackList.
        /// </summary>
        private bool UpdateToVersion4()
        {
            try
            {
                WaitformThreaded.ShowWaitForm("Updating shapes database", "Updating database to new version. Please wait a few minutes...", null);
                var ListaNodos = ListaCompletaNodos();
                // An empty table has nothing to convert.
                if (ListaNodos == null) return true;
                int current = 0;
                // The work runs on a task so this thread can keep refreshing the progress panel.
                Task t = new Task(() =>
                {
                    try
                    {
                        
                        // Reads run in parallel across nodes; only nodes marked as having data are
                        // converted.
                        Parallel.ForEach(ListaNodos, nodo =>
                        {
                            if (nodo.TieneSeleccion)
                            {
                                List<ExPolygonF> selectionData = nodo.OLDGetSelectionDataParaUpdateaV4();

                                // The lock on the list lets only one UpdateSelection run at a
                                // time, so writes to the file do not overlap.
                                lock (ListaNodos)
                                {
                                    UpdateSelection(nodo.Clave, nodo.Nombre, nodo.Descripcion, selectionData, null, null, nodo.SelectChildsWhenSelecting, false, false, true);
                                }
                            }

                            // Progress counter read by the polling loop below.
                            current++;
                        });
                    }
                    catch
                    {
                        throw;
                    }

                    // Vacuum from the base class runs after all rewrites, inside the task.
                    Vacuum();
                }
                );
                t.Start();

                // Polls every 300 ms until the task ends; an exception inside the task is rethrown
                // by Wait, reaches the catch and makes the step fail.
                while (!t.Wait(300))
                {
                    ActiveWaitForm.SetPanelProgressBar("Updating database to new version. Please wait a few minutes without canceling...", ListaNodos.Count, current, false, false);
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(null);
            }
        }

        /// <summary>
        /// Adds the seven preview columns and then resets them on every row.
        /// </summary>
        private bool UpdateToVersion7()
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                WaitformThreaded.ShowWaitForm("Updating shapes database", "Updating database to new version. Please wait a few minutes...", null);
                // Each ADD COLUMN has its own try, so a column that already exists does not stop
                // the others from being added.
                string AlterCMD = "ALTER TABLE Polygons ADD COLUMN Preview Blob Integer";
                SQLiteCommand comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                AlterCMD = "ALTER TABLE Polygons ADD COLUMN ShowSubsPreview Integer";
                comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                AlterCMD = "ALTER TABLE Polygons ADD COLUMN UseDefaultPreview Integer";
                comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                AlterCMD = "ALTER TABLE Polygons ADD COLUMN PreviewX1 Real";
                comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                AlterCMD = "ALTER TABLE Polygons ADD COLUMN PreviewX2 Real";
                comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                AlterCMD = "ALTER TABLE Polygons ADD COLUMN PreviewY1 Real";
                comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                AlterCMD = "ALTER TABLE Polygons ADD COLUMN PreviewY2 Real";
                comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }

                // Every row gets preview flags 0, no preview blob and a zero rectangle, whatever
                // the columns held before.
                AlterCMD = "UPDATE Polygons SET ShowSubsPreview=0, UseDefaultPreview=0, Preview=null, PreviewX1=0, PreviewX2=0, PreviewY1=0, PreviewY2=0 ";
                comando = new SQLiteCommand(AlterCMD, conexion);
                comando.ExecuteNonQuery();
            }
            catch
            {
                return false;
            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(null);
                SafeCloseConection(conexion);
            }
            return true;
        }

        /// <summary>
        /// Strips the long separator from every stored name.
        /// </summary>
        private bool UpdateToVersion8()
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                WaitformThreaded.ShowWaitForm("Updating shapes database", "Updating database to new version. Please wait a few minutes...", null);
                // All rows, loaded without blobs.
                List<MRSelectionNode> nodos = ListaCompletaNodos();
                if (nodos != null)
                {
                    foreach (var nodo in nodos)
                    {
                        // Only names containing the current long separator are touched.
                        if (nodo.Nombre.Contains(LONGNAMESSEPARATOR))
                        {
                            // The name is passed unchanged; UpdateSelectionName replaces the
                            // separator with "_", and errors are ignored per row.
                            UpdateSelectionName(nodo.Clave, nodo.Nombre, false);
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(null);
                SafeCloseConection(conexion);
            }
            return true;
        }

        /// <summary>
        /// Adds the index on name that GetKey lookups use.
        /// </summary>
        private bool UpdateToVersion9()
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                WaitformThreaded.ShowWaitForm("Updating shapes database", "Updating database to new version. Please wait a few minutes...", null);
                string AlterCMD = "Create INDEX IF NOT EXISTS NombreINDEX ON Polygons(name)";
                SQLiteCommand comando = new SQLiteCommand(AlterCMD, conexion);
                try
                {
                    comando.ExecuteNonQuery();
                }
                catch
                {

                }
            }
            catch
            {
                return false;
            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(null);
                SafeCloseConection(conexion);
            }
            return true;
        }


        /// <summary>
        /// Rebuilds Polygons into the exact version-10 shape by copying every row into a new table,
        /// dropping the old one and renaming; the steps are not in one transaction, so a failure
        /// midway returns false and UpdateDatabaseStruct restores the backup.
        /// </summary>
        private bool UpdateToVersion10()
        {
            SQLiteConnection conexion = ConexionBDSelections();
            conexion.Open();
            try
            {
                WaitformThreaded.ShowWaitForm("Updating shapes database", "Updating database to new version. Please wait a few minutes...", null);
                #region Modificar la tabla
                #region Creación de la tabla temporal
                // Same definition as in CreateSelectionsDB, so upgraded and new files end with the
                // same table.
                string CreateQuery = "Create TABLE PolygonsNEW (Clave INTEGER PRIMARY KEY ASC,   name TEXT, description TEXT, padre integer, data Blob,  HasData integer, SelectChilds integer,  Preview Blob, ShowSubsPreview integer,  UseDefaultPreview integer,  PreviewX1 Real, PreviewX2 Real,  PreviewY1 Real, PreviewY2 Real )";
                SQLiteCommand comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();
                #endregion

                #region Recuperación de datos
                // Clave is copied explicitly, so every key and parent link is kept.
                string query = "INSERT INTO PolygonsNEW (clave, name, description , padre, data ,  hasdata, SelectChilds,  preview, ShowSubsPreview, UseDefaultPreview, PreviewX1,  PreviewX2,  PreviewY1,  PreviewY2  ) "
                                            + " SELECT clave, name, description , padre, data ,  hasdata, SelectChilds,  preview, ShowSubsPreview, UseDefaultPreview, PreviewX1,  PreviewX2,  PreviewY1,  PreviewY2  FROM Polygons";
                comando = new SQLiteCommand(query, conexion);
                comando.ExecuteNonQuery();
                #endregion

                #region borrar la tabla original
                // Dropping the table also drops its indexes, which is why they are created again
                // below.
                query = "DROP TABLE IF EXISTS Polygons";
                comando = new SQLiteCommand(query, conexion);
                comando.ExecuteNonQuery();
                #endregion

                #region renombrar la tabla nueva a la original
                // After the rename the new table takes the old name and every query works
                // unchanged.
                query = "ALTER TABLE PolygonsNEW RENAME TO Polygons";
                comando = new SQLiteCommand(query, conexion);
                comando.ExecuteNonQuery();
                #endregion

                #region regenerar índices
                // Recreates the padre and name indexes lost with the dropped table.
                CreateQuery = "Create INDEX IF NOT EXISTS PADREINDEX ON Polygons(padre)";
                comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();

                CreateQuery = "Create INDEX IF NOT EXISTS NombreINDEX ON Polygons(name)";
                comando = new SQLiteCommand(CreateQuery, conexion);
                comando.ExecuteNonQuery();
                #endregion
                #endregion
            
              
                // Vacuum from the base class compacts the file after the copy and drop.
                Vacuum();

            }
            catch
            {
                return false;
            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(null);
                SafeCloseConection(conexion);
            }
            return true;
        }

        #endregion
    }
}
