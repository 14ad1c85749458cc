using System.Collections.Generic;
using System.Text;
using System;

namespace TorleNo
{
    /// <summary>
    /// Operaciones prácticas y rutinarias para las cadenas de texto y ficheros.
    /// </summary>
    public class XMLUtils
    {
        #region XML
        /// <summary>
        /// Repairs an XML file with a bad coding UTF. Copies in the same  file the lines but changing the coding.
        /// Taken from: http://stackoverflow.com/questions/2961764/xml-serialization-encoding
        /// </summary>
        public static void RepairXMLUTFEncoding(string XMLFile, Encoding newEncoding)
        {
            List<string> lineas = Utils.ReadFromTextFile(XMLFile, newEncoding);
            Utils.WriteToTextFile(XMLFile, lineas);
        }
        /// <summary>
        /// Cambia la codificación a los valores indicados en un xml ya generado
        /// </summary>
        /// <param name="XMLFile"></param>
        /// <param name="newEncoding">Por ejemplo: ISO-8859-1 </param>
        public static void OLDChangeXMLEncoding(string XMLFile, string newEncoding)
        {
            List<string> lineas = Utils.ReadFromTextFile(XMLFile, Encoding.GetEncoding(newEncoding));
            int i = 0;
            while(i < lineas.Count && !lineas[i].StartsWith("<?xml"))
            {
                i++;
            }
            if (i < lineas.Count && lineas[i].StartsWith("<?xml"))
            {
                string linea = lineas[i];
                int ios = linea.IndexOf("encoding");
                if (ios > 0)
                {
                    int fos = linea.IndexOf("\"", ios);
                    fos = linea.IndexOf("\"", fos + 1) + 1;
                    linea = linea.Remove(ios, fos - ios);
                    linea = linea.Insert(ios, 
                        " encoding=\"" + newEncoding + "\" ");

                }
                lineas[i] = linea;
                Utils.WriteToTextFile(XMLFile,lineas);
            }
        }

        private static HashSet<char> getCharsInvalidosXML()
        {
            HashSet<char> retorno = new HashSet<char>();
            for (int i = 0; i < 0x20; i++)
            {
                retorno.Add((Char)i);
            }
            retorno.Remove('\n');
            retorno.Remove('\r');
            retorno.Remove('\t');

            retorno.Add((Char)(0xFFFE));
            retorno.Add((Char)(0xFFFF));
            return retorno;
        }

        /// <summary>
        /// Gets rid of invalid XML chars
        /// </summary>
        public static string EliminarXmlCharsInvalidos(string cadena)
        {
            HashSet<char> invalidList = getCharsInvalidosXML();
            if (cadena == null) return null;
            StringBuilder retorno = new StringBuilder();
            for (int i = 0; i < cadena.Length; i++)
            {
                if (!invalidList.Contains(cadena[i]))
                {
                    retorno.Append(cadena[i]);
                }
            }
            return retorno.ToString();
        }

 
        // Another option: http://stackoverflow.com/questions/962298/escape-non-valid-xml-characters-using-net
        
        #endregion XML
    }
}
