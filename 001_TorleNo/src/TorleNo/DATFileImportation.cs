/*
 * Reads a text file of coordinate lines grouped under '>' header lines, merges sections that share
 * the same level path, and writes them into a selections database as a tree. ImportCountryDATFile
 * scans the lines in order. Each header flushes the previous section into
 * DatCollection.AddDATSection and starts a new section parsed by DATFileSection; any other line
 * adds a point. OUT headers open a new polygon, and INN headers add a hole to the last polygon
 * under the same key, so an INN must follow its OUT. AddDATToSelectionsDatabase then inserts the
 * country, the "by ..." grouping nodes and the named nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Data.SQLite;
using System.Windows.Forms;

using ModestRLib.Geometry;

namespace TorleNo
{
    public class DATFileImportation
    {
        /// <summary>
        /// Maps the Key() string to one stored DATFileSection, so repeated headers with the same
        /// descriptions and names merge their polygons into the first instance added.
        /// </summary>
        public class DatCollection : Dictionary<string, DATFileSection>
        {

            public void AddDATSection(DATFileSection d, List<System.Drawing.PointF> PointList, bool Outer)
            {
                DATFileSection d2 = null;
                if (!this.ContainsKey(d.Key()))
                {
                    this.Add(d.Key(), d);
                }
                // Points always go to the stored instance; when the key already exists, the d
                // passed in is only used for its key.
                d2 = this[d.Key()];
                if (Outer)
                    d2.Polygons.Add(new ExPolygonF(PointList));
                else
                {
                    //  d2 is a hole of the las member !!!!!!
                    string subkeys = string.Concat(d.LevelNames.Values.Select(op => op + "/").ToArray());
                    // Last() throws when no OUT polygon exists yet for this key, and that
                    // exception is replaced by one naming the header path.
                    try
                    {
                        d2.Polygons.Last().holes.Add(PointList);
                    } catch
                    {
                        throw new Exception("Error: " + subkeys + ". Probablemente una cabecera INN está antes del correspondiente OUT");
                    }
                }
             }

            public DatCollection()
            {
            }
        }
        /// <summary>
        /// Shared with AddPointFromStringLine; its separator is set to "." before parsing, so
        /// coordinates do not depend on the machine culture.
        /// </summary>
        private static NumberFormatInfo formato = new NumberFormatInfo();

        public static DatCollection ImportCountryDATFile(string filename, bool ImportOnlyCountryBorders)
        {
            List<PointF> PointList = null;

            formato.NumberDecimalSeparator = ".";

            List<string> lines = Utils.ReadFromTextFile(filename, Encoding.GetEncoding("Windows-1252"));
            DATFileSection section = null;
            DatCollection FullData = new DatCollection();
            // Holds the OUT/INN flag of the current header until the next header, or the end of
            // the file, flushes the section.
            bool Outer = true;
            foreach (string line in lines)
            {
                if (line.StartsWith(">"))
                {
                    // The flush must come before parsing, because the out parameters overwrite
                    // section and Outer.
                    if (section != null)
                    {
                        FullData.AddDATSection(section, PointList, Outer);
                    }
                    if (!DATFileSection.SafeParseDATFileSection(line, out section, out Outer))
                    {
                        MessageBoxWF.Show(null, "Error: " + line + ". Probablemente esta cabecera es incorrecta", "Error", MessageBoxButtons.OKCancel);
                        throw new Exception("Error: " + line + ". Probablemente esta cabecera es incorrecta");
                    }
                    
                    // Headers with any sub-level are dropped by nulling section. Their point lines
                    // are still read into the new list but are never flushed.
                    if (ImportOnlyCountryBorders)
                    {   // By country
                        if (section.LevelNum > 0)
                            section = null;
                    }
                    PointList = new List<PointF>();
                }
                else
                {
                    AddPointFromStringLine(line, PointList);
                }
            }
            // Unlike the flush inside the loop, a trailing section with no points is skipped here.
            if (section != null && PointList != null && PointList.Count > 0)
            {
                FullData.AddDATSection(section, PointList, Outer);
            }
            return FullData;
        }

        /// <summary>
        /// Splits on commas or tabs and drops empty pieces, so "1.5,\t2.25" gives (1.5, 2.25).
        /// Fields after the second are ignored, and a line with fewer than two throws.
        /// </summary>
        public static void AddPointFromStringLine(string line, List<PointF> PointList)
        {
            if (line.Trim() == "") return;
            string[] sparts = line.Split(new char[] { ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            float p0 = float.Parse(sparts[0], formato);
            float p1 = float.Parse(sparts[1], formato);
            PointList.Add(new PointF(p0, p1));
        }


        /// <summary>
        /// LevelDescrip and LevelNames share keys 0..n: key 0 holds ("Country", country name) and
        /// each later field pair adds the next level.
        /// </summary>
        public class DATFileSection
        {
            public string Country;
            public Dictionary<int, string> LevelNames = new Dictionary<int, string>();
            public Dictionary<int, string> LevelDescrip = new Dictionary<int, string>();
            public List<ExPolygonF> Polygons = new List<ExPolygonF>();
            /// <summary>
            /// For the example header this gives 2; a country-only header gives 0.
            /// </summary>
            public int LevelNum
            {
                get { if (LevelDescrip.Count == 0) return 0; else return LevelDescrip.Keys.Max(); }
            }
          

            /// <summary>
            /// Walks keys 0..Count-1, which relies on contiguous keys. The example header yields
            /// "[Country]{Spain}[Provincia]{Albacete}[Municipio]{Albacete}".
            /// </summary>
            public string Key()
            {
                string key = "";
                for (int i = 0; i < LevelNames.Count; i++)
                {
                    key += "[" + LevelDescrip[i] + "]{" + LevelNames[i] + "}";
                }
                return key;
            }
            private static NumberFormatInfo formato = new NumberFormatInfo();

            /// <summary>
            /// Ej de cabecera:
            /// >	OUT,"Spain",1,"Provincia","Albacete",2,"Municipio","Albacete"
            /// </summary>
            /// <param name="cabecera"></param>
            /// <returns></returns>
            public static bool SafeParseDATFileSection(string cabecera, out DATFileSection result, out bool Outer)
            {
                result = null;
                Outer = false;
                // Any exception from parsing becomes a false return, and the caller checks it
                // before using result.
                try
                {
                    DATFileSection.ParseDATFileSection(cabecera, out result, out Outer);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            public static void ParseDATFileSection(string cabecera, out DATFileSection result, out bool Outer)
            {
                formato.NumberDecimalSeparator = ".";

                cabecera = cabecera.TrimStart(new char[] { '>', '\t' }).Trim();
                // Turns "," between quoted values into ";", the separator that is passed to
                // CSVToData.
                cabecera = cabecera.Replace("\",\"", "\";\"");
                List<string> parts = CSVUtils.CSVToData(cabecera, ';', '"');
                // Quotes are trimmed from each field. Field 0 must be OUT or INN, field 1 is the
                // country, and the fields after it come in pairs.
                parts = parts.Select(s => s.Trim(new char[] { '"' })).ToList();

                result = new DATFileSection();

                //  provisional
                if (parts[0] == "OUT") Outer = true;
                else if (parts[0] == "INN") Outer = false;
                else throw new Exception("Error in CabeceraDatSection. INN or OUT not found");
                result.Country = parts[1];

                result.LevelDescrip.Add(0, "Country");
                result.LevelNames.Add(0, result.Country);

                int level = 1;
                // Each (description, name) pair becomes the next level. An odd trailing field
                // makes parts[i + 1] throw, which SafeParseDATFileSection reports as false.
                for (int i = 2; i < parts.Count; i += 2)
                {
                    result.LevelDescrip.Add(level, parts[i]);
                    result.LevelNames.Add(level, parts[i + 1]);
                    level++;
                }
            }
        }

        /// <summary>
        /// First() needs a section with LevelNum 0. If the country already exists under Nodopadre,
        /// it is deleted when OverwriteCountryIfExists is true; otherwise nothing is imported.
        /// keysByName maps path strings to node keys, so shared ancestors are inserted once.
        /// </summary>
        public static void AddDATToSelectionsDatabase(DatCollection FullData, ModestRSelectionsDB db, long Nodopadre, bool OverwriteCountryIfExists)
        {
            Dictionary<string, long> keysByName = new Dictionary<string, long>();

            DATFileSection Country = FullData.Values.Where(op => op.LevelNum == 0).First();
            long k = db.GetKey(Country.Country, Nodopadre, false);
            if (k >= 0)
            {
                if (OverwriteCountryIfExists)
                    db.DeleteSelection(k, true, true);
                else
                    return;
            }
            // InsertSelection returns the name it used through the out parameter, which overwrites
            // Country.Country before the key lookup.
            db.InsertSelection(Country.Country, Country.Country, Nodopadre, Country.Polygons, null, null, false, true, true, true, out Country.Country, null);
            k = db.GetKey(Country.Country, Nodopadre, true);

            keysByName.Add(Country.Country, k);

            // Ascending depth makes an ancestor's own section insert its node with polygons before
            // deeper sections reach that path. For Provincia Albacete / Municipio Albacete, the
            // loop builds "Spain||Provincia" ("by Provincia"), then "Spain||Provincia##Albacete",
            // then "…||Municipio" and "…##Albacete".
            foreach (DATFileSection section in FullData.Values.OrderBy(op => op.LevelNum))
            {
                string subkeys = Country.Country;
                long padre = k;
                for (int i = 1; i <= section.LevelNum; i++)
                {
                    subkeys += "||" + section.LevelDescrip[i];
                    if (!keysByName.ContainsKey(subkeys))
                    {
                        string nombre = "by " + section.LevelDescrip[i];
                        db.InsertSelection(nombre, nombre, padre, null, null, null, true, true, true, true, out nombre, null);
                        keysByName.Add(subkeys, db.GetKey(nombre, padre, true));
                    }
                    padre = keysByName[subkeys];
                    subkeys += "##" + section.LevelNames[i];
                    if (!keysByName.ContainsKey(subkeys))
                    {
                        string nombre = section.LevelNames[i];
                        List<ExPolygonF> poligonos = null;
                        // Only the deepest level of a section carries its polygons; missing
                        // intermediate names are inserted without geometry.
                        if (i == section.LevelNum)
                        {
                            poligonos = section.Polygons;
                        }
                        db.InsertSelection(nombre, nombre, padre, poligonos, null, null, false, true, true, true, out nombre, null);
                        keysByName.Add(subkeys, db.GetKey(nombre, padre, true));
                    }
                    padre = keysByName[subkeys];
                }
            }
        }
    }
}
