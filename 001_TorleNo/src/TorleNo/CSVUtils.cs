using System.Collections.Generic;
using System.Text;
using System;
using System.Globalization;

namespace TorleNo
{
    /// <summary>
    /// Operaciones prácticas y rutinarias para las cadenas de texto y ficheros.
    /// </summary>
    public class CSVUtils
    {
        #region Escritura de ficheros
        /// <summary>
        /// Convierte una matriz en lista de strings, en donde cada línea de la lista es una columna de la matriz
        /// </summary>
        /// <param name="matriz"></param>
        /// <param name="decimales"></param>
        /// <returns></returns>
        public static List<String> ConvertMatrixToCSV(double[,] matriz, int decimales, string CSVFieldSeparator = ";",
            string CSVFieldDelimiter = "", string DecimalSeparator = ",")
        {
            System.Globalization.NumberFormatInfo formato = new System.Globalization.NumberFormatInfo();
                formato.NumberDecimalSeparator = DecimalSeparator;

            List<String> datos = new List<string>();
            if (matriz.Length == 0) return datos;

            for (int row = 0; row <= matriz.GetUpperBound(1); row++)
            {
                System.Text.StringBuilder myString = new System.Text.StringBuilder("", matriz.GetUpperBound(0) * decimales * 10);
                for (int col = 0; col <= matriz.GetUpperBound(0); col++)
                {
                    myString.Append(CSVFieldDelimiter + Math.Round(matriz[col, row], decimales).ToString(formato) + CSVFieldDelimiter + CSVFieldSeparator);
                }
                string linea = myString.ToString();
                if (linea.EndsWith(CSVFieldSeparator))
                    linea = linea.Remove(linea.Length - CSVFieldSeparator.Length);
                datos.Add(linea);
            }
            return datos;
        }

        /// <summary>
        /// Convierte una matriz en lista de strings, en donde cada línea de la lista es una columna de la matriz
        /// </summary>
        /// <param name="matriz"></param>
        /// <returns></returns>
        public static List<String> ConvertMatrixToCSV(int[,] matriz, string CSVFieldSeparator = ";", 
            string CSVFieldDelimiter = "")
        {
            List<String> datos = new List<string>();
            if (matriz.Length == 0) return datos;

            for (int row = 0; row <= matriz.GetUpperBound(1); row++)
            {
                System.Text.StringBuilder myString = new System.Text.StringBuilder("", matriz.GetUpperBound(0) * 10);
                for (int col = 0; col <= matriz.GetUpperBound(0); col++)
                {
                    myString.Append(CSVFieldDelimiter + matriz[col, row].ToString() + CSVFieldDelimiter + CSVFieldSeparator);
                }
                string linea = myString.ToString();
                if (linea.EndsWith(CSVFieldSeparator))
                    linea = linea.Remove(linea.Length - CSVFieldSeparator.Length);
                datos.Add(linea);
            }
            return datos;

        }
        /// <summary>
        /// Convierte una matriz SIN TRANSPONER en lista de strings, en donde cada línea de la lista es una columna de la matriz
        /// </summary>
        /// <param name="matriz"></param>
        /// <returns></returns>
        public static List<String> ConvertTransposedMatrixToCSV(int[,] matriz, string CSVFieldSeparator = ";",
            string CSVFieldDelimiter = "")
        {
            List<String> datos = new List<string>();
            if (matriz.Length == 0) return datos;

            for (int row = 0; row <= matriz.GetUpperBound(0); row++)
            {
                System.Text.StringBuilder myString = new System.Text.StringBuilder("", matriz.GetUpperBound(0) * 10);
                for (int col = 0; col <= matriz.GetUpperBound(1); col++)
                {
                    myString.Append(CSVFieldDelimiter + matriz[row, col].ToString() + CSVFieldDelimiter + CSVFieldSeparator);
                }
                string linea = myString.ToString();
                if (linea.EndsWith(CSVFieldSeparator))
                    linea = linea.Remove(linea.Length - CSVFieldSeparator.Length);
                datos.Add(linea);
            }
            return datos;
        }

        public static List<String> ConvertMatrixToCSV(int[][] series, string CSVFieldSeparator = ";",
            string CSVFieldDelimiter = "")
        {
            List<String> datos = new List<string>();
            if (series.Length == 0) return datos;

            for (int row = 0; row <= series[0].GetUpperBound(0); row++)
            {
                System.Text.StringBuilder myString = new System.Text.StringBuilder("", series.GetUpperBound(0) * 10);
                for (int col = 0; col <= series.GetUpperBound(0); col++)
                {
                    myString.Append(CSVFieldDelimiter + series[col][row].ToString() + CSVFieldDelimiter + CSVFieldSeparator);
                }
                string linea = myString.ToString();
                if (linea.EndsWith(CSVFieldSeparator))
                    linea = linea.Remove(linea.Length - CSVFieldSeparator.Length);
                datos.Add(linea);
            }
            return datos;
        }

    
        /// <summary>
        /// Convierte una matriz en lista de strings, en donde cada línea de la lista es una columna de la matriz
        /// </summary>
        /// <param name="matriz"></param>
        /// <returns></returns>
        public static List<String> ConvertMatrixToCSV(int[][] series, string[] cabeceras)
        {
            List<String> datos = new List<string>();
            if (series.Length == 0) return datos;

            System.Text.StringBuilder myString = new System.Text.StringBuilder("", cabeceras.GetUpperBound(0) * 30);
            for (int col = 0; col <= cabeceras.GetUpperBound(0); col++)
            {
                myString.Append("\"" + cabeceras[col].ToString() + "\";");
            }
            datos.Add(myString.ToString().TrimEnd(';'));

            for (int row = 0; row <= series[0].GetUpperBound(0); row++)
            {
                myString = new System.Text.StringBuilder("", series.GetUpperBound(0) * 10);
                for (int col = 0; col <= series.GetUpperBound(0); col++)
                {
                    myString.Append("\"" + series[col][row].ToString() + "\";");
                }
                string linea = myString.ToString();
                if (linea.EndsWith(";"))
                    linea = linea.Remove(linea.Length - 1);
                datos.Add(linea);
            }
            return datos;
        }

        /// <summary>
        /// Convierte un valor en una cadena adecuada para CSV usando el formato correspóndeinte a la configuración regional del sistema.
        /// </summary>
        /// <param name="dato"></param>
        /// <param name="FieldSeparator"></param>
        /// <returns></returns>
        public static string DataToCSV(object dato, string FieldSeparator, System.Globalization.NumberFormatInfo formato, int _NumDecimales = 2)
        {
            return DataToCSV(new object[] { dato }, FieldSeparator, formato, _NumDecimales);
        }
        /// <summary>
        /// Convierte una lista de valores en una cadena adecuada para CSV usando el formato correspóndeinte a la configuración regional del sistema.
        /// </summary>
        /// <param name="dato"></param>
        /// <param name="FieldSeparator"></param>
        /// <returns></returns>
        public static string DataToCSV(object[] datos, string FieldSeparator, System.Globalization.NumberFormatInfo formato, int _NumDecimales = 2)
        {
            string linea = "";
            foreach (object d in datos)
            {
                if (d == null)
                {
                    linea += FieldSeparator;
                }
                if (d is float)
                {
                    if (float.IsNaN((float)d) || float.IsInfinity((float)d)) linea += FieldSeparator;
                    else linea += Math.Round((float)d, _NumDecimales).ToString(formato) + FieldSeparator;
                }
                if(d is double)
                {
                    if (double.IsNaN((double)d) || double.IsInfinity((double)d)) linea += FieldSeparator;
                    else linea += Math.Round((double)d, _NumDecimales).ToString(formato) + FieldSeparator;
                }
                if (d is int || d is long || d is byte || d is short)
                {
                    linea += d.ToString() + FieldSeparator;
                }
                if (d is string)
                {
                    linea += "\"" + d.ToString().Replace("\"", "\"\"") + "\"" + FieldSeparator;
                }
                if (!(d == null || d is float || d is double || d is int || d is long || d is byte || d is short || d is string))
                    linea += Convert.ToString(d, formato) + FieldSeparator;
            }
            if (linea.EndsWith(FieldSeparator)) linea = linea.Substring(0, linea.Length - FieldSeparator.Length);
            return linea;
        }
        /// <summary>
        /// Convierte un valor en una cadena adecuada para CSV usandoel formato indicado
        /// </summary>
        /// <param name="dato"></param>
        /// <param name="FieldSeparator"></param>
        /// <returns></returns>
        public static string DataToCSV(object dato, string FieldSeparator, string DecimalSeparator, int _NumDecimales = 2)
        {
            return DataToCSV(new object[] { dato }, FieldSeparator, DecimalSeparator, _NumDecimales);
        }
        /// <summary>
        /// Convierte una lista de valores en una cadena adecuada para CSV usandoel formato indicado
        /// </summary>
        /// <param name="dato"></param>
        /// <param name="FieldSeparator"></param>
        /// <returns></returns>
        public static string DataToCSV(object[] datos, string FieldSeparator, string DecimalSeparator, int _NumDecimales = 2)
        {
            System.Globalization.NumberFormatInfo formato = new System.Globalization.NumberFormatInfo();
                formato.NumberDecimalSeparator = DecimalSeparator;
            return DataToCSV(datos, FieldSeparator, formato, _NumDecimales);
        }
        #endregion Escritura de ficheros

        #region Leer ficheros
        /// <summary>
        /// Convierte una cadena CVS en una lista de elementos.
        /// </summary>
        /// <param name="CSVstring"></param>
        /// <param name="FieldSeparator"></param>
        /// <param name="FieldDelimiter"></param>
        /// <returns></returns>
        public static List<string> CSVToData(string CSVstring, char FieldSeparator, char FieldDelimiter = '"')
        {
            List<string> retorno = new List<string>();

            if (String.IsNullOrEmpty(CSVstring)) return retorno;
            int i = 0;
            while (i < CSVstring.Length)
            {
                string toAdd;
                //extract a field
                if (CSVstring[i] == FieldDelimiter)
                {   // Special handlingif CSV with '"' delimiter
                    i++;  //skip first delimiter
                    int st = i;
                    while (i < CSVstring.Length)
                    {
                        if (CSVstring[i] == FieldDelimiter)
                        {
                            i++;  // Increment first to compare with non-delimiter
                            if (i >= CSVstring.Length || CSVstring[i] != FieldDelimiter)
                            {
                                i--;  //if just one delimiter, back up, and exit
                                break;
                            }
                        }
                        i++;
                    }
                    toAdd = CSVstring.Substring(st, i - st);
                    toAdd = toAdd.Replace(new string(FieldDelimiter, 2), FieldDelimiter.ToString());  // Carry through doubled delimiters
                }
                else
                {
                    int st = i;
                    while (i < CSVstring.Length && CSVstring[i] != FieldSeparator) i++;
                    toAdd = CSVstring.Substring(st, i - st);
                }
                retorno.Add(toAdd);
               
                //go past separator
                while (i < CSVstring.Length && CSVstring[i] != FieldSeparator) i++;
                if (i < CSVstring.Length && ++i == CSVstring.Length) retorno.Add("");
            }
            return retorno;
        }
        #endregion Leer ficheros
    }
}
