/*
 * Builds report tables as lists of CSV lines. GenerateTriangularCSVReport turns values keyed by
 * pairs of labels into a square grid with one row and one column per label. The two
 * GenerateContingencyTableCSV overloads write 2x2 tables: the first picks which result tables to
 * emit and hands each array to the second, which lays out the cells. Every row goes through
 * CSVUtils.DataToCSV with a NumberFormatInfo that carries the caller's decimal separator.
 */
using TorleNo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ModestRLib;


namespace TorleNo
{
    public class ReportUtils
    {
        /// <summary>
        /// Holds one value attached to a pair of labels; the pair is treated as unordered by
        /// HasLabels.
        /// </summary>
        public class ValueByPairs
        {
            public string[] Labels;
            public double Value;
            public ValueByPairs(string s1, string s2, double v)
            {
                Value = v;
                Labels = new string[2];
                Labels[0] = s1;
                Labels[1] = s2;
            }
            /// <summary>
            /// Each argument only has to equal one of the two labels, so order does not matter:
            /// ("B","A") matches labels {"A","B"}.
            /// </summary>
            public bool HasLabels(string s1, string s2)
            {
                if (s1 != Labels[0] && s1 != Labels[1]) return false;
                if (s2 != Labels[0] && s2 != Labels[1]) return false;
                return true;
            }
            public bool HasEmptyLabels()
            {
                if (string.IsNullOrWhiteSpace(Labels[0])) return true;
                if (string.IsNullOrWhiteSpace(Labels[1])) return true;
                return false;
            }
        }

        public static List<string> GenerateTriangularCSVReport(List<ValueByPairs> valuesList, string CSVFieldSeparator, string CSVDecimalSeparator, string titulo = "")
        {
            // Any pair with a null or whitespace label makes the whole report throw before any
            // output is built.
            if (valuesList != null && valuesList.Exists((ValueByPairs v) => v.HasEmptyLabels())) throw new Exception("Error GenerateTriangularCSVReport: empty labels not allowed");

            System.Globalization.NumberFormatInfo numInfo = new System.Globalization.NumberFormatInfo();
            numInfo.NumberDecimalSeparator = CSVDecimalSeparator;

            List<string> ListaSalida = new List<string>();
            if (valuesList == null) return ListaSalida;

            //Obtenemos lista de variables
            List<string> listaOrdenada;
            List<object> Cabecera = new List<object>();
            // Labels from both positions are merged into one distinct set, then sorted with the
            // default string comparer, to give the row and column order.
            HashSet<string> _variables = new HashSet<string>(valuesList.Select(op => op.Labels[0]));
            _variables.UnionWith(valuesList.Select(op => op.Labels[1]));
            listaOrdenada = _variables.ToList();
            listaOrdenada.Sort();

            for (int i = 0; i < listaOrdenada.Count; i++)
            {
                Cabecera.Add(listaOrdenada[i]);
                List<object> Registro = new List<object>();
                Registro.Add(listaOrdenada[i]);
                for (int j = 0; j < listaOrdenada.Count; j++)
                {
                    // Cells on the diagonal and below it are left blank, so each unordered pair is
                    // written once. For sorted labels A, B, C, row A holds "", AB, AC; row B holds
                    // "", "", BC; row C is all blank.
                    if (j <= i)
                    {
                        Registro.Add("");
                        continue;
                    }
                    // Every pair of distinct labels must be present in valuesList, or First throws
                    // InvalidOperationException; when a pair is repeated, only its first entry is
                    // used.
                    double value = valuesList.First(op => op.HasLabels(listaOrdenada[i], listaOrdenada[j])).Value;
                    Registro.Add(value);
                }
                ListaSalida.Add(CSVUtils.DataToCSV(Registro.ToArray(), CSVFieldSeparator, numInfo, 5));
            }
            // The header is collected while the rows are built, then the title is put in its
            // corner cell and the line is placed at the top.
            Cabecera.Insert(0, titulo);
            ListaSalida.Insert(0, CSVUtils.DataToCSV(Cabecera.ToArray(), CSVFieldSeparator, numInfo, 5));

            return ListaSalida;
        }

        public static List<string> GenerateContingencyTableCSV(string varName1, string varName2, MathUtils.TestsSimilitudTablasContigencia2x2.ChiCuadradoResultClass ResultsA, bool showRealTable, bool showExpectedTable, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            List<string> ListaSalida = new List<string>();

            System.Globalization.NumberFormatInfo numInfo = new System.Globalization.NumberFormatInfo();
            numInfo.NumberDecimalSeparator = CSVDecimalSeparator;
           
            if (ResultsA == null) return ListaSalida;


            if (showRealTable)
            {
                ListaSalida.AddRange(GenerateContingencyTableCSV("Observations", varName1, varName2, ResultsA.Observacion, CSVFieldSeparator, CSVDecimalSeparator));
            }
            if (showExpectedTable)
            {
                // A blank line separates the two tables only when both are emitted.
                if (showRealTable) ListaSalida.Add(Environment.NewLine);
                ListaSalida.AddRange(GenerateContingencyTableCSV("Expected.H0", varName1, varName2, ResultsA.Teorica, CSVFieldSeparator, CSVDecimalSeparator));
            }
            

            return ListaSalida;
        }

        /// <summary>
        /// The array must have at least four elements. Columns are varName1=1 and varName1=0; rows
        /// are varName2=1 and varName2=0.
        /// </summary>
        public static List<string> GenerateContingencyTableCSV(string tableName, string varName1, string varName2, double[] TablaContingencia, string CSVFieldSeparator, string CSVDecimalSeparator)
        {
            List<string> ListaSalida = new List<string>();

            System.Globalization.NumberFormatInfo numInfo = new System.Globalization.NumberFormatInfo();
            numInfo.NumberDecimalSeparator = CSVDecimalSeparator;
            
            if (TablaContingencia == null) return ListaSalida;

            List<object> Registro = new List<object>();
            Registro.AddRange(new object[] { tableName, varName1 + "=1", varName1+ "=0" });
            ListaSalida.Add(CSVUtils.DataToCSV(Registro.ToArray(), CSVFieldSeparator, numInfo, 5));

            Registro=new List<object>();
            // Indices 2 and 1 fill the varName2=1 row; indices 0 and 3 fill the varName2=0 row.
            Registro.AddRange(new object[] { varName2 + "=1", TablaContingencia[2], TablaContingencia[1] });
            ListaSalida.Add(CSVUtils.DataToCSV(Registro.ToArray(), CSVFieldSeparator, numInfo, 5));

            Registro = new List<object>();
            Registro.AddRange(new object[] { varName2 + "=0", TablaContingencia[0], TablaContingencia[3] });
            ListaSalida.Add(CSVUtils.DataToCSV(Registro.ToArray(), CSVFieldSeparator, numInfo, 5));

            return ListaSalida;
        }
    }
}
