using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace TorleNo
{
    public class StringUtils
        {
            public static string StringListToLines(IEnumerable<string> stringList)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in stringList)
            {
                sb.AppendLine(s);
            }
            return sb.ToString();
        }
        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        public static string ConvertToValidFilename(string fileName )
        {
            // Itera caracteres no válidos
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName =fileName .Replace(c, '_');
            }
            if (fileName.Length > 200)
                fileName = fileName.Substring(0, 200);

            return fileName;
        }

        //Convierte un conjunto en una cadena de texto formato set con comas por defecto/ o lo separador que pongamos
        public static string ConvertToStrSet<tipo>(IEnumerable<tipo> set)
        {
            return ConvertToStrSet<tipo>(set, ",");
        }
        public static string ConvertToStrSet<tipo>(IEnumerable<tipo> set, string separator)
        {
            {
                StringBuilder sb = new StringBuilder("");
                foreach (tipo val in set)
                {
                    sb.Append(val.ToString()).Append(separator);
                }

                string text = sb.ToString();
                if (text.EndsWith(separator))
                    text = text.Remove(text.Length - separator.Length);

                return text;
            }
        }

        public static string ConvertStringListToCommaSeparated( IEnumerable<string> lista, bool addQuotes=false, char quotes = '\'')
        {
            string comma = ",";
            StringBuilder sb = new StringBuilder("");
            foreach (string val in lista)
            {
                if (addQuotes)
                {
                    sb.Append(quotes.ToString() + val + quotes.ToString()).Append(comma);
                }
                else
                {
                    sb.Append(val).Append(comma);
                }
            }

            string text = sb.ToString();
            if (text.EndsWith(comma))
                text = text.Remove(text.Length - comma.Length);

            return text;
        }

        public static string RemoveSpecialChars( string cadena, HashSet<char>admittedChars=null )
        {
            StringBuilder nuevaCadena = new StringBuilder();
            for (int i = 0; i < cadena.Length; i++)
            {
                if ((cadena[i] >= '0' && cadena[i] <= '9') ||
                   (cadena[i] >= 'A' && cadena[i] <= 'Z') || (cadena[i] >= 'a' && cadena[i] <= 'z') ||
                   (cadena[i] == ' ')
                   ||  (admittedChars!=null && admittedChars.Contains(cadena[i]))
                  )
                {
                    nuevaCadena.Append(cadena[i]);
                }
            }
            return nuevaCadena.ToString();
        }

        //El objetivo es insertar saltos de línea sólo cuando nos interesa, 
        // Evitando de esta forma desplegar largas cadenas de texto en una misma línea
        //*Si las posiciones están fuera del rango de la cadena, se devuelve sin cambios
        // -posInit se considera ok a partir del primero
        // -posEnd se considera ok al último
        //* Si preferedChars es nulo o vacío, insertará el \n en la posición media
        // Si preferedChars contiene caracteres, inserta el salto en la posición del caracter preferido localizado entre posInit y posEnd
        // Si no se localiza ningún caracter preferido se insertará un \n en la media entre pI y pE solo si forceSplit=true
        // Si indentSecondLine es >0, rellenará de blancos la siguiente línea respecto del comienzo de esta
        //*Devuelve la cadena modificada
        //
        // Ejemplo.- InsertarSaltosDeLínea("123 56 678 124 2145 1234", 8, 13, new[]{' '}, false );  Devuelve "123 56 678"+en.NewLine+" 124 2145 1234"
        public static string InsertNewLineInString(string str, int posInit, int posEnd, char[] preferedSplitChars, bool forceSplit, int indentSecondLine)
        {
            //Control de errores
            if (string.IsNullOrEmpty(str) || (str.Length <= posInit) || (str.Length <= posEnd))
                return str;
            if (preferedSplitChars == null || preferedSplitChars.Length == 0)
                return str.Insert((posInit + posEnd) / 2, Environment.NewLine);

            //Inserta la nueva línea
            int newLinePos = str.Length;   //por defecto vamos a limitar hasta el final de la línea
            foreach (char limitSplitChar in preferedSplitChars)
            {
                int pos = str.IndexOf(limitSplitChar, posInit, Math.Max(0, posEnd - posInit + 1));
                if (pos > 0)
                    newLinePos = pos;
            }

            //Indentación de la segunda línea
            string indent = new string(' ', indentSecondLine);

            if (newLinePos == str.Length)
            {
                if (forceSplit)
                    return str.Insert((posInit + posEnd) / 2, Environment.NewLine + indent);
                else
                    return str;
            }
            else
            {
                return str.Insert(newLinePos, Environment.NewLine + indent);
            }
        }

    }

}
