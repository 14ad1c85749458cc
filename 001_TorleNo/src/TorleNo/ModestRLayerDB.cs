/*
 * Stores GeoObject3D values as packed, optionally compressed blobs in a one-table SQLite file,
 * keyed by a numeric ID derived from .gob file names. The public constructor opens a long-lived
 * read connection and loads the compression flag from the base-class dictionary. Single reads
 * reuse that connection, while writes and multi-row reads open their own or use one the caller
 * supplies. The static builders create the file and table, store the flag and identification
 * entries, then fill the table from a folder of .gob files in one transaction.
 * CompressVisuaDataFolder repeats this for every image folder under the L* layer folders, and the
 * two ID/name mapping methods let the multi-row reader key its results by rebuilt file paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xurxo;
using System.Data.SQLite;
using System.IO;
using ModestRLib;
using System.Data;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace TorleNo
{

    /// <summary>
    /// This class basically handles a table of GeoObj3D for the database
    /// </summary>
    public class ModestRLayerDB : ModestRDBBaseClass
    {

        #region privates

        /// <summary>
        /// Decides for every blob read and write whether ZipUtils compression applies. The public
        /// constructor replaces it with the stored flag, and CreateLayerDB replaces it with its
        /// argument, so the true default is never relied on after construction.
        /// </summary>
        private bool _Comprimido = true;

        private const string GobObjectTable = "GobObject";




        /// <summary>
        /// Current Database version (only one defined for this session, although it can be of many active sessions...
        /// </summary>
        public const int DATABASEVERSION = 1;


        /// <summary>
        /// Returned by GetDBFileName. Both the public constructor and CreateLayerDB set it before
        /// any connection is created.
        /// </summary>
        private String LayerDBFileName = "";



        #endregion

        #region public interfaces

        /// <summary>
        /// Shared read connection used by GetGeoObject3D through getCurrentReadConexion. Only the
        /// finalizer closes it.
        /// </summary>
        SQLiteConnection conexionReadModestR = null;
        /// <summary>
        /// The file must already contain the ComprimidoFlag dictionary entry, otherwise
        /// ReadComprimidoFlag throws after the read connection has been opened.
        /// </summary>
        public ModestRLayerDB(string LayerDBFileName)
        {
            this.LayerDBFileName = LayerDBFileName;
            conexionReadModestR = ConexionBDLayer();
            conexionReadModestR.Open();
            // Loaded here so the flag is known before any blob is decoded.
            _Comprimido = ReadComprimidoFlag();
        }

        ~ModestRLayerDB()
        {
            SafeCloseConection(conexionReadModestR);
        }

        /// <summary>
        /// Used only by CreateLayerDB, which sets the file name and flag itself. It does not open
        /// the read connection and does not read the flag, which does not exist yet in a new file.
        /// The first GetGeoObject3D call opens the connection lazily.
        /// </summary>
        private ModestRLayerDB()
        {

        }



        /// <summary>
        /// Double-checked lock. The outer test skips locking once the connection is open. The inner
        /// test stops two threads that both saw a closed connection from replacing it twice. A
        /// connection that exists but is not open is closed and replaced with a new one.
        /// </summary>
        private SQLiteConnection getCurrentReadConexion()
        {
            if ((conexionReadModestR == null) || 
                               (conexionReadModestR.State!= ConnectionState.Open))
            {
                lock (this)
                {
                    if ((conexionReadModestR == null) ||
                                           (conexionReadModestR.State != ConnectionState.Open))
                    {
                        SafeCloseConection(conexionReadModestR);
                        conexionReadModestR = ConexionBDLayer();
                        conexionReadModestR.Open();
                    }
                }
            }
            return conexionReadModestR;
        }


        /// <summary>
        /// Returns true if the Layer is compressed
        /// </summary>
        public bool Comprimido
        {
            get
            {
                return _Comprimido;
            }
        }

        /// <summary>
        /// Returns the DB File Name
        /// </summary>
        /// <returns></returns>
        public override string GetDBFileName()
        {
            return LayerDBFileName;
        }


        /// <summary>
        /// Returns the connection string for the Current opened database
        /// </summary>
        /// <returns></returns>
        public string CadenaConexionBDLayer()
        {
            return CadenaConexionBD();
        }


        /// <summary>
        /// Returns a SQLite connection to current opened database
        /// </summary>
        /// <returns></returns>
        public SQLiteConnection ConexionBDLayer()
        {

            // Each call returns a new, unopened connection. The caller must open it and later
            // close it.
            return new SQLiteConnection(CadenaConexionBDLayer());
        }



        /// <summary>
        /// Creates a new layer database, compressed or not
        /// 
        /// </summary>
        /// <param name="FilePathnewDB"></param>
        /// <param name="comprimido"></param>
        /// <returns></returns>
        public static ModestRLayerDB CreateLayerDB(String FilePathnewDB, bool comprimido)
        {
            //First, create the file
            SQLiteConnection.CreateFile(FilePathnewDB);
            SQLiteConnection conexionModestR;

            String createtable;
            SQLiteCommand queryModestRCreateTable;
            // The private constructor is needed because the public one would read a flag that has
            // not been written yet.
            ModestRLayerDB ndb = new ModestRLayerDB();
            ndb.LayerDBFileName = FilePathnewDB;
            //Now, creating the neccesary tables for a ModestR Database

            //Open connection wit SQLITE
            conexionModestR = ndb.ConexionBDLayer();
            conexionModestR.Open();

            try
            {
                //Creating the GobObject Table
                createtable = "Create TABLE " + GobObjectTable + " (" +
                       "IDObject INTEGER PRIMARY KEY, " +
                       "data Blob)";



                queryModestRCreateTable = new SQLiteCommand(createtable, conexionModestR);
                queryModestRCreateTable.ExecuteNonQuery();
                // The field is set before the flag is stored, so the in-memory value matches the
                // file. The two dictionary writes go through base-class methods, not through
                // conexionModestR, which is used here only to create the table.
                ndb._Comprimido = comprimido;
                ndb.WriteComprimidoFlag(comprimido);
                ndb.WriteModestRIDDatabase();
            }
            finally
            {
                SafeCloseConection(conexionModestR);
            }
            // The returned object has no open read connection until its first single-object read.
            return ndb;
        }






        /// <summary>
        /// Builds a new layer file and inserts one row per .gob file in LayerFolder, all inside the
        /// connection returned by OpenTrans. A cancel from the wait form calls CloseTrans with
        /// false, sets canceled and returns null, but the file created by CreateLayerDB is left on
        /// disk. An exception also calls CloseTrans with false and is rethrown. CloseTrans is
        /// called with true only after every file has been inserted.
        /// </summary>
        public static ModestRLayerDB CreateLayerDBFromGOBFiles(String FilePathnewDB, string LayerFolder, bool comprimido, bool ShowProgress, bool AllowCancel,
            out bool canceled)
        {

            ModestRLayerDB ndb = CreateLayerDB(FilePathnewDB, comprimido);
            canceled = false;
           
            SQLiteConnection connection = ndb.OpenTrans();
            string[] gobfiles = Directory.GetFiles(LayerFolder, "*.gob");
            int NCont = 0;
            try
            {
                foreach (string file in gobfiles)
                {
                    if (ShowProgress)
                    {
                        
                        // NCont is incremented after the progress update, so the bar starts at 0
                        // of gobfiles.Length.
                        ActiveWaitForm.SetPanelProgressBar("Compressing "+LayerFolder, gobfiles.Length, NCont,AllowCancel, true);
                        Application.DoEvents();

                        if (ActiveWaitForm.Cancel)
                        {
                            canceled = true;
                            ndb.CloseTrans(connection, false);
                            return null;
                        }
                    }
                    NCont++;
                    Xurxo.GeoObject3D go= (Xurxo.GeoObject3D)Utils.FileUnSerializeObject(file);
                    // A file name that matches neither pattern throws here, which ends in the
                    // catch block and CloseTrans with false.
                    long goid = GetGOBIDFromFileName(file);
                    // Packed uncompressed here. The byte[] overload of InsertGOBObject compresses
                    // it when the layer flag is set.
                    byte[] data = GeoObject3dPack.Pack(go);
                    /***** This is only for testing ****/
                    GeoObject3dPack.TestEquals(go, GeoObject3dPack.UnPack(data));
                    /************/
                    ndb.InsertGOBObject(connection, goid, data);

                    Console.WriteLine(" Saving cell "+goid);
                }
            }
            catch
            {
                ndb.CloseTrans(connection, false);
                throw;
            }

            ndb.CloseTrans(connection, true);

            return ndb;
        }







        /// <summary>
        /// Returns the ID to associate to a given GOB file given its filename
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static long GetGOBIDFromFileName(string filename)
        {
            // Two ID ranges are kept apart. CELLOB names map to 1000000 and above, GOBNR names to
            // below 1000000. The name is upper-cased first, so the match ignores case.
            long resul = 0;
            string Name = Path.GetFileNameWithoutExtension(Path.GetFileName(filename)).ToUpper();
            if (Name.StartsWith("CELLOB"))
            {
                //                CellOb - 0 - 0.gob
                string[] gobp = Name.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                // A non-numeric part makes int.Parse throw. A name with fewer than three parts
                // fails on the array index.
                int fil = int.Parse(gobp[1]);
                int col = int.Parse(gobp[2]);
                // col must be below 1000 so it fits in the last three digits and the mapping can
                // be reversed. fil is not range-checked here.
                if (!(col < 1000)) throw new Exception("Error in GetGOBIDFromFileName. Id cannot be correctly evaluated");
                resul = 1000000 + fil * 1000 + col;

            }
            else if (Name.StartsWith("GOBNR"))
            {
                //GOBNR0.gob
                int nrgob = int.Parse(Name.Replace("GOBNR", ""));
                resul = nrgob;
                if (!(resul < 1000000)) throw new Exception("Error in GetGOBIDFromFileName. Id cannot be correctly evaluated");
            }
            else
            {
                throw new Exception("Error in GetGOBIDFromFileName. Name not recognized");
            }
            return resul;
        }

        /// <summary>
        /// Returns the GOB FileName from a given GobID
        /// </summary>
        /// <param name="idgob"></param>
        /// <returns></returns>
        public static string GetFileNameFromGOBID(long idgob)
        {
            string resul = "";
            // Inverse of GetGOBIDFromFileName. 42 gives "GOBNR42.gob". 1003025 gives 3025, split
            // into 3 and 25, so "CELLOB-3-25.gob". Names always come back with upper-case
            // prefixes, whatever the case of the original file name.
            if (idgob < 1000000)
            {
                resul = "GOBNR" + idgob.ToString() + ".gob";
            }
            else
            {
                resul = "CELLOB-";
                idgob -= 1000000;
                long ent = (idgob / 1000);
                long dec = (idgob % 1000);
                resul += ent.ToString() + "-" + dec.ToString()+".gob";
            }
            return resul;
        }

        /// <summary>
        /// Inserts a new GoBObject in DB.
        /// If already exists, it is updated
        /// </summary>
        /// <param name="GoBID"></param>
        /// <param name="geoObject3D"></param>
        /// <param name="throwOnError"></param>
        /// <returns></returns>
        public bool InsertGOBObject(long GoBID, GeoObject3D geoObject3D,bool throwOnError=true)
        {
            // Convenience overload. It opens its own connection for a single insert and closes it
            // in finally even if the insert throws.
            SQLiteConnection conexionModestR = ConexionBDLayer();
            conexionModestR.Open();
            try
            {
                return InsertGOBObject(conexionModestR, GoBID, geoObject3D, throwOnError);
            }
            finally
            {
                SafeCloseConection(conexionModestR);
            }
        }

        public bool InsertGOBObject(SQLiteConnection conexionModestR, long GoBID, GeoObject3D geoObject3D, bool throwOnError=true)
        {
            // Packs the object and then unpacks it again for TestEquals before storing the packed
            // bytes.
            byte[] data = GeoObject3dPack.Pack(geoObject3D);

            GeoObject3dPack.TestEquals(geoObject3D, GeoObject3dPack.UnPack(data));
                return InsertGOBObject(conexionModestR, GoBID, data, throwOnError);
        }

        public bool InsertGOBObject(SQLiteConnection conexionModestR, long GoBID, byte[] data,bool throwOnError=true)
        {
            // Null data skips compression and is passed on unchanged.
            if ((data != null) && (_Comprimido))
            {
                data = ZipUtils.Compress(data);
            }

            string query;
            try
            {
                // Insert is tried first. When the ID already exists, the primary-key violation
                // throws and the code falls through to UPDATE. Any other insert failure also falls
                // through to the UPDATE.
                query = "INSERT INTO " + GobObjectTable
                        + " ( IDObject, data  )"
                        + "  VALUES ( @IDObject,  @data )";

                ADOHelper.ExecuteNonQuery(conexionModestR, query, GoBID, data);
                return true;
            }
            catch
            {
                try
                {
                    query = "UPDATE " + GobObjectTable + " SET data=@data WHERE IDObject=" + GoBID.ToString();
                    ADOHelper.ExecuteNonQuery(conexionModestR, query, data);
                    return true;
                }
                catch
                {
                    // Reached only when both the insert and the update failed. throwOnError
                    // chooses between rethrowing the update's exception and returning false.
                    if (throwOnError) throw;
                    return false;
                }
            }

        }


        public GeoObject3D GetGeoObject3D(string filename,bool throwOnNotExists)
        {
            return GetGeoObject3D(GetGOBIDFromFileName(filename), throwOnNotExists);
        }



        /// <summary>
        /// GetGeoObject3D template
        /// </summary>
        /// <param name="celdaID"></param>
        /// <returns></returns>
        public GeoObject3D GetGeoObject3D(long celdaID,bool throwOnNotExists)
        {
            // The query goes to the shared read connection first. If that throws, it is retried
            // once on a new connection that is closed afterwards.
            try
            {
                string query = "select data from " + GobObjectTable + " where IDObject=" + celdaID.ToString() + " LIMIT 1";
                byte[] data = null;
                try
                {
                    data = (byte[])ADOHelper.ExecuteScalar(getCurrentReadConexion(), query);
                }
                catch
                {
                    SQLiteConnection newone=ConexionBDLayer();
                    newone.Open();
                    try
                    {
                        data = (byte[])ADOHelper.ExecuteScalar(newone, query);
                    }
                    finally
                    {
                        SafeCloseConection(newone);
                    }
                }
                // ExecuteScalar gives null when no row matches, so a missing ID is handled here.
                if (data == null)
                {
                    if (throwOnNotExists)
                    {
                        throw new Exception("Error in GetGeoObject3D. Id not found in ModestrLayerDB");
                    }
                    else
                    {
                        return null;
                    }
                }
                // Blobs are decompressed only when the layer flag is set, matching how
                // InsertGOBObject stored them.
                if (_Comprimido)
                    data = ZipUtils.DeCompress(data);
                return GeoObject3dPack.UnPack(data);
            }
            catch
            {
                // Any failure, including decompression or unpacking errors, ends up as the same
                // "not found" exception, or null when throwOnNotExists is false.
                if (throwOnNotExists)
                    throw new Exception("Error in GetGeoObject3D. Id not found in ModestrLayerDB");
                return null;
            }


        }

        public Dictionary<string, GeoObject3D> GetGeoObject3DList(List<string> filenames, string Folder)
        {
            // Select is lazy, so each name is converted inside the other overload's foreach. An
            // unrecognised name therefore surfaces as that overload's generic exception.
            return GetGeoObject3DList(filenames.Select(op => GetGOBIDFromFileName(op)),Folder);
          
        }

        /// <summary>
        /// Multithread list, used in ReadLayer
        /// It returns a filename =>GeoObject3D
        /// </summary>
        /// <param name="celdaIDs"></param>
        /// <param name="Folder"></param>
        /// <returns></returns>
        public Dictionary<string, GeoObject3D> GetGeoObject3DList(IEnumerable<long> celdaIDs,string Folder)
        {

            SQLiteConnection conexionModestR = ConexionBDLayer(); 
            conexionModestR.Open();
            try
            {
                // Returns full paths built from Folder and the rebuilt file name, mapped to the
                // decoded objects. IDs with no matching row are simply absent from the dictionary.
                Dictionary<string, GeoObject3D> result = new Dictionary<string, GeoObject3D>();
                StringBuilder sblist = new StringBuilder(10000);
                foreach (long gobid in celdaIDs)
                {
                    sblist.Append(gobid.ToString() + ",");
                }

                // Example: IDs 42 and 1003025 give "42,1003025" once the trailing comma is
                // trimmed, used as the IN list.
                string cadenaids = sblist.ToString().TrimEnd(new char[] { ',' });

                string query = "select data, IDObject from " + GobObjectTable + " where IDObject IN(" + cadenaids + ")";
                SQLiteCommand cmd = new SQLiteCommand(query, conexionModestR);
                SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);

                DataSet copyDS = new DataSet("ResultadoSQL");
                // All rows are loaded into memory first, so the parallel decode below never
                // touches the connection.
                da.Fill(copyDS, "Gobs");

                if (copyDS.Tables[0].Rows.Count == 0) return result;

                //Now the multithreading version...

                Parallel.ForEach(copyDS.Tables[0].Rows.Cast<DataRow>(),() => new Dictionary<string, GeoObject3D>(),(fila, loop, subtotal) => 
                {
                    // Each worker fills its own local dictionary, so no lock is needed while rows
                    // are decompressed and unpacked.
                    byte[] celdaBytes = (byte[])fila[0];
                    if (celdaBytes != null)
                    {
                        if (_Comprimido) celdaBytes = ZipUtils.DeCompress(celdaBytes);
                        GeoObject3D celda = GeoObject3dPack.UnPack(celdaBytes);
                        // IDObject is the primary key, so each key appears only once, and the
                        // merge below cannot meet a duplicate.
                        string filename = GetFileNameFromGOBID(long.Parse(fila[1].ToString()));
                        string fina = Path.Combine(Folder, filename);
                        subtotal.Add(fina, celda);
          
                    }
                    return subtotal;
                },(rsubtotal) => 
                       {
                           // The local-finally delegate can run on several threads at once, so
                           // merging into the shared result is locked.
                           lock (result)
                           {
                               foreach (string key in rsubtotal.Keys)
                               {
                                   result.Add(key, rsubtotal[key]);
                               }
                           }

                       });

                return result;
            }
            catch
            {
                // The original exception is discarded. Decode errors and bad names both surface
                // with this not-found message.
                throw new Exception("Error in GetGeoObject3D. Id not found in ModestrLayerDB");
            }
            finally
            {
                SafeCloseConection(conexionModestR); 
            }

        }

        /// <summary>
        /// Writes three identification entries through the base-class dictionary. DatabaseVersion
        /// takes DATABASEVERSION.
        /// </summary>
        public void WriteModestRIDDatabase()
        {
            InsertDatainDiccionary("DatabaseID", "ModestR PG Database");
            InsertDatainDiccionary("DatabaseVersion", ModestRLayerDB.DATABASEVERSION);
            InsertDatainDiccionary("DatabaseCopyright", "(c)Example Institute.2012");
            
        }





        /// <summary>
        /// Stored as a bool so that ReadComprimidoFlag can cast it back directly.
        /// </summary>
        public void WriteComprimidoFlag(bool comprimido)
        {
            InsertDatainDiccionary("ComprimidoFlag", comprimido);

        }

        /// <summary>
        /// A missing entry, a failed read, or a value that is not a bool all produce the same
        /// exception message.
        /// </summary>
        public bool ReadComprimidoFlag()
        {
            try
            {
                object resul = GetDataFromDictionary("ComprimidoFlag");
                if (resul == null)
                    throw new Exception("Cannot read ReadComprimidoFlag in ModestRLayerDB");
                return (bool)resul;
            }
            catch
            {
                throw new Exception("Cannot read ReadComprimidoFlag in ModestRLayerDB");
            }
        }


        /// <summary>
        /// Only versions below 1 are touched. They get the identification entries written, and
        /// false is returned only if that write throws.
        /// </summary>
        private bool UpdateDatabaseStruct(int version)
        {
            if (version < 1)
            {
                SQLiteConnection conexionModestR = ConexionBDLayer();
                conexionModestR.Open();
                try
                {
                    try
                    {
                        //Older databases do not have any internal ModestR database identification
                        WriteModestRIDDatabase();
                    }
                    catch
                    {
                        return false;
                    }
                }
                finally
                {
                    SafeCloseConection(conexionModestR);
                }
            }
            return true;
        }

        /// <summary>
        /// Given a directory that contains well the L0,L1,L2,L3 folders,
        /// create a similar folder but with compressed databases inside and raster.
        /// Returns false if error or the operation was cancelled by the user.
        /// </summary>
        /// <param name="VisualdataFolder"></param>
        /// <param name="ShowProgress"></param>
        /// <param name="AllowCancel"></param>
        public static bool CompressVisuaDataFolder(string VisualdataFolder, bool ShowProgress, bool AllowCancel)
        {
            // The output goes next to the input with "_DB" appended, e.g. Data becomes Data_DB.
            // Each L* layer folder is mirrored there, along with every image folder inside it.
            // Each mirrored image folder gets its LODRaster.dat copied over with overwrite. If the
            // source folder has top-level .gob files, a compressed ModestRlayer.DB is also built
            // from them.
            bool canceled = false;
            string[] dirs = Directory.GetDirectories(VisualdataFolder, "L*");
            if (dirs.Length == 0)
            {
                MessageBoxWF.Show(null, "Error: no L0, L1, L2... folders found in " + VisualdataFolder);
                return false;
            }
            string dirshort = VisualdataFolder + "_DB";
            // An existing output folder is not emptied. Confirming the dialog lets copies
            // overwrite files inside it.
            if (Directory.Exists(dirshort))
            {
                if (MessageBoxWF.Show(null, dirshort + " already exists. This folder and its data will be OVERWRITTEN! Continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return false;
            }
            Directory.CreateDirectory(dirshort);
            int nlayersDef = 0;
            foreach (string Layerfold in dirs)
            {
                if (ShowProgress)
                {
                    ActiveWaitForm.SetPanelProgressBar("Compressing " + Path.GetFileName(Layerfold), dirs.Length, nlayersDef,AllowCancel, true);
                    if (ActiveWaitForm.Cancel)
                    {
                        return false;
                    }
                    // The counter advances only when progress is shown, because it is used only by
                    // the bar.
                    nlayersDef++;
                }
                string destlayerfold = Path.Combine(dirshort, Path.GetFileName(Layerfold));
                Directory.CreateDirectory(destlayerfold);
                string[] image_folders = Directory.GetDirectories(Layerfold);
                foreach (string image_folder in image_folders)
                {
                    Application.DoEvents();
                    string destimagefolder = Path.Combine(destlayerfold, Path.GetFileName(image_folder));
                    Directory.CreateDirectory(destimagefolder);
                    // An image folder without LODRaster.dat makes File.Copy throw, so the method
                    // ends with an exception rather than returning false.
                    File.Copy(Path.Combine(image_folder, "LODRaster.dat"), Path.Combine(destimagefolder, "LODRaster.dat"), true);
                    string[] gobfiles = Directory.GetFiles(image_folder, "*.gob", SearchOption.TopDirectoryOnly);
                    if (gobfiles.Length != 0)
                    {
                        //The folder contains gob files
                        CreateLayerDBFromGOBFiles(Path.Combine(destimagefolder, "ModestRlayer.DB"), image_folder, true,ShowProgress,AllowCancel,out canceled);
                    }
                    // canceled changes only when a nested build reports a cancel. It is checked
                    // after every image folder, so no further folders are processed once it is
                    // set.
                    if (canceled)
                        return false;
                }


            }
            return true;
        }


        #endregion





    }
}
