/*
 * Gives subclasses a base for working with a SQLite database file whose path a subclass supplies
 * through GetDBFileName. Every other member builds its connection from that path through
 * CadenaConexionBD and ConexionBD. Most methods open their own connection and close it before
 * returning. OpenTrans instead hands back an open connection with a transaction begun, which the
 * caller must later pass to CloseTrans to commit or roll back and close it. A key-value table
 * named datadictionary stores serialized objects under string keys, and CheckDatabaseID and
 * CheckDatabaseVersion read two fixed keys from it.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SQLite;

namespace TorleNo
{
    public abstract class ModestRDBBaseClass
    {
        //Abstract members

        public abstract string GetDBFileName();

        public virtual string CadenaConexionBD()
        {
            // Overriding this changes the settings of every connection the class opens, since
            // ConexionBD and all the helpers build from it.
            return string.Format("data source={0}; Version=3; Cache Size=30000;", GetDBFileName());
        }

        public virtual SQLiteConnection ConexionBD()
        {
            // Returns a new, unopened connection; callers open it and must close it, which the
            // methods here do through SafeCloseConection.
            return new SQLiteConnection(CadenaConexionBD());
        }


        /// <summary>
        /// Opens a connection and begins a transaction on it, returning the still-open connection.
        /// If BEGIN fails, the connection is closed before the exception is rethrown, so the caller
        /// never receives one that is left open.
        /// </summary>
        public virtual SQLiteConnection OpenTrans()
        {
            SQLiteConnection Conexion1 = ConexionBD();
            Conexion1.Open();
            string Cadena = "BEGIN transaction";
            SQLiteCommand Comando = new SQLiteCommand(Cadena, Conexion1);
            try
            {
                Comando.ExecuteNonQuery();
            }
            catch
            {
                SafeCloseConection(Conexion1);
                throw;
            }
            return Conexion1;
        }
        /// <summary>
        /// Ends a transaction begun by OpenTrans and closes the connection. When commit is false it
        /// rolls back. If the requested statement fails, it tries a ROLLBACK and returns false.
        /// Only when that fallback also fails does the exception propagate, after the connection is
        /// closed. Returns true when the requested statement succeeded.
        /// </summary>
        public virtual bool CloseTrans(SQLiteConnection conexionModestRTransaction, bool commit)
        {
            string Cadena = "COMMIT transaction";
            SQLiteCommand Comando;
            bool ret = true;
            if (!commit) Cadena = "ROLLBACK transaction";
            try
            {
                Comando = new SQLiteCommand(Cadena, conexionModestRTransaction);
                Comando.ExecuteNonQuery();
            }
            catch
            {
                Cadena = "ROLLBACK transaction";
                Comando = new SQLiteCommand(Cadena, conexionModestRTransaction);
                try
                {
                    Comando.ExecuteNonQuery();
                }
                catch
                {
                    SafeCloseConection(conexionModestRTransaction);
                    throw;
                }
                ret = false;
            }
            Comando.Dispose();
            SafeCloseConection(conexionModestRTransaction);
            return ret;
        }
        /// <summary>
        /// Swallows any exception from closing, so it can run in catch and finally blocks without
        /// replacing the error being handled.
        /// </summary>
        public static void SafeCloseConection(SQLiteConnection conexionSqlite)
        {
            try {
                CloseConection(conexionSqlite);
            }
            catch{}
        }

        public static void CloseConection(SQLiteConnection conexionSqlite)
        {
            // A null connection is ignored, so callers may pass one that was never created.
            if (conexionSqlite == null) return;
            conexionSqlite.Close();
            conexionSqlite.Dispose();
        }

        /// <summary>
        /// Runs SQLite's VACUUM, which rebuilds the database file, on a connection of its own.
        /// Errors propagate, but the connection is closed either way.
        /// </summary>
        public virtual void Vacuum()
        {
            SQLiteConnection conex = ConexionBD();
            try
            {
                conex.Open();
                string sql = "VACUUM";
                SQLiteCommand command = new SQLiteCommand(sql, conex);
                command.ExecuteNonQuery();
            }
            finally
            {
                SafeCloseConection(conex);
            }
        }

        /// <summary>
        /// Probes for the table by selecting at most one row from it. Any failure yields false,
        /// whether the table is missing or the connection could not open, so false does not
        /// distinguish the two. The table name is placed into the SQL text as given.
        /// </summary>
        public bool CheckTableExists(string table)
        {
            try
            {
                SQLiteConnection connection = ConexionBD();
                try
                {
                    connection.Open();
                    string strQuery = ("select * FROM " + table +" LIMIT 1");
                    DataSet ds = ADOHelper.ExecuteDataSet(connection, strQuery, null);
                    return true;
                }
                finally
                {
                    SafeCloseConection(connection);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the same probe as CheckTableExists but selects only the named column, so false
        /// means that the table or the column is missing, or that the query failed for another
        /// reason.
        /// </summary>
        public bool CheckColumExistsInTable(string table, string column)
        {
            try
            {
                SQLiteConnection connection = ConexionBD();
                try
                {
                    connection.Open();
                    string strQuery = ("select " + column + " FROM " + table + " LIMIT 1");
                    DataSet ds = ADOHelper.ExecuteDataSet(connection, strQuery, null);
                    return true;
                }
                finally
                {
                    SafeCloseConection(connection);
                }
            }catch {
                return false; }
        }

        /// <summary>
        /// Returns true when the column already exists, unless throwIfAlreadyExist is set, in which
        /// case it throws. Otherwise it runs the ALTER with type as given: table t, column c and
        /// type INTEGER give ALTER TABLE t ADD COLUMN c INTEGER. Failures of the ALTER propagate
        /// instead of returning false.
        /// </summary>
        public bool AddColumnToTable(string table, string column, string type, bool throwIfAlreadyExist)
        {
            bool retVal = CheckColumExistsInTable(table, column);
            if (retVal) //the column already exists
            {
                if (throwIfAlreadyExist)
                {
                    throw new Exception("Error in AddColumnToTable: column already exists");
                } else return true;
            }

            SQLiteConnection connection = ConexionBD();
            try
            {
                connection.Open();
                string strQueryN = "";
                strQueryN = "ALTER TABLE " + table+ " ADD COLUMN " + column + " " + type;
                SQLiteCommand command = new SQLiteCommand(strQueryN, connection);
                command.ExecuteNonQuery();
                return true;
            }
            finally
            {
                SafeCloseConection(connection);
            }            
        }

        /// <summary>
        /// Creates the key-value table with nombre as its primary key, so each key holds at most
        /// one row. Any error from CREATE, such as the table already existing, is swallowed.
        /// </summary>
        public void CreateDictionnaryTable()
        {

            using (SQLiteConnection connection = ConexionBD())
            {                
                connection.Open();
                try
                {   
                    string stSql = "Create TABLE datadictionary (nombre string , data Blob, Primary key (nombre))";
                    SQLiteCommand command = new SQLiteCommand(stSql, connection);
                    command.ExecuteNonQuery();
                }
                catch 
                {
                    //No problem, it already exists
                }
                finally
                {
                    SafeCloseConection(connection);
                }
            }
        }
        
        /// <summary>
        /// Stores a value under dataId, inserting it or updating the existing row. It counts
        /// matching rows first, and if that count fails it assumes the table is missing and creates
        /// it. A nonzero count throws on purpose to reach the catch, which runs UPDATE instead of
        /// INSERT. An INSERT that fails for any other reason also falls through to UPDATE. Returns
        /// what ADOHelper.ExecuteNonQuery gave for the statement that ran last.
        /// </summary>
        public int InsertDatainDiccionary(string dataId, object dataValue)
        {
            using (SQLiteConnection connection = ConexionBD())
            {
                connection.Open();
                int retValue;
                string strQuery;
                // Stays 0 when the count query fails, so a newly created table takes the INSERT
                // path.
                long dataIdExists=0;
                try
                {
                    strQuery = "select count(*) from datadictionary where nombre=@nombre";
                    object[] parametrosC = { dataId };
                    dataIdExists = (long)ADOHelper.ExecuteScalar(connection, strQuery, parametrosC);
                }
                catch 
                {
                    //Table does not exist!
                    CreateDictionnaryTable();
                }
                
                try
                {
                    if (dataIdExists > 0) throw new Exception();
                    strQuery = "INSERT INTO datadictionary (nombre, data) VALUES ( @nombre, @data)";
                    byte[] serValue = Utils.SerializeObject(dataValue);
                    // A null result for a non-null value means serialization failed; a null
                    // dataValue passes through with a null serialized value.
                    if (serValue == null && dataValue!=null)
                        throw new Exception("Data serialization failed in MapsDB.InsertDatainDiccionary");
                    object[] parametrosI = { dataId, serValue };
                    retValue = ADOHelper.ExecuteNonQuery(connection, strQuery, parametrosI);
                }
                catch
                {
                    strQuery = "UPDATE datadictionary SET data=@data  WHERE  nombre= @nombre";
                    byte[] serValue = Utils.SerializeObject(dataValue);
                    if (serValue == null && dataValue != null)
                        throw new Exception("Data serialization failed in MapsDB.InsertDatainDiccionary");
                    // Values are listed data first, then nombre, in the order their placeholders
                    // appear in this statement, which is the reverse of the INSERT.
                    object[] parametrosU = { serValue, dataId };
                    retValue = ADOHelper.ExecuteNonQuery(connection, strQuery, parametrosU);
                }
                finally
                {
                    SafeCloseConection(connection);
                }
                return retValue;
            }
        }

        /// <summary>
        /// Returns the deserialized value for dataId, or null when the key is absent, the table is
        /// missing or any step fails, so a stored null and a missing key look the same.
        /// </summary>
        public object GetDataFromDictionary(string dataId)
        {
            using (SQLiteConnection connection = ConexionBD())
            {
                connection.Open();
                string strQuery = "select data from datadictionary  WHERE  nombre=@nombre";
                try
                {
                    object[] parametros = { dataId };
                    DataSet ds = ADOHelper.ExecuteDataSet(connection, strQuery, parametros);
                    if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return null;
                    byte[] serialData = (byte[])ds.Tables[0].Rows[0]["data"];
                    ds.Dispose();
                    return Utils.UnSerializeObject(serialData);
                }
                catch { return null; }
                finally
                {
                    SafeCloseConection(connection);
                }
            }
        }



        /// <summary>
        /// False covers both a missing key and any error, including a missing table.
        /// </summary>
        public bool DataExistsInDictionary(string dataId)
        {
            using (SQLiteConnection connection = ConexionBD())
            {
                connection.Open();
                string strQuery = "select Count(*) from datadictionary  WHERE  nombre=@nombre";
                try
                {
                    object[] parametros = { dataId };
                    long count = (long)ADOHelper.ExecuteScalar(connection, strQuery, parametros);
                    if (count == 0) return false;
                    return true;
                }
                catch { return false; }
                finally
                {
                    SafeCloseConection(connection);
                }
            }
        }




        /// <summary>
        /// True only when a DatabaseID entry exists and reads back as non-null.
        /// </summary>
        public virtual bool CheckDatabaseID()
        {
            try
            {
                object val = GetDataFromDictionary("DatabaseID");
                if (val == null) return false;
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the stored DatabaseVersion, or 0 when the entry is absent, unreadable or not a
        /// boxed int. A value stored as a long, for example, makes the unboxing cast throw and
        /// gives 0.
        /// </summary>
        public virtual int CheckDatabaseVersion()
        {
            try
            {
                object val = GetDataFromDictionary("DatabaseVersion");
                if (val == null) return 0;
                return (int)val;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps DBNull and null to NaN and parses anything else from its string form with the
        /// current culture, so a non-numeric value throws FormatException.
        /// </summary>
        public static double GetDoubleField(object value)
        {
            if (value == DBNull.Value || value == null) return double.NaN;
            return Double.Parse(value.ToString());
        }
    }
}
