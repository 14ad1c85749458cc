/*
 * Reads a taxonomy held in an SQLite file with the tables taxonomic_units and taxon_unit_types: it
 * looks up taxon ids (tsn), names and rank names with single queries, and walks the parent/child
 * tree up and down. The tree walks (GetNextLevel, ParentTaxon, GetKingdoms, GetNextITISLevel)
 * share one cached DataView, ITISFullTaxo. LoadAll fills it on first use, and each walk sets its
 * own sort before it searches. Rank strings are mapped onto ITISRankLevel, whose numbers run from
 * Kingdom (0) downwards, and every comparison with the five TaxonomyLevel values (Class, Order,
 * Family, Genus, Species) relies on that numeric order. The single lookups each open and close
 * their own connection, while OpenTrans and CloseTrans hand a connection with an open transaction
 * to the caller and take it back.
 */
using TorleNo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;

namespace ModestRLib.ITIS
{
    public class ITISDBAccess
    {
        public const int DATABASEVERSION = 1;
        private const string TaxonomyMainTable = "taxonomic_units";
        private const string TaxonUnitTypes = "taxon_unit_types";

        /// <summary>
        /// Values order ranks from most general (Kingdom = 0) to most specific, so a smaller number
        /// means a higher rank; RankIsUpperThan and RankIsLowerThan compare these numbers directly.
        /// Unspecified = 40 sorts below every real rank, so a rank name that cannot be recognised
        /// counts as lower than any level.
        /// </summary>
        public enum ITISRankLevel
        {
            Kingdom = 0,
            Subkingdom = 1,
            Infrakingdom = 2,
            Superdivision = 3,
            Division = 4,
            Subdivision = 5,
            Parvdivision = 6,
            Infradivision = 7,
            Superphylum = 8,
            Phylum = 9,
            Subphylum = 10,
            Infraphylum = 11,
            Parvphylum = 12,
            Superclass = 13,
            Class = 14,
            Subclass = 15,
            Infraclass = 16,
            Superorder = 17,
            Order = 18,
            Suborder = 19,
            Infraorder = 20,
            Superfamily = 21,
            Family = 22,
            Subfamily = 23,
            Tribe = 24,
            Subtribe = 25,
            Genus = 26,
            Subgenus = 27,
            Section = 28,
            Subsection = 29,
            Species = 30,
            Subspecies = 31,
            Variety = 32,
            Subvariety = 33,
            Form = 34,
            Subform = 35,
            Race = 36,
            Stirp = 37,
            Morph = 38,
            Aberration = 39,
            Unspecified = 40
        };

        private string DBFileName = "";
        /// <summary>
        /// When true, LoadAll keeps only rows whose credibility_rtng is "TWG standards met"; the
        /// default is true.
        /// </summary>
        private bool taxonomic_credibility_rating_TWG_Required = true;


        /// <summary>
        /// The file is checked at once with throwexcep set, so building an instance over a file
        /// that is missing the main table, or that cannot be opened, throws here rather than on a
        /// later query.
        /// </summary>
        public ITISDBAccess(string DBFileName)
        {
            this.DBFileName = DBFileName;

            CheckIsITISDB(DBFileName, true);
        }

        // retrieve and cache the actire classification database
        private DataView ITISFullTaxo = null;

        /// <summary>
        /// Returns true when sqlite_master lists a table named taxonomic_units. With throwexcep
        /// false, any failure (the file can't be opened, the query fails, or the table is absent)
        /// yields false. With it true, an absent table throws ITISDBAccessException and other
        /// errors are rethrown.
        /// </summary>
        public static bool CheckIsITISDB(string DBFileName, bool throwexcep)
        {
            SQLiteConnection conexion = null;
            try
            {
                conexion = new SQLiteConnection(CadenaConexionITISDB(DBFileName));
                conexion.Open();
                string sql = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='" + TaxonomyMainTable + "'";
                long cont = (long)ADOHelper.ExecuteScalar(conexion, sql);
                // When the count is 0 and throwexcep is false, execution falls through to return
                // cont > 0, which is false.
                if (cont == 0)
                    if (throwexcep)
                        throw new ITISDBAccessException("Selected file seems not to be a valid ITIS taxonomy database in SQLITE format");
                return (cont > 0);
            }
            catch
            {
                if(throwexcep)
                    throw;
            }
            finally
            {
                // Errors while closing are swallowed so they cannot replace the returned value or
                // the exception already in flight.
                try { if (conexion != null) ModestRDBBaseClass.SafeCloseConection(conexion); }
                catch {}
            }

            return false;
        }

        /// <summary>
        /// Setting a different value drops the cached view, so the next tree walk reloads it with
        /// or without the credibility filter; setting the same value keeps the cache.
        /// </summary>
        public bool RequireTWGStandardsCredibilityRating
        {
            get { return taxonomic_credibility_rating_TWG_Required; }
            set
            {
                if (taxonomic_credibility_rating_TWG_Required != value)
                {
                    taxonomic_credibility_rating_TWG_Required = value;
                    ITISFullTaxo = null; // must load again on next access
                }
            }
        }

        /// <summary>
        /// Builds a System.Data.SQLite connection string for the given file, with no password
        /// entry.
        /// </summary>
        public static string CadenaConexionITISDB(string dbfile)
        {
            return string.Format("data source={0}; Version=3; Cache Size=30000;",
                                 dbfile); // no password 
        }

        public string GetDBFileName()
        {
            return DBFileName;
        }

        public string CadenaConexionITISDB()
        {
            return CadenaConexionITISDB(this.DBFileName);
        }


        /// <summary>
        /// Returns a new connection that is not yet open; the caller opens it and must close it.
        /// </summary>
        public SQLiteConnection ConexionITISDB()
        {
            return new SQLiteConnection(CadenaConexionITISDB());
        }


        /// <summary>
        /// Opens a connection and begins a transaction on it. If BEGIN fails, the connection is
        /// closed before the exception is rethrown; on success, the caller owns the open connection
        /// and must hand it to CloseTrans.
        /// </summary>
        public SQLiteConnection OpenTrans()
        {
            SQLiteConnection conexionModestRTransaction = ConexionITISDB();
            conexionModestRTransaction.Open();

            //Transacciones
            string txsql = "BEGIN transaction";
            try
            {
                using (SQLiteCommand uncomandotx = new SQLiteCommand(txsql, conexionModestRTransaction))
                    uncomandotx.ExecuteNonQuery();
            }
            catch
            {
                ModestRDBBaseClass.SafeCloseConection(conexionModestRTransaction);
                throw;
            }

            return conexionModestRTransaction;
        }


        /// <summary>
        /// Commits when commit is true, otherwise rolls back. If that command throws, a rollback is
        /// attempted and false is returned; if that rollback throws too, the exception propagates.
        /// In every case the finally block disposes the last command and closes the connection.
        /// </summary>
        public bool CloseTrans(SQLiteConnection conexionModestRTransaction, bool commit)
        {
            string txsql = "COMMIT transaction";
            SQLiteCommand uncomandotx = null;
            bool returnvalue = true;
            if (!commit)
                txsql = "ROLLBACK transaction";
            try
            {
                try
                {
                    uncomandotx = new SQLiteCommand(txsql, conexionModestRTransaction);
                    uncomandotx.ExecuteNonQuery();
                }
                catch
                {
                    // The failed command is disposed here because the variable is then reused for
                    // the rollback, and the finally block only disposes whichever command it holds
                    // last.
                    if (uncomandotx != null) uncomandotx.Dispose();
                    txsql = "ROLLBACK transaction";
                    uncomandotx = new SQLiteCommand(txsql, conexionModestRTransaction);
                    uncomandotx.ExecuteNonQuery();
                    returnvalue = false;
                }
            }
            finally
            {
                if (uncomandotx != null) uncomandotx.Dispose();
                ModestRDBBaseClass.SafeCloseConection(conexionModestRTransaction);
            }
            return returnvalue;
        }

        /// <summary>
        /// Returns the tsn of the row whose complete_name equals the name after
        /// Taxonomia.SetFirstUpper has been applied. With no matching row, ExecuteScalar gives null
        /// and ToString throws; that, like any other failure, returns -1 unless throwonerror is
        /// set. If several rows share the name, ExecuteScalar returns the first one.
        /// </summary>
        public long TaxonID(string taxonName, bool throwonerror=false)
        {
            SQLiteConnection conexion = ConexionITISDB();
            conexion.Open();
            try
            {
                taxonName = Taxonomia.SetFirstUpper(taxonName);
                string sql = "select tsn from " + TaxonomyMainTable + " where complete_name= @taxonName";
                long identificador;
                using (SQLiteCommand comando = new SQLiteCommand(sql, conexion))
                {
                    comando.Parameters.AddWithValue("@taxonName", taxonName);
                    identificador = long.Parse(comando.ExecuteScalar().ToString());
                }
                return identificador;
            }
            catch 
            {
                if(throwonerror)
                    throw;

                return -1;
            }
            finally
            {
                ModestRDBBaseClass.SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Returns complete_name for the tsn; a missing row (null scalar) or any other failure
        /// returns null unless throwonerror is set.
        /// </summary>
        public string TaxonName(long tsnid, bool throwonerror = false)
        {
            SQLiteConnection conexion = ConexionITISDB();
            conexion.Open();
            try
            {
                string identificador = "";
                string sql = "select complete_name from " + TaxonomyMainTable + " where tsn= " + tsnid.ToString();
                identificador = ADOHelper.ExecuteScalar(conexion, sql).ToString();
                return identificador;
            }
            catch
            {
                if (throwonerror)
                    throw;

                return null;
            }
            finally
            {
                ModestRDBBaseClass.SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Rank rows in taxon_unit_types are matched on the pair kingdom_id and rank_id, so the
        /// join needs both columns. The name is normalised as in TaxonID, and failure or no match
        /// gives null unless throwonerror is set.
        /// </summary>
        public string TaxonRankName(string taxonName, bool throwonerror = false)
        {
            SQLiteConnection conexion = ConexionITISDB();
            conexion.Open();
            try
            {
                taxonName = Taxonomia.SetFirstUpper(taxonName);
                string sql = "select B.rank_name from "+ TaxonomyMainTable + " A , "+TaxonUnitTypes+" B  where complete_name= @taxonName" 
                    + " AND A.kingdom_id=B.kingdom_id AND A.rank_id=B.rank_id";
                string rankname;
                using (SQLiteCommand comando = new SQLiteCommand(sql, conexion))
                {
                    comando.Parameters.AddWithValue("@taxonName", taxonName);
                    rankname = comando.ExecuteScalar().ToString();
                }
                return rankname;
            }
            catch
            {
                if (throwonerror)
                    throw;

                return null;
            }
            finally
            {
                ModestRDBBaseClass.SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Same rank lookup keyed by tsn. ParentTaxonID calls it at each step, and each call opens
        /// a connection of its own.
        /// </summary>
        public string TaxonRankName(long tsnId, bool throwonerror = false)
        {
            SQLiteConnection conexion = ConexionITISDB();
            conexion.Open();
            try
            {
                string sql = "select B.rank_name from " + TaxonomyMainTable + " A , " + TaxonUnitTypes
                    + " B  where tsn=" + tsnId.ToString() + " AND A.kingdom_id=B.kingdom_id AND A.rank_id=B.rank_id";
                string rankname = ADOHelper.ExecuteScalar(conexion, sql).ToString();
                return rankname;
            }
            catch
            {
                if (throwonerror)
                    throw;

                return null;
            }
            finally
            {
                ModestRDBBaseClass.SafeCloseConection(conexion);
            }
        }

        /// <summary>
        /// Case-insensitive match of only the five levels class, order, family, genus and species.
        /// Any other rank returns false with level left as Class, and a null rankName throws on
        /// ToLower.
        /// </summary>
        public static bool TryParseTaxonRank(string rankName, out TaxonomyLevel level)
        {
            level = TaxonomyLevel.Class;
            switch(rankName.ToLower())
            {
                case "class":
                    level = TaxonomyLevel.Class;
                    return true;
                case "order":
                    level = TaxonomyLevel.Order;
                    return true;
                case "family":
                    level = TaxonomyLevel.Family;
                    return true;
                case "genus":
                    level = TaxonomyLevel.Genus;
                    return true;
                case "species":
                    level = TaxonomyLevel.Species;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The name is passed through Taxonomia.SetFirstUpper before matching. Any name not listed
        /// maps to Unspecified, the same as "Unspecified" itself, and so sorts below every real
        /// rank.
        /// </summary>
        public static ITISRankLevel TaxonRankToITISRankLevel(string rankName)
        {
            switch(Taxonomia.SetFirstUpper(rankName))
            {
                case "Kingdom":
                    return ITISRankLevel.Kingdom;
                case "Subkingdom":
                    return ITISRankLevel.Subkingdom;
                case "Phylum":
                    return ITISRankLevel.Phylum;
                case "Subphylum":
                    return ITISRankLevel.Subphylum;
                case "Superclass":
                    return ITISRankLevel.Superclass;
                case "Class":
                    return ITISRankLevel.Class;
                case "Subclass":
                    return ITISRankLevel.Subclass;
                case "Infraclass":
                    return ITISRankLevel.Infraclass;
                case "Superorder":
                    return ITISRankLevel.Superorder;
                case "Order":
                    return ITISRankLevel.Order;
                case "Suborder":
                    return ITISRankLevel.Suborder;
                case "Infraorder":
                    return ITISRankLevel.Infraorder;
                case "Superfamily":
                    return ITISRankLevel.Superfamily;
                case "Family":
                    return ITISRankLevel.Family;
                case "Subfamily":
                    return ITISRankLevel.Subfamily;
                case "Tribe":
                    return ITISRankLevel.Tribe;
                case "Subtribe":
                    return ITISRankLevel.Subtribe;
                case "Genus":
                    return ITISRankLevel.Genus;
                case "Subgenus":
                    return ITISRankLevel.Subgenus;
                case "Species":
                    return ITISRankLevel.Species;
                case "Subspecies":
                    return ITISRankLevel.Subspecies;
                case "Infrakingdom":
                    return ITISRankLevel.Infrakingdom;
                case "Infraphylum":
                    return ITISRankLevel.Infraphylum;
                case "Parvphylum":
                    return ITISRankLevel.Parvphylum;
                case "Variety":
                    return ITISRankLevel.Variety;
                case "Superdivision":
                    return ITISRankLevel.Superdivision;
                case "Division":
                    return ITISRankLevel.Division;
                case "Subdivision":
                    return ITISRankLevel.Subdivision;
                case "Infradivision":
                    return ITISRankLevel.Infradivision;
                case "Section":
                    return ITISRankLevel.Section;
                case "Subsection":
                    return ITISRankLevel.Subsection;
                case "Subvariety":
                    return ITISRankLevel.Subvariety;
                case "Form":
                    return ITISRankLevel.Form;
                case "Subform":
                    return ITISRankLevel.Subform;
                case "Superphylum":
                    return ITISRankLevel.Superphylum;
                case "Race":
                    return ITISRankLevel.Race;
                case "Stirp":
                    return ITISRankLevel.Stirp;
                case "Morph":
                    return ITISRankLevel.Morph;
                case "Aberration":
                    return ITISRankLevel.Aberration;
                case "Unspecified":
                    return ITISRankLevel.Unspecified;
                case "Parvdivision":
                    return ITISRankLevel.Parvdivision;
                default:
                    return ITISRankLevel.Unspecified;
            }
        }

        /// <summary>
        /// True when the rank is more general than the level, that is, when its enum value is
        /// smaller. For example, "Subclass" (15) against Order (18) gives true. Levels other than
        /// the five listed return false.
        /// </summary>
        public static bool RankIsUpperThan(string rankName, TaxonomyLevel level)
        {
            ITISRankLevel rank = TaxonRankToITISRankLevel(rankName);
            switch(level)
            {
                case TaxonomyLevel.Class:
                    return rank < ITISRankLevel.Class;
                case TaxonomyLevel.Order:
                    return rank < ITISRankLevel.Order;
                case TaxonomyLevel.Family:
                    return rank < ITISRankLevel.Family;
                case TaxonomyLevel.Genus:
                    return rank < ITISRankLevel.Genus;
                case TaxonomyLevel.Species:
                    return rank < ITISRankLevel.Species;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the rank is more specific than the level. For example, "Subfamily" (23)
        /// against Family (22) gives true. Unrecognised names become Unspecified (40) and so are
        /// lower than every level.
        /// </summary>
        public static bool RankIsLowerThan(string rankName, TaxonomyLevel level)
        {
            ITISRankLevel rank = TaxonRankToITISRankLevel(rankName);
            switch (level)
            {
                case TaxonomyLevel.Class:
                    return rank > ITISRankLevel.Class;
                case TaxonomyLevel.Order:
                    return rank > ITISRankLevel.Order;
                case TaxonomyLevel.Family:
                    return rank > ITISRankLevel.Family;
                case TaxonomyLevel.Genus:
                    return rank > ITISRankLevel.Genus;
                case TaxonomyLevel.Species:
                    return rank > ITISRankLevel.Species;
                default:
                    return false;
            }
        }

        public static bool RankIsEqualTo(string rankName, TaxonomyLevel level)
        {
            ITISRankLevel rank = TaxonRankToITISRankLevel(rankName);
            switch (level)
            {
                case TaxonomyLevel.Class:
                    return rank == ITISRankLevel.Class;
                case TaxonomyLevel.Order:
                    return rank == ITISRankLevel.Order;
                case TaxonomyLevel.Family:
                    return rank == ITISRankLevel.Family;
                case TaxonomyLevel.Genus:
                    return rank == ITISRankLevel.Genus;
                case TaxonomyLevel.Species:
                    return rank == ITISRankLevel.Species;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only for the five ranks that have a TaxonomyLevel counterpart.
        /// </summary>
        public static bool IsEquivalentToModestRRank(ITISRankLevel level)
        {
            switch (level)
            {
                case ITISRankLevel.Class:
                case ITISRankLevel.Order:
                case ITISRankLevel.Family:
                case ITISRankLevel.Genus:
                case ITISRankLevel.Species:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Find a list of the next lower "defining" taxonomy levels (defining Class or defining Species).
        /// </summary>
        public List<ITISTaxonRecord> GetNextLevel(long tsn_id, TaxonomyLevel tsn_level)
        {
            if (ITISFullTaxo == null)
                LoadAll();

            // Species is the last level, so it has no next level to look for.
            if (tsn_level == TaxonomyLevel.Species)
                return null;

            List<ITISTaxonRecord> records = new List<ITISTaxonRecord>();

            // FindRows searches on the view's sort key, and the shared view may have been left
            // sorted by another method, so the sort is set here on each call.
            ITISFullTaxo.Sort = "parent_tsn";
            DataRowView[] rows = ITISFullTaxo.FindRows(tsn_id);
            // A taxon with no cached children yields null rather than an empty list, so callers
            // must check for null.
            if (rows == null || rows.Length == 0)
                return null;
            else
            {
                // valid descendants at the mosesr desired levels
                TaxonomyLevel desiredrank = Taxonomia.GetNextLevel(tsn_level);

                foreach (DataRowView row in rows)
                {
                    long tsn = long.Parse(row["tsn"].ToString());
                    string rbrRankName00 = row["rbrRankName00"].ToString(); //"rank_name is many times truncated

                    // A child more general than the target (for example, a Subclass met while
                    // looking for Orders under a Class: Subclass 15 is less than Order 18) is not
                    // returned. Instead, the recursion searches its children with the same
                    // tsn_level, so its descendants at the target rank take its place. A child
                    // below the target rank (for example, a Family directly under a Class) is
                    // dropped.
                    if (RankIsUpperThan(rbrRankName00, desiredrank)) // raros subgeneros, subclases, reinos que contienen las Class u Order o lo que toque deseado pero que no son Class o Order
                    {                                               // y cuyas descendientes deben añadirse en vez de ellos
                        List<ITISTaxonRecord> subitems = GetNextLevel(tsn, tsn_level);
                        if (subitems != null)
                            records.AddRange(subitems);
                    }
                    else if (RankIsEqualTo(rbrRankName00, desiredrank))
                    {
                        ITISTaxonRecord record = new ITISTaxonRecord();
                        record.ITIS_Tsn = tsn;
                        record.ITIS_ParentTsn = long.Parse(row["parent_tsn"].ToString());
                        record.Name = row["complete_name"].ToString();
                        // Only RankLevel is filled here; ITISRankLevel and RankName stay at their
                        // defaults, unlike the records built by the other walks.
                        record.RankLevel = desiredrank;
                        records.Add(record);
                    }
                    // otherwise the rank is lower than desired rank, so do not include it
                }
                return records;
            }
        }

        /// <summary>
        /// Devuelve identificadores hasta nivel de pez, razas, subespecies o variedades también
        /// </summary>
        public Taxonomia GetUpperLevels(long tsn, TaxonomyLevel currentlevel)
        {
            // Names the starting level, then climbs with ParentTaxonID one target level at a time.
            // For example, starting at Species it looks up the Genus, then the Family, the Order
            // and the Class.
            Taxonomia result = new Taxonomia();

            result.SetTaxoName(currentlevel, TaxonName(tsn));
            if (currentlevel == TaxonomyLevel.Class)
                return result;

            long parenttsn = tsn;
            do
            {
                // ParentTaxonID has no catch, so a failed parent lookup propagates out of this
                // method.
                parenttsn = ParentTaxonID(parenttsn, currentlevel);
                currentlevel = Taxonomia.GetUpperLevel(currentlevel);

                // On -1 the level has already been advanced but gets no name, and the loop ends,
                // so that level and every level above it stay unset in the result.
                if (parenttsn >= 0)
                {
                    result.SetTaxoName(currentlevel, TaxonName(parenttsn));
                }
            }
            while (parenttsn >= 0 && currentlevel != 0);
            return result;
        }

        /// <summary>
        /// Devuelve identificadores hasta nivel de pez, razas, subespecies o variedades también
        /// </summary>
        public List<ITISTaxonRecord> GetUpperLevels(ITISTaxonRecord taxo)
        {
            // Follows ITIS_ParentTsn through the cached view until a parent id is not found among
            // the loaded rows; such a parent may have been left out by the name_usage or
            // credibility filters. The starting taxon is not included.
            List<ITISTaxonRecord> results = new List<ITISTaxonRecord>();

            ITISTaxonRecord parent = null;
            do
            {
                parent= ParentTaxon(taxo);
                if(parent!=null)
                {
                    taxo = parent; // seek upwards for the next one
                    // Each new ancestor is more general than the one before, so inserting at the
                    // front leaves the list ordered from the most general ancestor down to the
                    // direct parent.
                    results.Insert(0, parent);// add at beginning to keep order from top to bottom
                }
            }
            while (parent != null);

            return results;
        }

        /// <summary>
        /// Devuelve identificador taxonomico del padre de la clase del taxon de identificador tsn
        /// </summary>
        public long ParentTaxonID(long tsn, TaxonomyLevel currentlevel)
        {
            // Climbs parent_tsn one row at a time with SQL and skips ancestors ranked below the
            // next level up. For example, from a Species with Genus (26) as target, a Subgenus
            // parent (27) is skipped and the climb stops at the Genus. If the first ancestor that
            // is not lower is more general than the target, that lineage has no such rank and -1
            // is returned.
            SQLiteConnection conexion = ConexionITISDB();
            conexion.Open();
            TaxonomyLevel nextlevel = Taxonomia.GetUpperLevel(currentlevel);
            try
            {
                long identificador = tsn;
                string rankname = "";
                do
                {
                    string sql = "select parent_tsn from " + TaxonomyMainTable + " where tsn=" + identificador.ToString();
                    // A null parent_tsn makes long.Parse throw; there is no catch, so only the
                    // finally runs and the connection is closed.
                    identificador = long.Parse(ADOHelper.ExecuteScalar(conexion, sql).ToString());
                    rankname = TaxonRankName(identificador);
                }
                while (RankIsLowerThan(rankname, nextlevel));
                
                if (RankIsUpperThan(rankname, nextlevel))
                {
                    // normally taxa classified in species level does not have common names caught from itis by cmn4sp
                    return -1L;
                }

                return identificador;
            }
            finally
            {
                ModestRDBBaseClass.SafeCloseConection(conexion);
            }
        }

        public ITISTaxonRecord ParentTaxon(ITISTaxonRecord taxon)
        {
            if (ITISFullTaxo == null)
                LoadAll();

            // Find searches on the sort key, so the view is sorted by tsn before the parent's id
            // is looked up; Find returns -1 when the id is absent.
            ITISFullTaxo.Sort = "tsn";
            int row = ITISFullTaxo.Find(taxon.ITIS_ParentTsn);
            if (row == -1)
                return null;

            DataRowView record = ITISFullTaxo[row];
            long tsn = long.Parse(record["tsn"].ToString());
            string rbrRankName00 = record["rbrRankName00"].ToString(); //"rank_name is many times truncated

            ITISTaxonRecord answer = new ITISTaxonRecord();
            answer.ITIS_Tsn = tsn;
            answer.ITIS_ParentTsn = long.Parse(record["parent_tsn"].ToString());
            answer.Name = record["complete_name"].ToString();
            // This walk fills ITISRankLevel and RankName from the rank name, but not RankLevel.
            answer.ITISRankLevel = ITISDBAccess.TaxonRankToITISRankLevel(rbrRankName00);
            answer.RankName = rbrRankName00;
            return answer;
        }

        public List<ITISTaxonRecord> GetKingdoms( )
        {
            if (ITISFullTaxo == null) LoadAll();
            List<ITISTaxonRecord> records = new List<ITISTaxonRecord>();
            // Only rows whose rank name matches "Kingdom" as the DataView compares it are
            // returned; if none match, the result is null.
            ITISFullTaxo.Sort = "rbrRankName00";
            DataRowView[] rows = ITISFullTaxo.FindRows("Kingdom");
            if (rows == null || rows.Length == 0)
                return null;
            else
            {
                foreach (DataRowView row in rows)
                {
                    long tsn = long.Parse(row["tsn"].ToString());
                    string rbrRankName00 = row["rbrRankName00"].ToString(); //"rank_name is many times truncated
                    ITISTaxonRecord record = new ITISTaxonRecord();
                    record.ITIS_Tsn = tsn;
                    record.ITIS_ParentTsn = long.Parse(row["parent_tsn"].ToString());
                    record.Name = row["complete_name"].ToString();
                    record.ITISRankLevel = ITISRankLevel.Kingdom;
                    record.RankName = rbrRankName00;
                    records.Add(record);

                }
                return records;
            }
        }

        /// <summary>
        /// Returns every direct child whatever its rank, unlike GetNextLevel, which skips or
        /// descends through ranks; the result is null when there are no children.
        /// </summary>
        public List<ITISTaxonRecord> GetNextITISLevel(long tsn_id)
        {
            if (ITISFullTaxo == null)
                LoadAll();

            List<ITISTaxonRecord> records = new List<ITISTaxonRecord>();

            ITISFullTaxo.Sort = "parent_tsn";
            DataRowView[] rows = ITISFullTaxo.FindRows(tsn_id);
            if (rows == null || rows.Length == 0)
            {
                return null;
            }
            else
            {
                foreach(DataRowView row in rows)
                {
                    long tsn = long.Parse(row["tsn"].ToString());
                    string rbrRankName00 = row["rbrRankName00"].ToString(); //"rank_name is many times truncated
                    ITISTaxonRecord record = new ITISTaxonRecord();
                    record.ITIS_Tsn = tsn;
                    record.ITIS_ParentTsn = long.Parse(row["parent_tsn"].ToString());
                    record.Name = row["complete_name"].ToString();
                    record.ITISRankLevel = TaxonRankToITISRankLevel(rbrRankName00);
                    record.RankName = rbrRankName00;
                    records.Add(record);
                }
                return records;
            }
        }
        /// <summary>
        /// Loads the entire classification database into memory
        /// </summary>
        private void LoadAll()
        {
            List<ITISTaxonRecord> records = new List<ITISTaxonRecord>();
            SQLiteConnection conexion = ConexionITISDB();
            conexion.Open();
            try
            {
                DataSet datosResultado=new DataSet("ResultadoSQL");
                // Only rows whose name_usage is accepted or valid are loaded. The rank name is
                // given the alias rbrRankName00, which every tree walk reads by that column name.
                string query = "SELECT A.tsn AS tsn, A.parent_tsn AS parent_tsn, A.complete_name AS complete_name, B.rank_name AS rbrRankName00 "
                                + "FROM " + TaxonomyMainTable + " A , " + TaxonUnitTypes + " B  where A.kingdom_id=B.kingdom_id AND A.rank_id=B.rank_id"
                                + "  AND (A.name_usage=\"accepted\" OR A.name_usage=\"valid\")";
                if(taxonomic_credibility_rating_TWG_Required)
                {
                    query += " AND credibility_rtng=\"TWG standards met\"";
                }
                SQLiteCommand comando = new System.Data.SQLite.SQLiteCommand(query, conexion);
                SQLiteDataAdapter DatosDDBB = new System.Data.SQLite.SQLiteDataAdapter(comando);
                // Fill runs on a Task, but this thread polls Wait every second until it finishes,
                // so LoadAll still returns only once the data is loaded. A fault in Fill surfaces
                // from Wait as an AggregateException, and the cache then stays null.
                Task cargartabla = new Task(() => DatosDDBB.Fill(datosResultado, "Datos"));
                cargartabla.Start();
                while (!cargartabla.Wait(1000));

                // The view wraps the first table of the filled DataSet, and later calls change its
                // Sort in place.
                ITISFullTaxo = new DataView(datosResultado.Tables[0]);
            }
            finally
            {
                ModestRDBBaseClass.SafeCloseConection(conexion);
            }
        }
    }

    /// <summary>
    /// Thrown when a file lacks the main taxonomy table. The class has no access modifier, so it is
    /// internal, and code outside the assembly can only catch it as Exception.
    /// </summary>
    class ITISDBAccessException : Exception
    {
        public ITISDBAccessException(string msg)
            :base(msg)
        {

        }
    }
}
