/*
 * Computes summary statistics for a raster along with its counts of valid and null cells, and maps
 * country names to continent names to build a continent hierarchy in a selections database.
 * GetStatsSummaryRange reads the raster's values, passes them to the statistics calculator and
 * wraps the result with the two counts, and AusenciaVarStatsList holds one such summary per raster
 * key. The continent side starts from a static table of quoted country;continent lines, which
 * GetContinentFromCountry parses into a dictionary. AddContinentsToDB first makes sure a "World
 * Countries" root node exists and then adds each distinct continent beneath it, while
 * AddUnknownContinent adds a separate top-level "Others" node. Both database methods check GetKey
 * before inserting, so names it already finds are skipped.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using System.Linq;

using ModestRLib.Geometry;
using ModestRLib.Rasters;
using System.Data.SQLite;

namespace TorleNo
{
    /// <summary>
    /// Pairs each raster with its computed summary; keys are compared by the dictionary's default
    /// equality for IRaster2D, so two distinct raster objects get separate entries unless that type
    /// says they are equal.
    /// </summary>
    public class AusenciaVarStatsList : Dictionary<IRaster2D, StatsSummaryRange>
    {
        public AusenciaVarStatsList() : base() { }
    }
    /// <summary>
    /// Statistics record extended with the number of valid and null cells of the raster the values
    /// were read from.
    /// </summary>
    public class StatsSummaryRange : MathUtils.StatsSummaryRecord
    {
        /// <summary>
        /// Stored as double even though GetStatsSummaryRange fills it from an int count.
        /// </summary>
        public double NumValidValues;
        public double NumNullCells;

        /// <summary>
        /// Leaves both counts at 0; the copying constructor chains here through this() before it
        /// overwrites every field.
        /// </summary>
        public StatsSummaryRange()
            : base()
        { }

        /// <summary>
        /// Builds a summary from an already computed record, copying each statistic field by value
        /// and attaching the two cell counts passed in.
        /// </summary>
        public StatsSummaryRange(MathUtils.StatsSummaryRecord statsrecord, double numValidCells, double numNullCells)
            : this()
        {
            this.SumaValores = statsrecord.SumaValores;
            this.NumValores = statsrecord.NumValores;
            this.Media = statsrecord.Media;
            this.SumaCuadrados = statsrecord.SumaCuadrados;
            this.Minimo = statsrecord.Minimo;
            this.Maximo = statsrecord.Maximo;
            this.Rango = statsrecord.Rango;
            this.DesvEst = statsrecord.DesvEst;
            // ToArray gives this record its own quartile and percentile arrays, so later changes
            // to the source record's arrays do not show up here; a null array in the source would
            // make ToArray throw ArgumentNullException.
            this.Cuartiles = statsrecord.Cuartiles.ToArray();
            this.Percentiles = statsrecord.Percentiles.ToArray();
            // The int counts from GetStatsSummaryRange widen to double without loss here, so a
            // report of 80 valid cells is stored as 80.0.
            this.NumValidValues = numValidCells;
            this.NumNullCells = numNullCells;
        }

        /// <summary>
        /// Reads the whole raster once and returns a new summary; the counts reported by
        /// GetAllValues pass through unchanged, so a raster reported as 80 valid and 20 null cells
        /// yields NumValidValues 80 and NumNullCells 20.
        /// </summary>
        public static StatsSummaryRange GetStatsSummaryRange(IRaster2D varAmb)
        {
           int numValidCells;
            int numNullCells;
            // The two out counts are filled by this call and are never recomputed from the
            // returned list.
            List<double> valores = varAmb.GetAllValues(out numValidCells, out numNullCells, true);

            // The statistics depend only on the returned value list; the cell counts play no part
            // in computing them.
            var statsRec = MathUtils.EstadisticosCalc.Estadisticos(valores);

            return new StatsSummaryRange(statsRec, numValidCells, numNullCells);
        }
    }

    public class ClasifContinentes
    {
        /// <summary>
        /// Name of the top-level selection that AddUnknownContinent creates; this name is not among
        /// the continent values in Lista.
        /// </summary>
        public const string UNKNOWNCONTINENTNAME = "Others";

        /// <summary>
        /// Parses the whole table into a fresh dictionary on every call, so callers that look up
        /// many countries should keep the result rather than call this repeatedly.
        /// </summary>
        public static Dictionary<string, string> GetContinentFromCountry()
        {
            var continentFromCountry = new Dictionary<string, string>();
            foreach (var linea in Lista)
            {
                // Splits the line on ';' with '"' as the quote character; field 0 is the country
                // and field 1 is its continent.
                var data = CSVUtils.CSVToData(linea, ';', '\"');
                // Add throws ArgumentException on a repeated key, so each country string in Lista
                // must stay unique; alternate spellings such as "Vietnam" and "Viet Nam" are
                // separate keys, and lookups use the default case-sensitive comparison.
                continentFromCountry.Add(data[0], data[1]);
            }
            return continentFromCountry;
        }

        /// <summary>
        /// Takes a list of continent names, which may contain repeats (one per country), and makes
        /// sure each appears once under the root node.
        /// </summary>
        public static void AddContinentsToDB(List<string> ContinentFromCountry, ModestRSelectionsDB SelectionsDB)
        {
            // Repeats are removed first, so ["Europe", "Asia", "Europe"] becomes ["Europe",
            // "Asia"] and each name is checked only once.
            var allContinents = ContinentFromCountry.Distinct().ToList();
            long rootContinentsId = SelectionsDB.GetWorldContinentsRootNodeId();
            // A value of -1 means the root does not exist yet; it has to be created before any
            // continent can use its id as a parent.
            if (rootContinentsId == -1)
            {
                string errStr;
                // Inserts the root at the top level (parent -1); with throwOnError false a failed
                // insert is not raised here, and the message in errStr is not used.
                SelectionsDB.InsertSelection("World Countries", "World Countries", -1, null, null, null, false, ShowSubsPreview: true, UseDefaultPreview: true, throwOnError: false, finalName: out errStr);
                // The id is read back by name because InsertSelection, as called here, does not
                // return it.
                rootContinentsId = SelectionsDB.GetKey("World Countries");
            }
            foreach (var continent in allContinents)
            {
                // The lookup is scoped to the root's children, so a continent already present
                // under the root is skipped and repeated runs do not add a second node.
                if (SelectionsDB.GetKey(continent, rootContinentsId) < 0)
                {
                    string errStr;
                    // Adds the continent as a child of the root node; as with the root insert, any
                    // error text is ignored.
                    SelectionsDB.InsertSelection(continent, continent, rootContinentsId, null, null, null, true, ShowSubsPreview: true, UseDefaultPreview: true, throwOnError: false, finalName: out errStr);
                }
            }
        }

        /// <summary>
        /// Creates "Others" at the top level (parent -1), not under "World Countries", and only
        /// when GetKey without a parent does not already find that name.
        /// </summary>
        public static void AddUnknownContinent(ModestRSelectionsDB SelectionsDB)
        { 
                if (SelectionsDB.GetKey(UNKNOWNCONTINENTNAME) < 0)
                {
                    string errStr;
                    SelectionsDB.InsertSelection(UNKNOWNCONTINENTNAME, UNKNOWNCONTINENTNAME, -1, null, null, null, true, ShowSubsPreview: true, UseDefaultPreview: true, throwOnError: false, finalName: out errStr);
                }
        }

        /// <summary>
        /// Static source table for GetContinentFromCountry, one quoted "country";"continent" pair
        /// per entry; several places appear under more than one spelling, each mapped to the same
        /// continent, so differently spelled source names still resolve.
        /// </summary>
        static string[] Lista = new string[] {
"\"Afghanistan\";\"Asia\"",
"\"Åland\";\"Europe\"",
"\"Åland Islands\";\"Europe\"",
"\"Aland Islands\";\"Europe\"",
"\"Albania\";\"Europe\"",
"\"Algeria\";\"Africa\"",
"\"American Samoa\";\"Oceania\"",
"\"Andorra\";\"Europe\"",
"\"Angola\";\"Africa\"",
"\"Anguilla\";\"Central America\"",
"\"Antarctica\";\"Antarctica\"",
"\"Antigua and Barbuda\";\"Central America\"",
"\"Argentina\";\"South America\"",
"\"Armenia\";\"Asia\"",
"\"Aruba\";\"Central America\"",
"\"Australia\";\"Oceania\"",
"\"Austria\";\"Europe\"",
"\"Azerbaijan\";\"Asia\"",
"\"Bahamas\";\"Central America\"",
"\"Bahrain\";\"Asia\"",
"\"Bangladesh\";\"Asia\"",
"\"Barbados\";\"Central America\"",
"\"Belarus\";\"Europe\"",
"\"Belgium\";\"Europe\"",
"\"Belize\";\"Central America\"",
"\"Benin\";\"Africa\"",
"\"Bermuda\";\"North America\"",
"\"Bhutan\";\"Asia\"",
"\"Bolivia\";\"South America\"",
"\"Bonaire, Saint Eustatius and Saba\";\"Central America\"",
"\"Bosnia and Herzegovina\";\"Europe\"",
"\"Botswana\";\"Africa\"",
"\"Bouvet Island\";\"Antarctica\"",
"\"Brazil\";\"South America\"",
"\"British Indian Ocean Territory\";\"Asia\"",
"\"British Virgin Islands\";\"Central America\"",
"\"Brunei\";\"Asia\"",
"\"Bulgaria\";\"Europe\"",
"\"Burkina Faso\";\"Africa\"",
"\"Burundi\";\"Africa\"",
"\"Cambodia\";\"Asia\"",
"\"Cameroon\";\"Africa\"",
"\"Canada\";\"North America\"",
"\"Cape Verde\";\"Africa\"",
"\"Caspian Sea\";\"Europe\"",
"\"Cayman Islands\";\"Central America\"",
"\"Central African Republic\";\"Africa\"",
"\"Chad\";\"Africa\"",
"\"Chile\";\"South America\"",
"\"China\";\"Asia\"",
"\"Christmas Island\";\"Asia\"",
"\"Clipperton Island\";\"Central America\"",
"\"Cocos Islands\";\"Oceania\"",
"\"Colombia\";\"South America\"",
"\"Comoros\";\"Africa\"",
"\"Cook Islands\";\"Oceania\"",
"\"Costa Rica\";\"Central America\"",
"\"Côte d'Ivoire\";\"Africa\"",
"\"Croatia\";\"Europe\"",
"\"Cuba\";\"Central America\"",
"\"Curaçao\";\"Central America\"",
"\"Cyprus\";\"Europe\"",
"\"Czech Republic\";\"Europe\"",
"\"Democratic Republic of the Congo\";\"Africa\"",
"\"Denmark\";\"Europe\"",
"\"Djibouti\";\"Africa\"",
"\"Dominica\";\"Central America\"",
"\"Dominican Republic\";\"Central America\"",
"\"East Timor\";\"Asia\"",
"\"Ecuador\";\"South America\"",
"\"Egypt\";\"Africa\"",
"\"El Salvador\";\"Central America\"",
"\"Equatorial Guinea\";\"Africa\"",
"\"Eritrea\";\"Africa\"",
"\"Estonia\";\"Europe\"",
"\"Ethiopia\";\"Africa\"",
"\"Falkland Islands\";\"South America\"",
"\"Faroe Islands\";\"Europe\"",
"\"Fiji\";\"Oceania\"",
"\"Finland\";\"Europe\"",
"\"France\";\"Europe\"",
"\"French Guiana\";\"South America\"",
"\"French Polynesia\";\"Oceania\"",
"\"French Southern Territories\";\"South America\"",
"\"Gabon\";\"Africa\"",
"\"Gambia\";\"Africa\"",
"\"Georgia\";\"Asia\"",
"\"Germany\";\"Europe\"",
"\"Ghana\";\"Africa\"",
"\"Gibraltar\";\"Europe\"",
"\"Greece\";\"Europe\"",
"\"Greenland\";\"North America\"",
"\"Grenada\";\"Central America\"",
"\"Guadeloupe\";\"Central America\"",
"\"Guam\";\"Oceania\"",
"\"Guatemala\";\"Central America\"",
"\"Guernsey\";\"Europe\"",
"\"Guinea\";\"Africa\"",
"\"Guinea-Bissau\";\"Africa\"",
"\"Guyana\";\"South America\"",
"\"Haiti\";\"Central America\"",
"\"Heard Island and McDonald Islands\";\"Oceania\"",
"\"Honduras\";\"Central America\"",
"\"Hong Kong\";\"Asia\"",
"\"Hungary\";\"Europe\"",
"\"Iceland\";\"Europe\"",
"\"India\";\"Asia\"",
"\"Indonesia\";\"Asia\"",
"\"Iran\";\"Asia\"",
"\"Iraq\";\"Asia\"",
"\"Ireland\";\"Europe\"",
"\"Isle of Man\";\"Europe\"",
"\"Israel\";\"Asia\"",
"\"Italy\";\"Europe\"",
"\"Jamaica\";\"Central America\"",
"\"Japan\";\"Asia\"",
"\"Jersey\";\"Europe\"",
"\"Jordan\";\"Asia\"",
"\"Kazakhstan\";\"Asia\"",
"\"Kenya\";\"Africa\"",
"\"Kiribati\";\"Oceania\"",
"\"Kosovo\";\"Europe\"",
"\"Kuwait\";\"Asia\"",
"\"Kyrgyzstan\";\"Asia\"",
"\"Laos\";\"Asia\"",
"\"Latvia\";\"Europe\"",
"\"Lebanon\";\"Asia\"",
"\"Lesotho\";\"Africa\"",
"\"Liberia\";\"Africa\"",
"\"Libya\";\"Africa\"",
"\"Liechtenstein\";\"Europe\"",
"\"Lithuania\";\"Europe\"",
"\"Luxembourg\";\"Europe\"",
"\"Macao\";\"Asia\"",
"\"Macedonia\";\"Europe\"",
"\"Madagascar\";\"Africa\"",
"\"Malawi\";\"Africa\"",
"\"Malaysia\";\"Asia\"",
"\"Maldives\";\"Asia\"",
"\"Mali\";\"Africa\"",
"\"Malta\";\"Europe\"",
"\"Marshall Islands\";\"Oceania\"",
"\"Martinique\";\"Central America\"",
"\"Mauritania\";\"Africa\"",
"\"Mauritius\";\"Africa\"",
"\"Mayotte\";\"Africa\"",
"\"Mexico\";\"North America\"",
"\"Micronesia\";\"Oceania\"",
"\"Moldova\";\"Europe\"",
"\"Monaco\";\"Europe\"",
"\"Mongolia\";\"Asia\"",
"\"Montenegro\";\"Europe\"",
"\"Montserrat\";\"Central America\"",
"\"Morocco\";\"Africa\"",
"\"Mozambique\";\"Africa\"",
"\"Myanmar\";\"Asia\"",
"\"Namibia\";\"Africa\"",
"\"Nauru\";\"Oceania\"",
"\"Nepal\";\"Asia\"",
"\"Netherlands\";\"Europe\"",
"\"New Caledonia\";\"Oceania\"",
"\"New Zealand\";\"Oceania\"",
"\"Nicaragua\";\"Central America\"",
"\"Niger\";\"Africa\"",
"\"Nigeria\";\"Africa\"",
"\"Niue\";\"Oceania\"",
"\"Norfolk Island\";\"Oceania\"",
"\"North Korea\";\"Asia\"",
"\"Northern Mariana Islands\";\"Oceania\"",
"\"Norway\";\"Europe\"",
"\"Oman\";\"Asia\"",
"\"Pakistan\";\"Asia\"",
"\"Palau\";\"Oceania\"",
"\"Palestina\";\"Asia\"",
"\"Panama\";\"Central America\"",
"\"Papua New Guinea\";\"Oceania\"",
"\"Paraguay\";\"South America\"",
"\"Peru\";\"South America\"",
"\"Philippines\";\"Asia\"",
"\"Pitcairn Islands\";\"Oceania\"",
"\"Poland\";\"Europe\"",
"\"Portugal\";\"Europe\"",
"\"Puerto Rico\";\"Central America\"",
"\"Qatar\";\"Asia\"",
"\"Republic of Congo\";\"Africa\"",
"\"Reunion\";\"Africa\"",
"\"Romania\";\"Europe\"",
"\"Russia\";\"Europe\"",
"\"Rwanda\";\"Africa\"",
"\"Saint Helena\";\"Africa\"",
"\"Saint Kitts and Nevis\";\"Central America\"",
"\"Saint Lucia\";\"Central America\"",
"\"Saint Pierre and Miquelon\";\"North America\"",
"\"Saint Vincent and the Grenadines\";\"Central America\"",
"\"Saint-Barthélemy\";\"North America\"",
"\"Saint-Martin\";\"Central America\"",
"\"Saint Martin\";\"Central America\"",
"\"Samoa\";\"Oceania\"",
"\"San Marino\";\"Europe\"",
"\"Sao Tome and Principe\";\"Africa\"",
"\"Saudi Arabia\";\"Asia\"",
"\"Senegal\";\"Africa\"",
"\"Serbia\";\"Europe\"",
"\"Seychelles\";\"Africa\"",
"\"Sierra Leone\";\"Africa\"",
"\"Singapore\";\"Asia\"",
"\"Sint Maarten\";\"Central America\"",
"\"Slovakia\";\"Europe\"",
"\"Slovenia\";\"Europe\"",
"\"Solomon Islands\";\"Oceania\"",
"\"Somalia\";\"Africa\"",
"\"South Africa\";\"Africa\"",
"\"South Georgia and the South Sandwich Islands\";\"South America\"",
"\"South Korea\";\"Asia\"",
"\"South Sudan\";\"Africa\"",
"\"Spain\";\"Europe\"",
"\"Spratly islands\";\"Asia\"",
"\"Sri Lanka\";\"Asia\"",
"\"Sudan\";\"Africa\"",
"\"Suriname\";\"South America\"",
"\"Svalbard and Jan Mayen\";\"Europe\"",
"\"Swaziland\";\"Africa\"",
"\"Sweden\";\"Europe\"",
"\"Switzerland\";\"Europe\"",
"\"Syria\";\"Asia\"",
"\"Taiwan\";\"Asia\"",
"\"Tajikistan\";\"Asia\"",
"\"Tanzania\";\"Africa\"",
"\"Thailand\";\"Asia\"",
"\"Togo\";\"Africa\"",
"\"Tokelau\";\"Oceania\"",
"\"Tonga\";\"Oceania\"",
"\"Trinidad and Tobago\";\"South America\"",
"\"Tunisia\";\"Africa\"",
"\"Turkey\";\"Asia\"",
"\"Turkmenistan\";\"Asia\"",
"\"Turks and Caicos Islands\";\"Central America\"",
"\"Tuvalu\";\"Oceania\"",
"\"Uganda\";\"Africa\"",
"\"Ukraine\";\"Europe\"",
"\"United Arab Emirates\";\"Asia\"",
"\"United Kingdom\";\"Europe\"",
"\"United States\";\"North America\"",
"\"United States Minor Outlying Islands\";\"North America\"",
"\"Uruguay\";\"South America\"",
"\"Uzbekistan\";\"Asia\"",
"\"Vanuatu\";\"Oceania\"",
"\"Vatican City\";\"Europe\"",
"\"Venezuela\";\"South America\"",
"\"Vietnam\";\"Asia\"",
"\"Virgin Islands, U.S.\";\"Central America\"",
"\"Wallis and Futuna\";\"Oceania\"",
"\"Western Sahara\";\"Africa\"",
"\"Yemen\";\"Asia\"",
"\"Zambia\";\"Africa\"",
"\"Zimbabwe\";\"Africa\"",
"\"Congo, The Democratic Republic of the\";\"Africa\"",
"\"Congo\";\"Africa\"",
"\"Bonaire, Sint Eustatius and Saba\";\"Central America\"",
"\"Brunei Darussalam\";\"Asia\"",
"\"Falkland Islands (Malvinas)\";\"South America\"",
"\"Micronesia, Federated States of\";\"Oceania\"",
"\"Republic of Kosovo\";\"Europe\"",
"\"Réunion\";\"Africa\"",
"\"Russian Federation\";\"Europe\"",
"\"Saint Barthélemy\";\"Central America\"",
"\"Saint Helena, Ascension and Tristan da Cunha\";\"Africa\"",
"\"Santa Lucia\";\"Central America\"",
"\"Senkaku Islands\";\"Asia\"",
"\"Timor-Leste\";\"Asia\"",
"\"Vatican\";\"Europe\"",
"\"Viet Nam\";\"Asia\"",
"\"Virgin Islands\";\"Central America\"",

};
    }


}
