/*
 * Keeps one compressed presence grid per habitat type in an SQLite file with a single BitMatrixes
 * table keyed by habitat number. CreateBitMatrixDB makes the file and table. GenerateFrom empties
 * the table and marks every one-minute cell where the cached areas list a habitat. It then saves
 * each grid through InsertMatrix, which packs and compresses it and then inserts or updates the
 * row. GetMatrixFor reads rows back, decompresses and unpacks them, and can OR several habitats
 * into one grid. TestMatrixes reloads every stored grid and compares each cell with the cached
 * areas; GenerateFrom can run it right after saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace TorleNo
{
    public class ModestRBitMatrixDB : ModestRDBBaseClass
    {
        public const int DATABASEVERSION = 1;
        //Propiedades

        private string DBFileName = "";

        public ModestRBitMatrixDB(string DBFileName)
        {
            this.DBFileName = DBFileName;
        }

        private ModestRBitMatrixDB() { }

        public override string GetDBFileName()
        {
            return DBFileName;
        }

        public string CadenaConexionBitMatrixDB()
        {
            return base.CadenaConexionBD();
        }

        public SQLiteConnection ConexionBitMatrixDB()
        {
            // Returns a new, unopened connection on each call; every caller here opens it and
            // closes it through SafeCloseConection.
            return new SQLiteConnection(CadenaConexionBitMatrixDB());
        }

        /// <summary>
        /// CreateFile replaces any file at that path with an empty database, so grids stored there
        /// before are lost.
        /// </summary>
        public static ModestRBitMatrixDB CreateBitMatrixDB(string FilePathnewDB)
        {
            //Crea archivo .ModestR
            SQLiteConnection.CreateFile(FilePathnewDB);
            //Abre archivo
            ModestRBitMatrixDB bitMatrixDB = new ModestRBitMatrixDB();
            bitMatrixDB.DBFileName = FilePathnewDB;
            SQLiteConnection objCnn = bitMatrixDB.ConexionBitMatrixDB();
            objCnn.Open();
            //Ejecuta los script para la creación de las tablas

            //BitMatrixes
            string commandText = @"Create TABLE BitMatrixes (HabitatID INTEGER PRIMARY KEY, data BLOB)";
            // HabitatID INTEGER PRIMARY KEY allows one row per habitat number; the data column
            // holds the compressed packed grid or NULL.
            SQLiteCommand cmd = new SQLiteCommand(commandText, objCnn);
            cmd.ExecuteNonQuery();
            SafeCloseConection(objCnn);
            return bitMatrixDB;
        }

        private bool InsertMatrix(SQLiteConnection conexionModestR, PolygonType habitat, byte[] data, bool throwOnError)
        {
            try
            {
                if (data != null)
                {
                    // Only non-null grids are compressed; a null grid reaches deriveParameters as
                    // null and is stored as NULL.
                    data = ZipUtils.Compress(data);
                }

                string commandText = @"INSERT INTO BitMatrixes (HabitatID, data)  VALUES ( @HabitatID,  @data)";
                object[] param = new Object[] { PolygonTypeUtils.PolygonTypeToByte(habitat), data };
                // The caller's connection must already be open, since this ExecuteNonQuery
                // overload never opens it.
                ADOHelper.ExecuteNonQuery(conexionModestR, commandText, param);
                return true;
            }
            catch
            {
                try
                {
                    // Any failed insert falls back to overwriting that habitat's data, including a
                    // duplicate HabitatID when a row already exists, so repeated saves replace the
                    // stored grid. The habitat number is written into the SQL text and only @data
                    // is bound.
                    String commandText = "UPDATE BitMatrixes SET data=@data WHERE HabitatID=" + PolygonTypeUtils.PolygonTypeToByte(habitat).ToString();
                    object[] param = new Object[] { data };
                    ADOHelper.ExecuteNonQuery(conexionModestR, commandText, param);
                    return true;
                }
                catch
                {
                    // When both statements fail, the update's exception is rethrown if asked;
                    // otherwise the method reports false.
                    if (throwOnError)
                        throw;
                }
                return false;
            }
        }

        public bool InsertMatrix(PolygonType habitat, World1x1MinBitMatrix matrix, bool throwOnError)
        {
            SQLiteConnection dbConn = ConexionBitMatrixDB();
            dbConn.Open();

            try
            {
                byte[] data = null;
                if (matrix != null)
                {
                    // The grid is packed into bytes here; a null matrix is saved as NULL.
                    data = matrix.Pack().ToArray();
                }
                return InsertMatrix(dbConn, habitat, data, throwOnError);
            }
            catch
            {
                // Packing errors end up here. Errors from the private InsertMatrix arrive only
                // when throwOnError is set, because otherwise it returns false instead of
                // throwing.
                if (throwOnError)
                    throw;
                return false;
            }
            finally
            {
                SafeCloseConection(dbConn);
            }
        }

        public World1x1MinBitMatrix GetMatrixFor(PolygonType habitat)
        {
            SQLiteConnection dbConn = ConexionBitMatrixDB();
            dbConn.Open();
            World1x1MinBitMatrix matrixOut = null;

            try
            {
                // Errors from reading, decompressing or unpacking propagate to the caller after
                // the finally block closes the connection.
                string commandText = "select data from BitMatrixes where HabitatID=" + PolygonTypeUtils.PolygonTypeToByte(habitat).ToString();
                // ExecuteScalar returns the data column of the first matching row, with no
                // parameters bound.
                byte[] data = (byte[])ADOHelper.ExecuteScalar(dbConn, commandText, null);
                data = ZipUtils.DeCompress(data);
                matrixOut = World1x1MinBitMatrix.UnPack(data);
            }
            finally
            {
                SafeCloseConection(dbConn);
            }

            return matrixOut;
        }

        public World1x1MinBitMatrix GetMatrixFor(HashSet<PolygonType> habitats)
        {
            World1x1MinBitMatrix newDefMtrx = null;
            foreach (PolygonType habitatType in habitats)
            {
                PolygonType matrixType = habitatType;
                // A selection polygon type is replaced by its habitat type before loading.
                if (PolygonTypeUtils.IsSelectionPolyType(habitatType))
                {
                    matrixType = PolygonTypeUtils.GetHabitatTypeForSelectionType(habitatType);
                }

                World1x1MinBitMatrix cursorMatrix = GetMatrixFor(matrixType);

                // The first grid is used as loaded, and each later one is OR-ed in, so a cell is
                // set when any listed habitat has it. For {A, B} a cell is set if A or B has it.
                // An empty set returns null, and two types mapping to one habitat give the same
                // grid, since OR is idempotent.
                if (newDefMtrx == null)
                {
                    newDefMtrx = cursorMatrix;
                }
                else
                {
                    newDefMtrx = new World1x1MinBitMatrix(newDefMtrx.DoOrWith(cursorMatrix).GetInternalData());
                }
            }
            return newDefMtrx;
        }

        public static World1x1MinBitMatrix GetMatrixFor(MapProperties mapprops, HashSet<PolygonType> habitats)
        {
            // Opens the grid file named by mapprops.WorldMatrixDB.
            ModestRBitMatrixDB bitMatrixDB = new ModestRBitMatrixDB(mapprops.WorldMatrixDB);
            return bitMatrixDB.GetMatrixFor(habitats);
        }

        public void GenerateFrom(MapProperties mapProps, bool ShowProgress, bool testResult)
        {
            SQLiteConnection conexionBitMatrixesDB = ConexionBitMatrixDB();
            conexionBitMatrixesDB.Open();

            //Delete all matrixes in DB
            try
            {
                // All stored rows are removed first, so no grid from an earlier run is kept for a
                // habitat that is not saved again.
                string sql = "DELETE FROM BitMatrixes";
                SQLiteCommand command = new SQLiteCommand(sql, conexionBitMatrixesDB);
                command = new SQLiteCommand(sql, conexionBitMatrixesDB);
                command.ExecuteNonQuery();
            }
            catch
            {
            }
            finally
            {
                SafeCloseConection(conexionBitMatrixesDB);
            }

            //Create cache of matrixes
            Dictionary<PolygonType, World1x1MinBitMatrix> matrixes = new Dictionary<PolygonType, World1x1MinBitMatrix>();
            // One empty grid is made per habitat type up front, so the parallel loop below only
            // reads the dictionary and never adds keys. An area of a type outside
            // GetHabitatPolyTypes would throw KeyNotFoundException there.
            foreach (PolygonType pType in PolygonTypeUtils.GetHabitatPolyTypes())
            {
                matrixes.Add(pType, new World1x1MinBitMatrix());
            }

            //Get all areas from DB
            WaitformThreaded.ShowWaitForm("Inserting cells", "Inserting cells in DB. Please wait...", null, false, false);
            
            AreasDBCache areasDB = AreasDBCache.GetAreasDBCache(mapProps);

            // 21600 columns by 10800 rows covers 360 by 180 degrees at 60 cells per degree, one
            // cell per arc minute. Columns run in parallel, and each iteration writes only cells
            // in its own column.
            Parallel.For(0, 21600, lon =>
            {
                if (ShowProgress)
                {
                    ModestRLib.ActiveWaitForm.RefreshWaitForm("Generating matrix data for AreasDB (" + lon.ToString() + ")");
                }

                for (int lat = 0; lat < 10800; lat++)
                {
                    Dictionary<PolygonType, double> areasForMinute = areasDB.AreasInMinute(lon, lat);

                    // A type listed for the minute sets its bit only when its area is positive,
                    // the same rule TestMatrixes checks.
                    foreach (PolygonType pType in areasForMinute.Keys)
                    {
                        if (areasForMinute[pType] > 0)
                            matrixes[pType].SetValueAtMinutes(lon, lat, true);
                    }
                }
            });

            //Save matrixes to DB
            ModestRLib.ActiveWaitForm.RefreshWaitForm2("Inserting cells", "Inserting cells in DB. Please wait...", false, false);
            foreach (PolygonType pType in PolygonTypeUtils.GetHabitatPolyTypes())
            {
                // throwOnError is true, so a failed save stops generation before the test.
                InsertMatrix(pType, matrixes[pType], true);
            }

            string testMsg = "";
            // The test reloads the saved grids from the file, so it checks the whole save and load
            // path; its message is not used here.
            if (testResult)
                TestMatrixes(mapProps, out testMsg, ShowProgress);
        }

        public static bool TestDBMatrix(MapProperties mapprops, bool ShowProgress)
        {
            string message = "";
            ModestRBitMatrixDB bitMatrixDB = new ModestRBitMatrixDB(mapprops.WorldMatrixDB);
            // Runs the full test over every column and discards the message.
            return bitMatrixDB.TestMatrixes(mapprops, out message, ShowProgress);
        }

        public bool TestMatrixes(MapProperties mapProps, out string message, bool ShowProgress, bool fastMode = false)
        {
            try
            {
                message = "";
                AreasDBCache areas = AreasDBCache.GetAreasDBCache(mapProps);
                Dictionary<PolygonType, World1x1MinBitMatrix> matrixes = new Dictionary<PolygonType, World1x1MinBitMatrix>();

                if (ShowProgress) WaitformThreaded.ShowWaitForm("Loading data", "Loading data. Please wait...", null, false, false);
                foreach (PolygonType pType in PolygonTypeUtils.GetHabitatPolyTypes())
                {
                    // GetMatrixFor opens and closes its own connection for each habitat.
                    matrixes.Add(pType, GetMatrixFor(pType));
                }

                if (ShowProgress) WaitformThreaded.ShowWaitForm("Testing WorldBitMatrixes", "Loading data. Please wait...", null, false, false);

                // Fast mode tests only every 100th column, x = 0, 100, ..., 21500, which is 216
                // columns instead of 21600.
                int jump = fastMode ? 100 : 1;

                for (int x = 0; x < 21600; x += jump)
                {
                    if (ShowProgress) ModestRLib.ActiveWaitForm.SetPanelProgressBar("Testing longitude " + x.ToString(), 21600, x, false, false);

                    bool longitudeOK = true;
                    // Rows of one column are checked in parallel; longitudeOK is only ever set to
                    // false, so concurrent writes all store the same value.
                    Parallel.For(0, 10800, y =>
                    {
                        Dictionary<PolygonType, double> areasForMinute = areas.AreasInMinute(x, y);
                        foreach (PolygonType pType in PolygonTypeUtils.GetHabitatPolyTypes())
                        {
                            // A bit must be set exactly where the cached area of that habitat is
                            // positive; both a missing bit and an extra bit fail the column.
                            if (areasForMinute.ContainsKey(pType) && areasForMinute[pType] > 0)
                            {
                                if (!matrixes[pType].GetValueAtMinutes(x, y))
                                {
                                    longitudeOK = false;
                                }
                            }
                            else
                            {
                                if (matrixes[pType].GetValueAtMinutes(x, y))
                                {
                                    longitudeOK = false;
                                }
                            }
                        }
                    });

                    // The test stops at the first failing column and returns false with the
                    // message.
                    if (!longitudeOK)
                    {
                        if (ShowProgress)
                        {
                            System.Windows.Forms.MessageBox.Show("Error testing matrixes");
                        }
                        message = "Error testing matrixes";                        
                        return false;
                    }
                }

                ModestRLib.ActiveWaitForm.CloseWaitForm(null);

                if (ShowProgress)
                {
                    System.Windows.Forms.MessageBox.Show("WorldMatrix Test OK!");
                }

                message = "WorldMatrix Test OK!";
            }
            finally
            {
                // The wait form is closed on every exit, including the early false return and
                // exceptions, which propagate because nothing is caught.
                ModestRLib.ActiveWaitForm.CloseWaitForm(null);
            }
            return true;
        }
    }
}
