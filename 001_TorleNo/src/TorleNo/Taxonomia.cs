/*
 * Holds a five-level taxonomic classification (class, order, family, genus, species) as normalized
 * names plus numeric IDs, with helpers to compare, filter, export and group such records. Every
 * name assignment passes through SetFirstUpper, so stored names are trimmed, lowercased,
 * capitalized at the first letter and single-spaced. IDs default to -1, which the level queries
 * treat as an absent level. Filters come in three forms: name templates for
 * TaxonomyIsInListByName, per-level ID sets for BranchContainsTaxonomy, and the same kind of sets
 * turned into a SQL condition by FilterToSQL. ToCluster builds a tree from a list of records and
 * ToMRGrapherFileFormat serializes that tree to JSON. TaxonomyGroup adds ID-based equality for
 * records cut off at one level, and EndemicCriteria holds thresholds whose area limit can be
 * refreshed from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Clustering;
using ModestRLib.MRGrapherJSON;
namespace TorleNo
{
    /// <summary>
    /// One taxon record: a name and an ID per level, from class down to species. Names and IDs are
    /// set independently, so nothing here forces a name to agree with its ID.
    /// </summary>
    [Serializable]
    public class Taxonomia
    {
        /// <summary>
        /// The backing fields start as "" rather than null, so a new instance reports Vacia() ==
        /// true and Completa() == false.
        /// </summary>
        string _Clase = "";
        string _Orden = "";
        string _Familia = "";
        string _Genero = "";
        string _Especie = "";
        public string Clase
        {
            get
            {
                return _Clase;
            }
            set
            {
                // Normalizes on assignment, so the getter always returns the SetFirstUpper form
                // (e.g. "  AVES " is stored as "Aves").
                _Clase = Taxonomia.SetFirstUpper(value);
            }
        }
        public string Orden
        {
            get
            {
                return _Orden;
            }
            set { 
                _Orden = Taxonomia.SetFirstUpper(value); 
            }
        }
        public string Familia
        {
            get
            {
                return _Familia;
            }
            set
            {
                _Familia = Taxonomia.SetFirstUpper(value);
            }
        }
        public string Genero
        {
            get
            {
                return _Genero;
            }
            set
            {
                _Genero = Taxonomia.SetFirstUpper(value);
            }
        }
        public string Especie
        {
            get
            {
                return _Especie;
            }
            set
            {
                _Especie = Taxonomia.SetFirstUpper(value);
            }
        }
        /// <summary>
        /// A value of -1 marks a level as unset. GetTaxoLevel and GetLowerGroupName treat any
        /// negative ID as absent, and TaxonomyGroup.GetHashCode skips IDs that are not positive.
        /// </summary>
        public long ClaseID = -1;
        public long OrdenID = -1;
        public long FamiliaID = -1;
        public long GeneroID = -1;
        public long EspecieID = -1;

        /// <summary>
        /// Only the first character of the whole string is capitalized, not each word. Example: "
        /// homo  SAPIENS " is trimmed and lowercased to "homo  sapiens", capitalized to "Homo
        /// sapiens", split into ["Homo","sapiens"] and rejoined as "Homo sapiens". A one-character
        /// input such as "a" becomes "A", and "" stays "".
        /// </summary>
        public static string SetFirstUpper(string v)
        {
            v = v.Trim().ToLower();
            if (v.Length > 1)
            {
                v = v[0].ToString().ToUpper() + v.Substring(1);
            }
            else if (v.Length > 0) v = v.ToUpper();
            // Splitting on spaces with RemoveEmptyEntries collapses runs of spaces. The rebuild
            // below runs only when there are at least two words; a single word is already trimmed.
            string[] vs = v.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (vs.Length > 1)
            {
                v = "";
                foreach (string vi in vs)
                    if (vi.Trim() != "") v += vi.Trim() + " ";
            }
            return v.Trim();
        }
        /// <summary>
        /// True only when all five names are null or empty; one filled level, at any depth, makes
        /// it non-empty.
        /// </summary>
        public bool Vacia()
        {
            if (_Clase != null && _Clase != "") return false;
            else if (_Orden != null && _Orden != "") return false;
            else if (_Familia != null && _Familia != "") return false;
            else if (_Genero != null && _Genero != "") return false;
            else if (_Especie != null && _Especie != "") return false;
            else return true;
        }
        /// <summary>
        /// True only when all five names are non-empty. IDs are not checked.
        /// </summary>
        public bool Completa()
        {
            if (_Clase == null || _Clase == "") return false;
            else if (_Orden == null || _Orden == "") return false;
            else if (_Familia == null || _Familia == "") return false;
            else if (_Genero == null || _Genero == "") return false;
            else if (_Especie == null || _Especie == "") return false;
            else return true;
        }
        /// <summary>
        /// IDs are copied directly; names go through the setters, which apply SetFirstUpper again
        /// and leave already normalized names unchanged.
        /// </summary>
        public Taxonomia Copy()
        {
            Taxonomia n = new Taxonomia();
            n.ClaseID = ClaseID;
            n.OrdenID = OrdenID;
            n.FamiliaID = FamiliaID;
            n.GeneroID = GeneroID;
            n.EspecieID = EspecieID;
            n.Clase = Clase;
            n.Orden = Orden;
            n.Familia = Familia;
            n.Genero = Genero;
            n.Especie = Especie;
            return n;
        }
        /// <summary>
        /// Orders records by ID, level by level from class to species, and the first level that
        /// differs decides. A null x gives -1 before y is examined, so two nulls also compare as
        /// -1.
        /// </summary>
        public static int CompararID(Taxonomia x, Taxonomia y)
        {
            if (x == null) return -1;
            else if (y == null) return 1;
            else if (x.ClaseID > y.ClaseID) return 1;
            else if (y.ClaseID > x.ClaseID) return -1;
            else if (x.OrdenID > y.OrdenID) return 1;
            else if (y.OrdenID > x.OrdenID) return -1;
            else if (x.FamiliaID > y.FamiliaID) return 1;
            else if (y.FamiliaID > x.FamiliaID) return -1;
            else if (x.GeneroID > y.GeneroID) return 1;
            else if (y.GeneroID > x.GeneroID) return -1;
            else if (x.EspecieID > y.EspecieID) return 1;
            else if (y.EspecieID > x.EspecieID) return -1;
            else return 0;
        }
        /// <summary>
        /// Same ordering as CompararID, but on names using string.CompareTo. It assumes non-null
        /// names, which holds for instances whose names were only set through the properties.
        /// </summary>
        public static int CompararNombres(Taxonomia x, Taxonomia y)
        {
            if (x == null) return -1;
            else if (y == null) return 1;
            else if (x.Clase.CompareTo(y.Clase) > 0) return 1;
            else if (x.Clase.CompareTo(y.Clase) < 0) return -1;
            else if (x.Orden.CompareTo(y.Orden) > 0) return 1;
            else if (x.Orden.CompareTo(y.Orden) < 0) return -1;
            else if (x.Familia.CompareTo(y.Familia) > 0) return 1;
            else if (x.Familia.CompareTo(y.Familia) < 0) return -1;
            else if (x.Genero.CompareTo(y.Genero) > 0) return 1;
            else if (x.Genero.CompareTo(y.Genero) < 0) return -1;
            else if (x.Especie.CompareTo(y.Especie) > 0) return 1;
            else if (x.Especie.CompareTo(y.Especie) < 0) return -1;
            else return 0;
        }
        /// <summary>
        /// Each filter entry is a template whose empty levels act as wildcards. A record matches if
        /// at least one entry agrees on all of its non-empty levels. Example: an entry with only
        /// Clase = "Aves" matches every record of that class. A null list matches everything, while
        /// an empty list matches nothing.
        /// </summary>
        public static bool TaxonomyIsInListByName(Taxonomia currentTaxo, List<Taxonomia> filtroTaxoList)
        {
            if (filtroTaxoList == null) return true;
            foreach (Taxonomia filtro in filtroTaxoList)
            {
                // Any mismatch moves on to the next filter entry; only an entry that passes all
                // five checks reaches the return true below.
                if (!string.IsNullOrEmpty(filtro.Clase))
                    if (currentTaxo.Clase != filtro.Clase) continue;
                if (!string.IsNullOrEmpty(filtro.Orden))
                    if (currentTaxo.Orden != filtro.Orden) continue;
                if (!string.IsNullOrEmpty(filtro.Familia))
                    if (currentTaxo.Familia != filtro.Familia) continue;
                if (!string.IsNullOrEmpty(filtro.Genero))
                    if (currentTaxo.Genero != filtro.Genero) continue;
                if (!string.IsNullOrEmpty(filtro.Especie))
                    if (currentTaxo.Especie != filtro.Especie) continue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// filter is indexed by level: 0 = class, 1 = order, 2 = family, 3 = genus, 4 = species. A
        /// null set leaves that level unrestricted. A non-null array must therefore have at least
        /// five slots, and all non-null sets must contain the record's ID at their level.
        /// </summary>
        public static bool BranchContainsTaxonomy(HashSet<long>[] filter, Taxonomia t)
        {
            if (filter == null) return true;
            else if (filter[0] != null && !filter[0].Contains(t.ClaseID)) return false;
            else if (filter[1] != null && !filter[1].Contains(t.OrdenID)) return false;
            else if (filter[2] != null && !filter[2].Contains(t.FamiliaID)) return false;
            else if (filter[3] != null && !filter[3].Contains(t.GeneroID)) return false;
            else if (filter[4] != null && !filter[4].Contains(t.EspecieID)) return false;
            else return true;
        }
        /// <summary>
        /// Builds a WHERE-style fragment: IDs within one level are ORed, and the levels are ANDed
        /// together. A null or empty set adds nothing, so with no filters and no map flag the
        /// result is "".
        /// </summary>
        public static string FilterToSQL(HashSet<long> Filterclases, HashSet<long> Filterorders, HashSet<long> Filterfamilies, HashSet<long> Filtergenus, HashSet<long> Filterspecies, bool HasMap, bool NotHasMap)
        {
            string QueryMaps = "";
            if (Filterclases != null && Filterclases.Count > 0)
            {
                // Example with Filterclases {3,7}: this appends " ( claseID=3 OR claseID=7 OR".
                // Cutting the last 3 characters removes the trailing " OR", and the result is " (
                // claseID=3 OR claseID=7 ) ".
                QueryMaps += " (";
                foreach (long v in Filterclases)
                    QueryMaps += " claseID=" + v.ToString() + " OR";
                QueryMaps = QueryMaps.Substring(0, QueryMaps.Length - 3) + " ) ";
            }
            if (Filterorders != null && Filterorders.Count > 0)
            {
                // " AND " is added only when an earlier clause exists, so the fragment never
                // starts with a dangling AND.
                if (QueryMaps != "") QueryMaps += " AND ";
                QueryMaps += " (";
                foreach (long v in Filterorders)
                    QueryMaps += " ordenID=" + v.ToString() + " OR";
                QueryMaps = QueryMaps.Substring(0, QueryMaps.Length - 3) + " ) ";
            }
            if (Filterfamilies != null && Filterfamilies.Count > 0)
            {
                if (QueryMaps != "") QueryMaps += " AND ";
                QueryMaps += " (";
                foreach (long v in Filterfamilies)
                    QueryMaps += " familiaID=" + v.ToString() + " OR";
                QueryMaps = QueryMaps.Substring(0, QueryMaps.Length - 3) + " ) ";
            }
            if (Filtergenus != null && Filtergenus.Count > 0)
            {
                if (QueryMaps != "") QueryMaps += " AND ";
                QueryMaps += " (";
                foreach (long v in Filtergenus)
                    QueryMaps += " generoID=" + v.ToString() + " OR";
                QueryMaps = QueryMaps.Substring(0, QueryMaps.Length - 3) + " ) ";
            }
            if (Filterspecies != null && Filterspecies.Count > 0)
            {
                if (QueryMaps != "") QueryMaps += " AND ";
                QueryMaps += " (";
                foreach (long v in Filterspecies)
                    QueryMaps += " especieID=" + v.ToString() + " OR";
                QueryMaps = QueryMaps.Substring(0, QueryMaps.Length - 3) + " ) ";
            }
            // Requesting both with-map and without-map species, or neither, adds no map condition.
            // Either flag alone restricts especieID by membership in the mapas table.
            if (HasMap && NotHasMap) { }
            else if (HasMap)
            {
                if (QueryMaps != "") QueryMaps += " AND ";
                QueryMaps += " (especieID IN (SELECT especieID FROM mapas)) ";
            }
            else if (NotHasMap)
            {
                if (QueryMaps != "") QueryMaps += " AND ";
                QueryMaps += " (especieID NOT IN (SELECT especieID FROM mapas)) ";
            }
            return QueryMaps;
        }
        /// <summary>
        /// Any level value other than the five handled here is ignored without error.
        /// </summary>
        public void SetTaxoName(TaxonomyLevel l, string name)
        {
            name = SetFirstUpper(name);
            switch (l)
            {
                case TaxonomyLevel.Class:
                    Clase = name; break;
                case TaxonomyLevel.Order:
                    Orden = name; break;
                case TaxonomyLevel.Family:
                    Familia = name; break;
                case TaxonomyLevel.Genus:
                    Genero = name; break;
                case TaxonomyLevel.Species:
                    Especie = name; break;
            }
        }
        /// <summary>
        /// Unlike SetTaxoName, an unmatched level throws instead of being ignored.
        /// </summary>
        public string GetTaxoName(TaxonomyLevel l)
        {
            switch (l)
            {
                case TaxonomyLevel.Class:
                    return Clase;
                case TaxonomyLevel.Order:
                    return Orden;
                case TaxonomyLevel.Family:
                    return Familia;
                case TaxonomyLevel.Genus:
                    return Genero;
                case TaxonomyLevel.Species:
                    return Especie;
            }
            throw new Exception("Cannot get GetTaxoName");
        }
        /// <summary>
        /// A null or empty level either keeps its place as a lone separator or is dropped
        /// completely, depending on includeNullLevels.
        /// </summary>
        private static string AddTaxoToCSV(string t, string fieldSeparator, bool includeNullLevels)
        {
            string retval = "";
            if (string.IsNullOrEmpty(t))
            {
                if (includeNullLevels)
                {
                    retval += fieldSeparator;
                }
            }
            else
            {
                retval += t + fieldSeparator;
            }
            return retval;
        }
        /// <summary>
        /// Every written field, including the species, ends with the separator. With the defaults,
        /// a record whose only name is "Aves" yields "Aves;;;;;". With includeNullLevels false it
        /// yields "Aves;".
        /// </summary>
        public string ToCSV(string fieldSeparator = ";", bool includeNullLevels = true)
        {
            string retval = AddTaxoToCSV(Clase, fieldSeparator, includeNullLevels);
            retval += AddTaxoToCSV(Orden, fieldSeparator, includeNullLevels);
            retval += AddTaxoToCSV(Familia, fieldSeparator, includeNullLevels);
            retval += AddTaxoToCSV(Genero, fieldSeparator, includeNullLevels);
            retval += AddTaxoToCSV(Especie, fieldSeparator, includeNullLevels);
            return retval;
        }
        public long GetTaxoID(TaxonomyLevel l)
        {
            switch (l)
            {
                case TaxonomyLevel.Class:
                    return ClaseID;
                case TaxonomyLevel.Order:
                    return OrdenID;
                case TaxonomyLevel.Family:
                    return FamiliaID;
                case TaxonomyLevel.Genus:
                    return GeneroID;
                case TaxonomyLevel.Species:
                    return EspecieID;
            }
            throw new Exception("Cannot get GetTaxoID");
        }
        /// <summary>
        /// Scans downward from class and returns the level just above the first negative ID, so a
        /// gap hides the deeper levels. Example: ClaseID 4, OrdenID 9, FamiliaID -1 gives Order,
        /// whatever the genus and species IDs are. A negative ClaseID throws.
        /// </summary>
        public TaxonomyLevel GetTaxoLevel()
        {
            if (ClaseID < 0) throw new Exception("TaxonomyLevel error");
            if (OrdenID < 0) return TaxonomyLevel.Class;
            if (FamiliaID < 0) return TaxonomyLevel.Order;
            if (GeneroID < 0) return TaxonomyLevel.Family;
            if (EspecieID < 0) return TaxonomyLevel.Genus;
            return TaxonomyLevel.Species;
        }
        /// <summary>
        /// Species has no lower level, so it throws, like any unlisted value.
        /// </summary>
        public static TaxonomyLevel GetNextLevel(TaxonomyLevel l)
        {
            switch (l)
            {
                case TaxonomyLevel.Class:
                    return TaxonomyLevel.Order;
                case TaxonomyLevel.Order:
                    return TaxonomyLevel.Family;
                case TaxonomyLevel.Family:
                    return TaxonomyLevel.Genus;
                case TaxonomyLevel.Genus:
                    return TaxonomyLevel.Species;
                case TaxonomyLevel.Species:
                default:
                    throw new Exception("Cannot get next level under species");
            }
        }
        /// <summary>
        /// Class has no upper level, so it throws, like any unlisted value.
        /// </summary>
        public static TaxonomyLevel GetUpperLevel(TaxonomyLevel l)
        {
            switch (l)
            {
                case TaxonomyLevel.Order:
                    return TaxonomyLevel.Class;
                case TaxonomyLevel.Family:
                    return TaxonomyLevel.Order;
                case TaxonomyLevel.Genus:
                    return TaxonomyLevel.Family;
                case TaxonomyLevel.Species:
                    return TaxonomyLevel.Genus;
                case TaxonomyLevel.Class:
                default:
                    throw new Exception("Cannot get upper level of class");
            }
        }
        /// <summary>
        /// Counts only space-separated words, so a tab or other whitespace does not split words.
        /// Exactly two words ("Homo sapiens") counts as a species name.
        /// </summary>
        public static bool IsSpeciesName(string SpeciesName)
        {
            int wordCount = SpeciesName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Count();
            if (wordCount != 2)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Exactly three space-separated words counts as a subspecies name; two or four do not.
        /// </summary>
        public static bool IsSubSpeciesName(string SpeciesName)
        {
            int wordCount = SpeciesName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Count();
            if (wordCount != 3)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds the tree one level at a time. On each pass, every distinct ID at that level gets
        /// one node, hung under the node that the previous pass created for the record's parent ID.
        /// Records sharing an ID at a level share a node, including records whose ID is -1 there. A
        /// child ID seen under two different parents is attached only under the first parent met in
        /// list order.
        /// </summary>
        public static ClusterNode<Taxonomia> ToCluster(List<Taxonomia> listaTaxo)
        {
            ClusterNode<Taxonomia> root = new ClusterNode<Taxonomia>(null, "root", 1, "");
            root.DataSetName = "Taxonomy tree for selected species";
            root.DataSetDescription = "Taxonomy tree for selected species";
            root.Distance = 0;
            // One ID-to-node dictionary per level. The parent lookup below depends on the previous
            // level's dictionary already holding every ID from listaTaxo, which the full pass over
            // the same list ensures.
            Dictionary<long, ClusterNode<Taxonomia>>[] grupoList = new Dictionary<long, ClusterNode<Taxonomia>>[5];
            TaxonomyLevel[] levels = new TaxonomyLevel[] { TaxonomyLevel.Class, TaxonomyLevel.Order, TaxonomyLevel.Family, TaxonomyLevel.Genus, TaxonomyLevel.Species };
            for (int i = 0; i < levels.Length; i++)
            {
                grupoList[i] = new Dictionary<long, ClusterNode<Taxonomia>>();
                TaxonomyLevel l = levels[i];
                foreach (Taxonomia t in listaTaxo)
                {
                    if (!grupoList[i].ContainsKey(t.GetTaxoID(l)))
                    {
                        ClusterNode<Taxonomia> parent = root;
                        if (i > 0)
                        {
                            parent = grupoList[i - 1][t.GetTaxoID(levels[i - 1])];
                        }
                        ClusterNode<Taxonomia> node = new ClusterNode<Taxonomia>(null, t.GetTaxoName(l), 0, "");
                        node.Distance = 1;
                        // Species nodes take their genus ID as GroupId, and all other nodes take
                        // their own ID. Both are cast from long to int.
                        if (l == TaxonomyLevel.Species) node.GroupId = (int)t.GetTaxoID(levels[i - 1]);
                        else node.GroupId = (int)t.GetTaxoID(l);
                        parent.ChildList.Add(node);
                        grupoList[i].Add(t.GetTaxoID(l), node);
                    }
                }
            }
            return root;
        }
        /// <summary>
        /// Wraps the single tree from ToCluster in a one-item root list, converts it with
        /// ClusterNode.ToJSONDataSetCollection, tags the collection with a taxonomy style and a
        /// default graph name, and returns the JSON text.
        /// </summary>
        public static string ToMRGrapherFileFormat(List<Taxonomia> listaTaxo)
        {
            List<ClusterNode<Taxonomia>> ClusterRootNodes = new List<ClusterNode<Taxonomia>>();
            ClusterRootNodes.Add(ToCluster(listaTaxo));
            JSONDataSetNode jsonNode = new JSONDataSetNode();
            jsonNode.nodeName = "Taxonomy data for selected species";
            jsonNode.nodeDescrip = "Taxonomy data for selected species";
            jsonNode.datasetCollection = ClusterNode<Taxonomia>.ToJSONDataSetCollection(ClusterRootNodes);
            jsonNode.datasetCollection.AddAttribute("style", "taxonomy");
            jsonNode.datasetCollection.AddAttribute("default_graph", "Curved lines Tree");
            return jsonNode.ToJSON();
        }
    }
    /// <summary>
    /// Adapter that lets List.Sort and similar APIs use the name ordering of CompararNombres.
    /// </summary>
    public class TaxonomiaICompararNombres : IComparer<Taxonomia>
    {
        int IComparer<Taxonomia>.Compare(Taxonomia a, Taxonomia b)
        {
            return Taxonomia.CompararNombres(a, b);
        }
    }
    /// <summary>
    /// A Taxonomia whose equality depends only on the five IDs, which makes it usable as a
    /// dictionary or set key when records are grouped at a level.
    /// </summary>
    public class TaxonomyGroup : Taxonomia
    {
        /// <summary>
        /// Names are ignored, so two groups with the same IDs but differently spelled names are
        /// equal. Any object that is not a TaxonomyGroup, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj1)
        {
            if (!(obj1 is TaxonomyGroup)) return false;
            if (obj1 == null) return false;
            TaxonomyGroup g1 = (TaxonomyGroup)obj1;
            if (ClaseID != g1.ClaseID) return false;
            if (OrdenID != g1.OrdenID) return false;
            if (FamiliaID != g1.FamiliaID) return false;
            if (GeneroID != g1.GeneroID) return false;
            if (EspecieID != g1.EspecieID) return false;
            return true;
        }
        /// <summary>
        /// Joins the decimal digits of each positive ID in level order and keeps at most the first
        /// nine digits, so int.Parse cannot overflow. Example: IDs 12 and 345 with the rest at -1
        /// give "12345", which is 12345; IDs 1234, 5678 and 91011 give "123456789". When no ID is
        /// positive the hash is -1. Equal groups have equal IDs and so equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            string a = "";
            if (ClaseID > 0)
            {
                a += ClaseID.ToString();
            }
            if (OrdenID > 0)
            {
                a += OrdenID.ToString();
            }
            if (FamiliaID > 0)
            {
                a += FamiliaID.ToString();
            }
            if (GeneroID > 0)
            {
                a += GeneroID.ToString();
            }
            if (EspecieID > 0)
            {
                a += EspecieID.ToString();
            }
            if (a.Length > 9) a = a.Substring(0, 9);
            else if (string.IsNullOrWhiteSpace(a))
            {
                a = "-1";
            }
            return int.Parse(a);
        }

        /// <summary>
        /// Copies each level whose enum value is at most grouplevel, which relies on the enum
        /// ordering from Class to Species. Example: Family copies class, order and family; genus
        /// and species keep ID -1 and empty names, so all records of one family map to equal
        /// groups.
        /// </summary>
        public static TaxonomyGroup TaxonomiaToTaxoGroup(Taxonomia t, TaxonomyLevel grouplevel)
        {
            TaxonomyGroup tg = new TaxonomyGroup();
            if (grouplevel >= TaxonomyLevel.Class)
            {
                tg.ClaseID = t.ClaseID;
                tg.Clase = t.Clase;
            }
            if (grouplevel >= TaxonomyLevel.Order)
            {
                tg.OrdenID = t.OrdenID;
                tg.Orden = t.Orden;
            }
            if (grouplevel >= TaxonomyLevel.Family)
            {
                tg.FamiliaID = t.FamiliaID;
                tg.Familia = t.Familia;
            }
            if (grouplevel >= TaxonomyLevel.Genus)
            {
                tg.GeneroID = t.GeneroID;
                tg.Genero = t.Genero;
            }
            if (grouplevel >= TaxonomyLevel.Species)
            {
                tg.EspecieID = t.EspecieID;
                tg.Especie = t.Especie;
            }
            return tg;
        }
        /// <summary>
        /// Any value other than the first four levels, Species included, returns the species name.
        /// </summary>
        public static string GetTaxoGroupName(TaxonomyGroup t, TaxonomyLevel grouplevel)
        {
            switch (grouplevel)
            {
                case TaxonomyLevel.Class:
                    return t.Clase;
                case TaxonomyLevel.Order:
                    return t.Orden;
                case TaxonomyLevel.Family:
                    return t.Familia;
                case TaxonomyLevel.Genus:
                    return t.Genero;
                default:
                    return t.Especie;
            }
        }
        public string GetGroupName(TaxonomyLevel grouplevel)
        {
            return GetTaxoGroupName(this,grouplevel);
        }
        /// <summary>
        /// Unlike GetTaxoLevel, this scans upward from species, so it returns the deepest level
        /// with a non-negative ID even if a level above it is unset. When all IDs are negative it
        /// returns "".
        /// </summary>
        public string GetLowerGroupName()
        {
            if (EspecieID >= 0) return Especie;
            if (GeneroID >= 0) return Genero;
            if (FamiliaID >= 0) return Familia;
            if (OrdenID >= 0) return Orden;
            if (ClaseID >= 0) return Clase;
            return "";
        }
        /// <summary>
        /// Returns English labels; an unlisted value yields "".
        /// </summary>
        public static string TaxonomyLevelToString(TaxonomyLevel t)
        {
            switch (t)
            {
                case TaxonomyLevel.Class:
                    return "Class";
                case TaxonomyLevel.Order:
                    return "Order";
                case TaxonomyLevel.Family:
                    return "Family";
                case TaxonomyLevel.Genus:
                    return "Genus";
                case TaxonomyLevel.Species:
                    return "Species";
                default:
                    return "";
            }
        }
    }
    /// <summary>
    /// Settings for deciding endemism by area. Only MaximumAreaPercent is recomputed here; the
    /// other values stay as assigned.
    /// </summary>
    public class EndemicCriteria
    {
        public EndemicCriteriaStyle EndemicCriterion = EndemicCriteriaStyle.AbsoluteAOO;
        public int MaxWidth = 1111;
        public int MaxHeight = 1113;
        public double MaximumAbsoluteAOO = 1000000;
        public double MaximumAbsoluteEOO = 1000000;
        public double MaximumAreaPercent = 0;
        public double SpeciesPercentLowerAOO = 0.25;
        public double SpeciesPercentLowerRectangularEOO = 0.25;
        public double SpeciesPercentLowerEOO = 0.25;
        public Taxonomia Filtro;
        /// <summary>
        /// Only the two percentage-based styles recompute MaximumAreaPercent, passing the matching
        /// species fraction and Filtro (null unless set) to the database. Every other style,
        /// including the default AbsoluteAOO, leaves the current value unchanged.
        /// </summary>
        public void UpdateEndemicCriteria(ModestRDB database)
        {
            switch (EndemicCriterion)
            {
                case EndemicCriteriaStyle.LowerAOOPercent:
                    MaximumAreaPercent = database.GetMaxAreaForSpeciesPercent(SpeciesPercentLowerAOO, Filtro);
                    break;
                case EndemicCriteriaStyle.LowerEOOAreaPercent:
                    MaximumAreaPercent = database.GetMaxEOOAreaForSpeciesPercent(SpeciesPercentLowerEOO, Filtro);
                    break;
            }
        }
    }

}
