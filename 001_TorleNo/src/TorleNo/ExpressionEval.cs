/*
 * Evaluates a text formula with the DataTable expression engine after swapping bracketed
 * placeholders for argument values. ReplaceArgs builds the final text, and each evaluator puts it
 * in a one-row table whose only column is computed from it, then reads that cell back.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
namespace TorleNo
{
    public class ExpressionEval
    {

        public static double EvaluateAsDouble(string expression, Dictionary<string, Object> args = null)
        {
            string eval;
            if (args == null)
                eval = expression;
            else
                eval = ReplaceArgs(expression, args);
            // The column type makes DataTable convert the formula's result to double. The single
            // added row gives the computed column a cell to read.
            var loDataTable = new DataTable();
            var loDataColumn = new DataColumn("Eval", typeof(double), eval);
            loDataTable.Columns.Add(loDataColumn);
            loDataTable.Rows.Add(0);
            // return the value
            return (double)(loDataTable.Rows[0]["Eval"]);
        }
        public static bool EvaluateAsBool(string expression, Dictionary<string, Object> args = null)
        {
            string eval;
            if (args == null)
                eval = expression;
            else
                eval = ReplaceArgs(expression, args);

            var loDataTable = new DataTable();
            var loDataColumn = new DataColumn("Eval", typeof(bool), eval);
            loDataTable.Columns.Add(loDataColumn);
            loDataTable.Rows.Add(0);
            // return the value
            return (bool)(loDataTable.Rows[0]["Eval"]);
        }
        /// <summary>
        /// You can use: i, ij, ji, j
        /// </summary>
        /// <param name="Expresion"></param>
        /// <returns></returns>
        public static string ReplaceArgs(string Expresion, Dictionary<string, Object> args)
        {
            // Invariant formatting writes 1.5 as "1.5" with a dot, whatever the current culture.
            NumberFormatInfo numberFormatInfo = CultureInfo.InvariantCulture.NumberFormat;
            // Both the expression and each key are lowercased, so matching ignores case. For
            // example, "[Ai]*2" with key "ai" and value 1.5 becomes "1.5*2", which evaluates to 3.
            // Any quoted text in the expression is lowercased as well.
            string ret = Expresion.ToLower();
            foreach (string item in args.Keys)
            {
                string key = ("[" + item + "]").ToLower();
                string value;
                // Only float, double and decimal use invariant formatting. Other values, integers
                // included, use their own ToString, and a null value throws
                // NullReferenceException.
                if (IsRealNumber(args[item]))
                {
                    value = Convert.ToDouble(args[item]).ToString(numberFormatInfo);
                }
                else
                    value = args[item].ToString();
                ret = ret.Replace(key, value);
            }
            return ret;
        }
        public static bool IsNumber(Object value)
        {
            // Returns true for the eleven built-in numeric types; char, bool and null give false.
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }
        public static bool IsRealNumber(Object value)
        {
            return value is float
                    || value is double
                    || value is decimal;
        }
    }

}
