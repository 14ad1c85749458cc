/*
 * Parses the same header-and-points files into a dictionary keyed by header value (country plus
 * level names), where each header collects the polygons of its OUT sections. ImportDATFile creates
 * a DATFileSection for each header line, feeds the following lines to it as points, and adds each
 * finished section to the DatCollection. The collection also records a level description for each
 * depth. AddDATToSelectionsDatabase inserts the header that has no levels, and AddSublevelsOf
 * recurses through headers one level deeper, adding a "by" grouping node and then each child with
 * its polygons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Data.SQLite;

using ModestRLib.Geometry;

namespace TorleNo
{
    public class DATFileImportationOLD
    {
        /// <summary>
        /// Levels are keyed from 1 and the country is not a level, so LevelNum counts only
        /// sub-levels.
        /// </summary>
        public class DATFileSectionHeader
        {
            public string Country;
            public Dictionary<int, string> Levels = new Dictionary<int, string>();
            public int LevelNum
            {
                get { if (Levels.Count == 0) return 0; else return Levels.Keys.Max(); }
            }

            /// <summary>
            /// Value equality on Country and every level name, so equal headers from different
            /// lines share one dictionary entry.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                if (!(obj is DATFileSectionHeader)) return false;
                DATFileSectionHeader op2 = obj as DATFileSectionHeader;
                if (this.Country != op2.Country)
                {
                    return false;
                }
                else if (this.Levels.Count != op2.Levels.Count)
                {
                    return false;
                }
                else
                {
                    foreach (int k in this.Levels.Keys)
                    {
                        if (!op2.Levels.ContainsKey(k)) return false;
                        if (op2.Levels[k] != this.Levels[k]) return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// True when this header has exactly one more level and matches every level of the
            /// other; for example {1:"A",2:"B"} is a sub-level of {1:"A"}, but not of {} or of
            /// itself.
            /// </summary>
            public bool IsSubLevelOf(DATFileSectionHeader level)
            {
                if (level == null) return false;
                if (this.Country != level.Country)
                {
                    return false;
                }
                else if (this.Levels.Count != level.Levels.Count+1)
                {
                    return false;
                }
                else
                {
                    foreach (int k in level.Levels.Keys)
                    {
                        if (level.Levels[k] != this.Levels[k]) return false;
                    }
                }
                return true;
            }
        }

        public class DATFileSectionHeaderEqualityComparer : IEqualityComparer<DATFileSectionHeader>
        {
            public bool Equals(DATFileSectionHeader b1, DATFileSectionHeader b2)
            {
                return b1.Equals(b2);
            }

            /// <summary>
            /// Hashes a string built from the country and each key/name pair, which are the same
            /// fields that Equals compares.
            /// </summary>
            public int GetHashCode(DATFileSectionHeader bx)
            {
                string frase = bx.Country;
                foreach (int k in bx.Levels.Keys)
                {
                    frase += ";" + k + ";" + bx.Levels[k];
                }
                return frase.GetHashCode();
            }
        }

        public class DatCollection : Dictionary<DATFileSectionHeader, List<ExPolygonF>>
        {
            /// <summary>
            /// The comparer makes lookups match header values rather than references.
            /// </summary>
            public DatCollection() : base(new DATFileSectionHeaderEqualityComparer()) { }

            /// <summary>
            /// Description for each depth; the first section that names a depth wins.
            /// </summary>
            public Dictionary<int, string> LevelNames = new Dictionary<int, string>();

            public void AddDATSection(DATFileSection d)
            {
                List<ExPolygonF> polis;

                foreach (int k in d.LevelNames.Keys)
                {
                    if (!this.LevelNames.ContainsKey(k)) this.LevelNames.Add(k, d.LevelNames[k]);
                }

                polis = null;

                if (!this.ContainsKey(d.Header))
                {
                    polis = new List<ExPolygonF>();
                    this.Add(d.Header, polis);
                }
                else
                {
                    polis = this[d.Header];
                }
                // An INN section still creates its header entry if it is missing, but it adds no
                // polygon.
                if (d.Outer)
                    polis.Add(new ExPolygonF(d.PointList));

            }
        }


        public class DATFileSection
        {
            public bool Outer;
            public DATFileSectionHeader Header;
            private NumberFormatInfo formato = new NumberFormatInfo();
            public Dictionary<int, string> LevelNames = new Dictionary<int, string>();
            public List<PointF> PointList = new List<PointF>();
            public DATFileSection(string cabecera)
            {
                formato.NumberDecimalSeparator = ".";
                Header = new DATFileSectionHeader();

                // Caracteres que no se interpretan bien
                cabecera = cabecera.Replace('ó', 'Á');
                cabecera = cabecera.Replace('�', 'ó');

                // Strips the leading '>' and tabs, then splits on ';'. Field 0 is OUT or INN,
                // field 1 is the country, and later fields come in (description, name) pairs.
                cabecera = cabecera.TrimStart(new char[] { '>', '\t' }).Trim();
                List<string> parts = CSVUtils.CSVToData(cabecera, ';', '"');
                //  provisional
                if (parts[0] == "OUT") Outer = true;
                else if (parts[0] == "INN") Outer = false;
                else throw new Exception("Error in CabeceraDatSection. INN or OUT not found");

                Header.Country = parts[1];

                int level = 1;
                for (int i = 2; i < parts.Count; i += 2)
                {
                    if (!LevelNames.ContainsKey(level)) LevelNames.Add(level, parts[i]);
                    Header.Levels.Add(level, parts[i + 1]);
                    level++;
                }
            }
            public void AddPointFromStringLine(string line)
            {
                string[] sparts = line.Split(new char[] { ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                float p0 = float.Parse(sparts[0], formato);
                float p1 = float.Parse(sparts[1], formato);
                PointList.Add(new PointF(p0, p1));
            }
        }

        public static DatCollection ImportDATFile(string filename)
        {
            List<string> lines = Utils.ReadFromTextFile(filename, Encoding.GetEncoding("Windows-1252"));
            DATFileSection section = null;
            DatCollection FullData = new DatCollection();
            foreach (string line in lines)
            {
                // Each header flushes the previous section, and the last one is flushed after the
                // loop even when it has no points.
                if (line.StartsWith(">"))
                {
                    if (section != null)
                    {
                        FullData.AddDATSection(section);
                    }
                    section = new DATFileSection(line);
                }
                else
                {
                    section.AddPointFromStringLine(line);
                }
            }
            if (section != null)
            {
                FullData.AddDATSection(section);
            }
            return FullData;

        }

        public static void AddDATToSelectionsDatabase(DatCollection FullData, ModestRSelectionsDB db, long Nodopadre)
        {
                 // The root is the header with no levels, and First() throws if there is none.
                 DATFileSectionHeader CountryHeader = FullData.Keys.Where(op => op.Levels.Count == 0).First();
                 db.InsertSelection(CountryHeader.Country, CountryHeader.Country, Nodopadre, FullData[CountryHeader], null, null, false, true, true, true, out CountryHeader.Country, null);
                 long KeyParent = db.GetKey(CountryHeader.Country, Nodopadre, true);
                 // Recursion runs only when some header defined at least one level.
                 if (FullData.LevelNames.Count > 0)
                 {
                     AddSublevelsOf(CountryHeader, FullData, db, KeyParent );
                 }                
        }
        public static void AddSublevelsOf(DATFileSectionHeader level, DatCollection FullData, ModestRSelectionsDB db, long Nodopadre)
        {
            // Every call scans all keys for direct children. The grouping node takes the
            // description of their depth, which is one deeper than level.
            List<DATFileSectionHeader> sections = FullData.Keys.Where(op => op.IsSubLevelOf(level)).ToList();
            if (sections.Count == 0) return;
            string nombre = "by " + FullData.LevelNames[sections[0].LevelNum];
            db.InsertSelection(nombre, nombre, Nodopadre, null, null, null, true, true, true, true, out nombre, null);
            long KeyNode = db.GetKey(nombre, Nodopadre, true);
            foreach (DATFileSectionHeader op in sections)
            {
                if (op.Levels[op.LevelNum].Contains("Zaragoza")) Console.Write("s");
                string nom;
                db.InsertSelection(op.Levels[op.LevelNum], op.Levels[op.LevelNum], KeyNode, FullData[op], null, null, false, true, true, true, out nom, null);
                // The name returned by InsertSelection is written back into the header and then
                // used for the key lookup.
                op.Levels[op.LevelNum] = nom;
                long KeyNode2 = db.GetKey(op.Levels[op.LevelNum], KeyNode, true);
                AddSublevelsOf(op, FullData, db, KeyNode2);
            }
        }
    }
}
