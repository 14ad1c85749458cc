/*
 * Evaluates formula strings with the DataColumn expression engine. Bracketed placeholders such as
 * [rate] are first replaced with literals from an argument dictionary. The resulting text becomes
 * the expression of a computed column in a throwaway one-row table, and that single cell is read
 * back as a double or bool. ReplaceArgs writes numbers with invariant formatting and everything
 * else as quoted strings, so the expression parses the same way under any locale.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace RWizard
{
    class EvalExpression
    {
        public static double EvaluateAsDouble(string expression, Dictionary<string, object> args = null)
        {
            string exp;
            if (args == null) exp = expression;
            else exp = ReplaceArgs(expression, args);
            DataTable t = new DataTable();
            DataColumn c = new DataColumn("Eval", typeof(double), exp);
            t.Columns.Add(c);
            // A row must exist before the computed column yields a value that can be read back.
            t.Rows.Add(0);
            return (double)(t.Rows[0]["Eval"]);
        }

        public static bool EvaluateAsBool(string expression, Dictionary<string, object> args = null)
        {
            string exp;
            if (args == null) exp = expression;
            else exp = ReplaceArgs(expression, args);
            DataTable t = new DataTable();
            DataColumn c = new DataColumn("Eval", typeof(bool), exp);
            t.Columns.Add(c);
            t.Rows.Add(0);
            return (bool)(t.Rows[0]["Eval"]);
        }

        public static string ReplaceArgs(string Expresion, Dictionary<string, object> args)
        {
            System.Globalization.NumberFormatInfo culture = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;
            string s = Expresion;
            foreach (string key in args.Keys)
            {
                string replace = "[" + key + "]";
                string with;
                // Only the primitive numeric types and decimal count here, so bool and char fall
                // through to the quoted branch and true becomes 'True'.
                if (IsNumber(args[key]))
                    with= Convert.ToDouble(args[key]).ToString(culture);
                else
                {
                    string v = "";
                    // Single quotes are doubled for the expression syntax, so O'Neil becomes
                    // 'O''Neil', and a null argument becomes the literal ''.
                    if (args[key] != null) v = args[key].ToString().Replace("'", "''");
                    with="'" + v + "'";
                }
                // Replaces every occurrence of the placeholder, not just the first.
                s = s.Replace(replace, with);
            }

            return s;
        }

        public static bool IsNumber(object value)
        {
            return value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal;
        }

        public static bool IsRealNumber(object value)
        {
            return value is float || value is double || value is decimal;
        }
    }
}
