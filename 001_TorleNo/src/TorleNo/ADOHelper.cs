/*
 * Wraps SQLite command execution for callers that pass SQL text with @-named placeholders and a
 * positional array of values. Each Execute method builds a command and has deriveParameters turn
 * the values into typed parameters, named after the placeholders in order of appearance. It then
 * opens the connection if it is closed, runs the command and disposes the command. Overloads
 * taking a connection string create their own connection and close it before returning, except
 * ExecuteReader, whose reader closes it. Overloads taking a connection leave it to the caller, but
 * the reader from ExecuteReader closes that connection too.
 */
using System;
using System.Data;
using System.Data.SQLite;
namespace TorleNo
{	//Clase ayuda para conexiones ADO para evitar duplicación de código
	public class ADOHelper
	{
		//Evitar instancias de la clase
		private ADOHelper() {}
		//Diferentes métodos sobrecargados que encapsulan las llamadas a SqlCommand para retornar diferentes objetos
		public static DataSet ExecuteDataSet (SQLiteConnection cn, String commandText, params object[] paramList)
		{
			//Obtenemos nuestro objeto Command
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			//Si se han pasado parámetros se deducen
			if (paramList!=null)
			{
				// deriveParameters adds each parameter to cmd.Parameters itself, since that
				// collection is passed as its target, and it returns the same collection.
				SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			}
			DataSet dsTemp = new DataSet();
			// The caller's connection is opened only when it is closed and is left open
			// afterwards, so closing it is the caller's job. The adapter fills one DataTable per
			// result set the command returns.
			if (cn.State==ConnectionState.Closed) cn.Open();
			SQLiteDataAdapter sdap=new SQLiteDataAdapter(cmd);
			sdap.Fill(dsTemp);
			sdap.Dispose();
			cmd.Dispose();
			return dsTemp;
		}
		
        public static DataSet ExecuteDataSet(string connectionString, String commandText, params object[] paramList)
		{
			SQLiteConnection cn = new SQLiteConnection (connectionString);
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			if (paramList!=null)
			{
				SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			}
			DataSet dsTemp = new DataSet();
			if (cn.State==ConnectionState.Closed) cn.Open();
			SQLiteDataAdapter sdap=new SQLiteDataAdapter(cmd);
			sdap.Fill(dsTemp);
			sdap.Dispose();
			cmd.Dispose();
			// The private connection is closed before returning; the filled DataSet is
			// disconnected and stays usable.
			cn.Close();
			return dsTemp;
		}
		public static IDataReader ExecuteReader(string connectionString, String commandText, params object[] paramList)
		{
			SQLiteConnection cn = new SQLiteConnection (connectionString);
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			// Unlike the DataSet overloads, this calls deriveParameters even with a null list; it
			// then returns null and the command gets no parameters.
			SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			if (cn.State==ConnectionState.Closed) cn.Open();
			// CommandBehavior.CloseConnection ties the connection's lifetime to the reader: the
			// connection created above closes only when the caller closes or disposes the returned
			// reader.
			IDataReader idrTemp = cmd.ExecuteReader(CommandBehavior.CloseConnection);
			cmd.Dispose();
			return idrTemp;
		}
		public static IDataReader ExecuteReader(SQLiteConnection cn, String commandText, params object[] paramList)
		{
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			if (cn.State==ConnectionState.Closed) cn.Open();
			// Here too the reader closes the caller's connection when it is closed, so cn is
			// closed afterwards and the other helpers will reopen it when needed.
			IDataReader idrTemp = cmd.ExecuteReader(CommandBehavior.CloseConnection);
			cmd.Dispose();
			return idrTemp;
		}
		
        public static int  ExecuteNonQuery(String connectionString, String commandText, params object[] paramList)
		{
			SQLiteConnection cn = new SQLiteConnection (connectionString);
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			if (cn.State==ConnectionState.Closed) cn.Open();
			// Returns the count of rows changed by the statement; the private connection is closed
			// right after.
			int rowsAffected=cmd.ExecuteNonQuery();
			cmd.Dispose();
			cn.Close();
			return rowsAffected;
		}
        
        
        public static int  ExecuteNonQuery(SQLiteConnection cn, String commandText, params object[] paramList)
		{
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			// The command already holds the derived parameters because deriveParameters writes
			// into cmd.Parameters. The connection must already be open, since this overload never
			// opens it.
			SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			int rowsAffected=cmd.ExecuteNonQuery();
			cmd.Dispose();
			return rowsAffected;
		}
		
		public static Object   ExecuteScalar(String connectionString, String commandText, params object[] paramList)
		{
			SQLiteConnection cn = new SQLiteConnection (connectionString);
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			if (cn.State==ConnectionState.Closed) cn.Open();
			// Returns the first column of the first row, or null when the query yields no rows.
			Object oTemp=cmd.ExecuteScalar();
			cmd.Dispose();
			cn.Close();
			return oTemp;
		}
		public static Object   ExecuteScalar(SQLiteConnection cn, String commandText, params object[] paramList)
		{
			SQLiteCommand cmd = cn.CreateCommand();
			cmd.CommandText= commandText;
			if (paramList!=null)
			{
				SQLiteParameterCollection parms = deriveParameters (commandText, paramList, cmd.Parameters);
			}
			// The caller's connection is opened if needed and left open; with a null list the
			// command runs without parameters.
			if (cn.State==ConnectionState.Closed) cn.Open();
			Object oTemp=cmd.ExecuteScalar();
			cmd.Dispose();
			return oTemp;
		}
		//Función para deducir parámetros del comando SQL
		public static SQLiteParameterCollection deriveParameters(string commandText, object[] paramList, SQLiteParameterCollection coll)
		{
			//Si no se pasa ningún parámetro no se hace nada
			if (paramList==null || paramList.Length==0) return null;
			//Cortamos la parte inutil del texto de la consulta
			String sSubText=commandText.Substring(commandText.IndexOf("@"));
			//Transformar comas seguidas de parámetros para evitar líos
			sSubText=sSubText.Replace(",", " ,");
			//Expresión regular que deduce los nombres de los parámetros
			string regExpStr = @"(@)\S*(.*?)\b";
			// Only the text from the first @ onward is searched, so values with a command lacking
			// any @ make IndexOf return -1 and Substring throw. The comma replacement lets
			// placeholders separated only by commas split. In "@a,@b)" the greedy \S* would run up
			// to b and give the single match "@a,@b". In "@a ,@b)" it gives "@a" and "@b", each
			// cut at the word boundary before the following space or bracket.
			System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(regExpStr,System.Text.RegularExpressions.RegexOptions.IgnoreCase); 
			System.Text.RegularExpressions.MatchCollection coco = re.Matches(sSubText);
			// Names are kept in order of appearance, duplicates included, and value i of paramList
			// is paired with name i; more values than names throws IndexOutOfRangeException.
			string[] arrayNombresParametros = new string[coco.Count];
			int idx1=0;
			foreach(System.Text.RegularExpressions.Match m in coco)
			{
				arrayNombresParametros[idx1]=m.Value;
				idx1++;
			}
			//variable de recorrido del paramList
			int iTemp=0;
			//variable que dice el tipo de dato que es el objeto pasado como parámetro
			Type tipoTemporal=null;
			//Recorremos el paramList
			foreach (object cadaParametro in paramList)
			{
				SQLiteParameter parametroTemporal =new SQLiteParameter();
				//Si el paramList contiene algún objeto nulo se rellena el SqlParameter con datos nulos
				if (cadaParametro==null)
				{
					// A null value gets DBNull with a binary type, so the column is stored as SQL
					// NULL.
					parametroTemporal.DbType=DbType.Binary;
					parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
					parametroTemporal.Value=DBNull.Value;
					coll.Add(parametroTemporal);
				}
				else
				{
					//Dependiendo del tipo de dato que haya en la celda del paramList así rellenamos el SqlParameter con el dato correspondiente
					tipoTemporal = cadaParametro.GetType();
					// Writes the value's type name to the debug output; Debug.Write calls are
					// dropped from builds without DEBUG defined.
					System.Diagnostics.Debug.Write(tipoTemporal.ToString());
					//Comparamos el tipo de dato contenido con todos los tipos de datos .Net posibles
					if (tipoTemporal.ToString()=="System.String")
					{
						// Types are matched by their full name. A value of any type not listed
						// here, such as short or decimal, adds no parameter, but iTemp still
						// advances so later values keep their own names.
						parametroTemporal.DbType=DbType.String;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
						parametroTemporal.Value=(string) paramList[iTemp];
						coll.Add(parametroTemporal);
					}
					else if (tipoTemporal.ToString()=="System.Byte[]")
					{
						parametroTemporal.DbType=DbType.Binary;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
						parametroTemporal.Value=(Byte[])  paramList[iTemp];
						coll.Add(parametroTemporal);
					}
					else if (tipoTemporal.ToString()=="System.Int32")
					{
						parametroTemporal.DbType=DbType.Int32;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
						parametroTemporal.Value=(int) paramList[iTemp];
						coll.Add(parametroTemporal);
					}
					else if (tipoTemporal.ToString()=="System.Int64")
					{
						parametroTemporal.DbType=DbType.Int64;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
						parametroTemporal.Value=(long) paramList[iTemp];
						coll.Add(parametroTemporal);
					}
					else if (tipoTemporal.ToString()=="System.Boolean")
					{
						parametroTemporal.DbType=DbType.Boolean;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
						parametroTemporal.Value=(bool) paramList[iTemp];
						coll.Add(parametroTemporal);
					}
					else if (tipoTemporal.ToString()=="System.DateTime")
					{
						parametroTemporal.DbType=DbType.DateTime;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
						parametroTemporal.Value=Convert.ToDateTime(paramList[iTemp]);
						coll.Add(parametroTemporal);
					}
					else if (tipoTemporal.ToString()=="System.Object")
					{
						parametroTemporal.DbType=DbType.Object;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];
						parametroTemporal.Value=paramList[iTemp];
						coll.Add(parametroTemporal);
					}
					else if (tipoTemporal.ToString()=="System.Double")
					{
						parametroTemporal.DbType=DbType.Double;
						parametroTemporal.ParameterName=arrayNombresParametros[iTemp];

						parametroTemporal.Value= Convert.ToDouble(paramList[iTemp]);
						coll.Add(parametroTemporal);
					}
                    else if (tipoTemporal.ToString() == "System.Single")
                    {
                        // A float is widened to double and sent as a double parameter.
                        parametroTemporal.DbType = DbType.Double;
                        parametroTemporal.ParameterName = arrayNombresParametros[iTemp];

                        parametroTemporal.Value = Convert.ToDouble(paramList[iTemp]);
                        coll.Add(parametroTemporal);
                    }
                }
				iTemp++;
			}
			// Returns the collection passed in, now holding the new parameters, so callers that
			// passed cmd.Parameters already have them on the command.
			return coll;
		}//fin deriveParamets
	}
}
