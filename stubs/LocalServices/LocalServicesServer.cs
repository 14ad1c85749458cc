// Stands in for the network services that part 001 calls and that no machine here can reach:
// the GBIF species and occurrence API (api.gbif.org/v1), the BOLD Systems taxonomy and specimen
// API (v4.boldsystems.org), Google's geocoding API (maps.googleapis.com/maps/api/geocode/json),
// LSID authorities (lsid.<authority>, their WSDL and RDF metadata services) and the ModestR
// update list (UpdateCheck.xml). A small HTTP server on 127.0.0.1 that answers those endpoints in
// the formats the program's parsers read, computing every answer from the data file it loads
// (localservices-data.json: taxa with ranks, synonyms and parents, occurrence records, places with
// coordinates, LSIDs and the release list). Own code, written from the callers in part 001.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LocalServices
{
    /// <summary>
    /// Local replacement server. Paths it answers (base = http://127.0.0.1:port/):
    /// gbif/v1/species/match, gbif/v1/species, gbif/v1/occurrence/search;
    /// bold/index.php/API_Tax/TaxonSearch, bold/index.php/API_Tax/TaxonData, bold/index.php/API_Public/specimen;
    /// geocode/json; lsid/&lt;authority&gt;/authority/ and lsid/&lt;authority&gt;/metadata; ModestR/UpdateCheck.xml.
    /// </summary>
    public class LocalServicesServer : IDisposable
    {
        public const string DataFileName = "localservices-data.json";

        private readonly ServicesData data;
        private readonly Dictionary<long, TaxonRec> taxaByKey;
        private HttpListener listener;
        private Thread thread;

        public int Port { get; private set; }

        /// <summary>Number of requests answered so far (all paths).</summary>
        public int RequestCount { get { return requestCount; } }
        private int requestCount;

        public string BaseAddress { get { return "http://127.0.0.1:" + Port + "/"; } }
        /// <summary>Value for GBIFv1TaxonomyDownloader2.GBIFAPIBaseURL.</summary>
        public string GBIFBaseURL { get { return BaseAddress + "gbif/v1/"; } }
        /// <summary>Value for BOLDV1ServiceParser.BOLDBaseURL.</summary>
        public string BOLDBaseURL { get { return BaseAddress + "bold/"; } }
        /// <summary>Value for GoogleGeoCoding.BaseURL.</summary>
        public string GeocodingBaseURL { get { return BaseAddress + "geocode/json?"; } }
        /// <summary>Value for LSIDStruct.LSIDAuthorityServer1 ({0} = the LSID authority).</summary>
        public string LSIDAuthorityServerFormat { get { return BaseAddress + "lsid/{0}"; } }
        /// <summary>Value for VersionCheck.UpdateCheckURL.</summary>
        public string UpdateCheckURL { get { return BaseAddress + "ModestR/UpdateCheck.xml"; } }

        /// <param name="port">TCP port on 127.0.0.1 (see <see cref="FreePort"/>).</param>
        /// <param name="dataFile">Data file; null = localservices-data.json beside this assembly (or in its LocalServices folder).</param>
        public LocalServicesServer(int port, string dataFile = null)
        {
            Port = port;
            if (dataFile == null)
            {
                // beside the assembly (its original place when test runners shadow-copy it) or the application
                var asm = typeof(LocalServicesServer).Assembly;
                List<string> dirs = new List<string>();
                try { dirs.Add(Path.GetDirectoryName(new Uri(asm.CodeBase).LocalPath)); } catch { }
                dirs.Add(AppDomain.CurrentDomain.BaseDirectory);
                dirs.Add(Path.GetDirectoryName(asm.Location));
                dataFile = dirs.SelectMany(d => new[] { Path.Combine(d, "LocalServices", DataFileName), Path.Combine(d, DataFileName) })
                    .FirstOrDefault(File.Exists) ?? Path.Combine(dirs[0], "LocalServices", DataFileName);
            }
            using (FileStream fs = File.OpenRead(dataFile))
                data = (ServicesData)new DataContractJsonSerializer(typeof(ServicesData)).ReadObject(fs);
            if (data.taxa == null) data.taxa = new TaxonRec[0];
            if (data.occurrences == null) data.occurrences = new OccurrenceRec[0];
            if (data.places == null) data.places = new PlaceRec[0];
            if (data.lsids == null) data.lsids = new LsidRec[0];
            if (data.releases == null) data.releases = new ReleaseRec[0];
            taxaByKey = data.taxa.ToDictionary(t => t.key);
        }

        /// <summary>A TCP port on 127.0.0.1 that is free right now.</summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "LocalServicesServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener == null) return;
            try { listener.Stop(); } catch { }
            try { listener.Close(); } catch { }
            listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Loop()
        {
            HttpListener l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        #region Request dispatch

        private void Handle(HttpListenerContext ctx)
        {
            Interlocked.Increment(ref requestCount);
            int status = 200;
            string body;
            string contentType = "application/json; charset=utf-8";
            try
            {
                string raw = ctx.Request.RawUrl ?? "/";
                int q = raw.IndexOf('?');
                string path = Uri.UnescapeDataString(q >= 0 ? raw.Substring(0, q) : raw);
                Query query = new Query(q >= 0 ? raw.Substring(q + 1) : "");
                string p = path.ToLowerInvariant().TrimEnd('/');
                string host = "http://" + ctx.Request.Url.Host + ":" + ctx.Request.Url.Port;

                if (p == "/gbif/v1/species/match") body = GBIFMatch(query);
                else if (p == "/gbif/v1/species") body = GBIFSpeciesSearch(query);
                else if (p == "/gbif/v1/occurrence/search") body = GBIFOccurrenceSearch(query);
                else if (p == "/bold/index.php/api_tax/taxonsearch") body = BOLDTaxonSearch(query);
                else if (p == "/bold/index.php/api_tax/taxondata") body = BOLDTaxonData(query, out status);
                else if (p == "/bold/index.php/api_public/specimen") body = BOLDSpecimens(query);
                else if (p == "/geocode/json") body = Geocode(query);
                else if (p == "/modestr/updatecheck.xml") { body = UpdateList(); contentType = "text/xml; charset=utf-8"; }
                else if (p.StartsWith("/lsid/"))
                {
                    body = LSID(path.Substring("/lsid/".Length).TrimEnd('/'), query, host, out status);
                    contentType = "text/xml; charset=utf-8";
                }
                else { status = 404; body = "{\"error\":\"unknown path " + path + "\"}"; }
            }
            catch (Exception ex)
            {
                status = 500;
                body = "{\"error\":" + Json.Str(ex.Message) + "}";
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch { }
        }

        private class Query
        {
            private readonly Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            public Query(string raw)
            {
                foreach (string part in raw.Split('&'))
                {
                    if (part.Length == 0) continue;
                    int eq = part.IndexOf('=');
                    string k = Decode(eq >= 0 ? part.Substring(0, eq) : part);
                    string v = eq >= 0 ? Decode(part.Substring(eq + 1)) : "";
                    if (!values.ContainsKey(k)) values[k] = new List<string>();
                    values[k].Add(v);
                }
            }

            private static string Decode(string s)
            {
                return Uri.UnescapeDataString(s.Replace('+', ' '));
            }

            public string Get(string key)
            {
                List<string> l;
                return values.TryGetValue(key, out l) ? l[0] : null;
            }

            public List<string> All(string key)
            {
                List<string> l;
                return values.TryGetValue(key, out l) ? l : new List<string>();
            }

            public int Int(string key, int def)
            {
                int v;
                return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
            }
        }

        #endregion

        #region Taxonomy helpers

        private static string Norm(string name)
        {
            return string.Join(" ", (name ?? "").Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private TaxonRec Accepted(TaxonRec t)
        {
            TaxonRec a;
            if (t.accepted != 0 && taxaByKey.TryGetValue(t.accepted, out a)) return a;
            return t;
        }

        private TaxonRec Parent(TaxonRec t)
        {
            TaxonRec p;
            return t.parent != 0 && taxaByKey.TryGetValue(t.parent, out p) ? p : null;
        }

        /// <summary>The accepted taxon and its ancestors, walking the parent links.</summary>
        private List<TaxonRec> Lineage(TaxonRec t)
        {
            List<TaxonRec> list = new List<TaxonRec>();
            HashSet<long> seen = new HashSet<long>();
            for (TaxonRec c = Accepted(t); c != null && seen.Add(c.key); c = Parent(c))
                list.Add(c);
            return list;
        }

        /// <summary>True when the (accepted) taxon of t is ancestorKey or descends from it.</summary>
        private bool IsWithin(TaxonRec t, long ancestorKey)
        {
            if (t.key == ancestorKey) return true;
            return Lineage(t).Any(c => c.key == ancestorKey);
        }

        private static readonly string[] ClassificationRanks = { "kingdom", "phylum", "class", "order", "family", "genus", "species" };

        /// <summary>Adds kingdom ... species and kingdomKey ... speciesKey, found by walking the parents.</summary>
        private void AddClassification(JObj o, TaxonRec t)
        {
            List<TaxonRec> lineage = Lineage(t);
            foreach (string rank in ClassificationRanks)
            {
                TaxonRec r = lineage.FirstOrDefault(c => string.Equals(c.rank, rank, StringComparison.OrdinalIgnoreCase));
                if (r != null) o.Add(rank, r.name);
            }
            foreach (string rank in ClassificationRanks)
            {
                TaxonRec r = lineage.FirstOrDefault(c => string.Equals(c.rank, rank, StringComparison.OrdinalIgnoreCase));
                if (r != null) o.Add(rank + "Key", r.key);
            }
        }

        private static string ScientificName(TaxonRec t)
        {
            return string.IsNullOrEmpty(t.author) ? t.name : t.name + " " + t.author;
        }

        private static int Levenshtein(string a, string b)
        {
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        private List<TaxonRec> ByName(string name)
        {
            string n = Norm(name);
            return data.taxa.Where(t => Norm(t.name) == n)
                .OrderBy(t => t.status == "ACCEPTED" ? 0 : 1).ToList();
        }

        #endregion

        #region GBIF

        /// <summary>
        /// The GBIF match service also takes hints such as kingdom or rank and weighs them; this
        /// stub reads only the name and ignores every other parameter. Its confidence values are
        /// fixed numbers: 99 for an exact accepted name, 98 for an exact synonym, 100 − 8 per edit
        /// for a fuzzy match (two edits give 84), and 90 for a genus-only match.
        /// </summary>
        private string GBIFMatch(Query q)
        {
            string name = Norm(q.Get("name"));
            JObj o = new JObj();
            TaxonRec found = null;
            string matchType = "NONE";
            int confidence = 100;

            List<TaxonRec> exact = ByName(name);
            if (name.Length > 0 && exact.Count > 0)
            {
                found = exact[0];
                matchType = "EXACT";
                confidence = found.status == "ACCEPTED" ? 99 : 98;
            }
            else if (name.Length > 0)
            {
                // closest name of the same number of words; up to two edits (and at most a quarter of its letters)
                int words = name.Split(' ').Length;
                var best = data.taxa.Where(t => Norm(t.name).Split(' ').Length == words)
                    .Select(t => new { t, d = Levenshtein(name, Norm(t.name)) })
                    .Where(x => x.d <= 2 && x.d * 4 <= x.t.name.Length)
                    .OrderBy(x => x.d).ThenBy(x => x.t.status == "ACCEPTED" ? 0 : 1).FirstOrDefault();
                if (best != null)
                {
                    found = best.t;
                    matchType = "FUZZY";
                    confidence = 100 - 8 * best.d;
                }
                else
                {
                    // only the genus is known
                    List<TaxonRec> genus = ByName(name.Split(' ')[0]).Where(t => t.rank == "GENUS").ToList();
                    if (genus.Count > 0)
                    {
                        found = genus[0];
                        matchType = "HIGHERRANK";
                        confidence = 90;
                    }
                }
            }

            if (found == null)
            {
                o.Add("confidence", confidence);
                o.Add("matchType", matchType);
                o.Add("synonym", false);
                return Json.Write(o);
            }
            o.Add("usageKey", found.key);
            if (found.accepted != 0) o.Add("acceptedUsageKey", found.accepted);
            o.Add("scientificName", ScientificName(found));
            o.Add("canonicalName", found.name);
            o.Add("rank", found.rank);
            o.Add("status", found.status);
            o.Add("confidence", confidence);
            o.Add("matchType", matchType);
            AddClassification(o, found);
            o.Add("synonym", found.status == "SYNONYM");
            return Json.Write(o);
        }

        private JObj GBIFNameUsage(TaxonRec t)
        {
            JObj o = new JObj();
            o.Add("key", t.key);
            o.Add("nubKey", t.key);
            // nameKey is the taxon key plus 100000000 (taxon 5231190 gives 105231190), not a key
            // from GBIF's name index. nubKey and sourceTaxonKey simply repeat the taxon key.
            o.Add("nameKey", t.key + 100000000L);
            o.Add("taxonID", "gbif:" + t.key);
            o.Add("sourceTaxonKey", t.key);
            AddClassification(o, t);
            o.Add("datasetKey", GBIFBackboneDataset);
            o.Add("constituentKey", GBIFBackboneDataset);
            TaxonRec parent = Parent(t);
            if (parent != null)
            {
                o.Add("parentKey", parent.key);
                o.Add("parent", parent.name);
            }
            if (t.accepted != 0)
            {
                o.Add("acceptedKey", Accepted(t).key);
                o.Add("accepted", ScientificName(Accepted(t)));
            }
            o.Add("scientificName", ScientificName(t));
            o.Add("canonicalName", t.name);
            o.Add("authorship", t.author ?? "");
            o.Add("nameType", "SCIENTIFIC");
            o.Add("rank", t.rank);
            o.Add("origin", "SOURCE");
            o.Add("taxonomicStatus", t.status);
            o.Add("nomenclaturalStatus", new object[0]);
            o.Add("remarks", "");
            o.Add("numDescendants", data.taxa.Count(c => c.key != t.key && c.accepted == 0 && IsWithin(c, t.key)));
            o.Add("issues", new object[0]);
            o.Add("synonym", t.status == "SYNONYM");
            return o;
        }

        private const string GBIFBackboneDataset = "d7dddbf4-2cf0-4f39-9b2a-bb099caae36c";

        private string GBIFSpeciesSearch(Query q)
        {
            string name = q.Get("name");
            List<string> statuses = q.All("status").Select(s => s.ToUpperInvariant()).ToList();
            List<string> ranks = q.All("rank").Select(s => s.ToUpperInvariant()).ToList();
            string nameType = q.Get("nameType");
            IEnumerable<TaxonRec> sel = name == null ? data.taxa : ByName(name);
            if (statuses.Count > 0) sel = sel.Where(t => statuses.Contains(t.status));
            if (ranks.Count > 0) sel = sel.Where(t => ranks.Contains(t.rank));
            if (nameType != null && !string.Equals(nameType, "SCIENTIFIC", StringComparison.OrdinalIgnoreCase)) sel = new TaxonRec[0];
            return Page(sel.Select(GBIFNameUsage).ToList(), q, false);
        }

        private string Page(List<JObj> all, Query q, bool withCount)
        {
            int offset = Math.Max(0, q.Int("offset", 0));
            int limit = Math.Max(0, Math.Min(300, q.Int("limit", 20)));
            JObj o = new JObj();
            o.Add("offset", offset);
            o.Add("limit", limit);
            o.Add("endOfRecords", offset + limit >= all.Count);
            if (withCount) o.Add("count", all.Count);
            o.Add("results", all.Skip(offset).Take(limit).ToList());
            return Json.Write(o);
        }

        /// <summary>
        /// Only the taxonKey, scientificName, basisOfRecord, country, eventDate, lastInterpreted
        /// and geometry filters are applied, plus offset and limit. Any other GBIF occurrence
        /// filter, such as hasCoordinate or year, is ignored here instead of narrowing the results.
        /// </summary>
        private string GBIFOccurrenceSearch(Query q)
        {
            List<long> keys = new List<long>();
            foreach (string k in q.All("taxonKey"))
            {
                long v;
                if (long.TryParse(k, out v)) keys.Add(v);
            }
            foreach (string n in q.All("scientificName"))
            {
                List<TaxonRec> t = ByName(n);
                keys.Add(t.Count > 0 ? Accepted(t[0]).key : -1);
            }
            bool filterTaxon = q.All("taxonKey").Count + q.All("scientificName").Count > 0;
            List<string> basis = q.All("basisOfRecord").Select(s => s.ToUpperInvariant()).ToList();
            List<string> countries = q.All("country").Select(s => s.ToUpperInvariant()).ToList();
            string eventDate = q.Get("eventDate");
            string lastInterpreted = q.Get("lastInterpreted");
            List<double[]> polygon = ParseWKTPolygon(q.Get("geometry"));

            List<JObj> results = new List<JObj>();
            foreach (OccurrenceRec r in data.occurrences)
            {
                TaxonRec t;
                if (!taxaByKey.TryGetValue(r.taxon, out t)) continue;
                if (filterTaxon && !keys.Any(k => r.taxon == k || IsWithin(t, k))) continue;
                if (basis.Count > 0 && !basis.Contains((r.basisOfRecord ?? "").ToUpperInvariant())) continue;
                if (countries.Count > 0 && !countries.Contains((r.country ?? "").ToUpperInvariant())) continue;
                if (eventDate != null && !InDateRange(r.eventDate, eventDate)) continue;
                if (lastInterpreted != null && !InDateRange(r.lastInterpreted, lastInterpreted)) continue;
                if (polygon != null && !PointInPolygon(r.lon, r.lat, polygon)) continue;
                results.Add(Occurrence(r, t));
            }
            return Page(results, q, true);
        }

        private JObj Occurrence(OccurrenceRec r, TaxonRec t)
        {
            DateTime date;
            bool hasDate = DateTime.TryParseExact(r.eventDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
            JObj o = new JObj();
            o.Add("key", r.key);
            // Every record gets these same dataset and publishing-organisation keys, whereas GBIF
            // records carry the keys of their own dataset and publisher. The protocol, crawl and
            // parse times are filled in the same fixed way.
            o.Add("datasetKey", "50c9509d-22c7-4a22-a47d-8c48425ef4a7");
            o.Add("publishingOrgKey", "28eb1a3f-1c15-4a95-931a-4af90ecb574d");
            o.Add("publishingCountry", r.country);
            o.Add("protocol", "DWC_ARCHIVE");
            o.Add("lastCrawled", r.lastInterpreted + "T00:00:00.000+0000");
            o.Add("lastParsed", r.lastInterpreted + "T00:00:00.000+0000");
            o.Add("extensions", new JObj());
            o.Add("basisOfRecord", r.basisOfRecord);
            o.Add("taxonKey", t.key);
            AddKeysOnly(o, t);
            if (t.accepted != 0) o.Add("acceptedTaxonKey", t.accepted);
            o.Add("scientificName", ScientificName(t));
            o.Add("acceptedScientificName", ScientificName(Accepted(t)));
            AddNamesOnly(o, t);
            string[] words = t.name.Split(' ');
            o.Add("genericName", words[0]);
            if (words.Length > 1) o.Add("specificEpithet", words[1]);
            if (words.Length > 2) o.Add("infraspecificEpithet", words[2]);
            o.Add("taxonRank", t.rank);
            o.Add("taxonomicStatus", t.status);
            o.Add("decimalLongitude", r.lon);
            o.Add("decimalLatitude", r.lat);
            if (r.depth.HasValue) o.Add("depth", r.depth.Value);
            if (r.elevation.HasValue) o.Add("elevation", r.elevation.Value);
            if (hasDate)
            {
                o.Add("year", date.Year);
                o.Add("month", date.Month);
                o.Add("day", date.Day);
                o.Add("eventDate", r.eventDate + "T00:00:00");
            }
            // The issues list is always empty here, while GBIF lists the interpretation issues it
            // found for each record.
            o.Add("issues", new object[0]);
            o.Add("lastInterpreted", r.lastInterpreted + "T00:00:00.000+0000");
            o.Add("identifiers", new object[0]);
            o.Add("geodeticDatum", r.datum);
            o.Add("countryCode", r.country);
            o.Add("country", CountryName(r.country));
            o.Add("gbifID", r.key.ToString(CultureInfo.InvariantCulture));
            o.Add("institutionCode", r.institution);
            // The catalog number is built from the institution and the last five digits of the
            // record key: institution ABC and key 1234567 give ABC-34567. In GBIF it is the value
            // the publisher supplied.
            o.Add("catalogNumber", r.institution + "-" + (r.key % 100000));
            o.Add("collectionCode", r.institution);
            // The locality is the name of the nearest stored place within 25 km, and it is left
            // out if there is none. GBIF reports the locality as published with the record.
            PlaceRec place = Nearest(r.lat, r.lon, 25);
            if (place != null) o.Add("locality", place.name);
            return o;
        }

        private void AddKeysOnly(JObj o, TaxonRec t)
        {
            JObj all = new JObj();
            AddClassification(all, t);
            foreach (var kv in all) if (kv.Key.EndsWith("Key")) o.Add(kv.Key, kv.Value);
        }

        private void AddNamesOnly(JObj o, TaxonRec t)
        {
            JObj all = new JObj();
            AddClassification(all, t);
            foreach (var kv in all) if (!kv.Key.EndsWith("Key")) o.Add(kv.Key, kv.Value);
        }

        /// <summary>
        /// Only three codes get a name here; any other code is echoed back as given, whereas GBIF
        /// gives the country's English name for every code.
        /// </summary>
        private static string CountryName(string code)
        {
            switch ((code ?? "").ToUpperInvariant())
            {
                case "ES": return "Spain";
                case "PT": return "Portugal";
                case "FR": return "France";
                default: return code;
            }
        }

        /// <summary>GBIF range "a,b" ('*' = open end) or a single date/year.</summary>
        private static bool InDateRange(string value, string range)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string v = value.Length >= 10 ? value.Substring(0, 10) : value;
            string[] ab = range.Split(',');
            if (ab.Length == 1) return v.StartsWith(ab[0].Trim());
            string a = ab[0].Trim(), b = ab[1].Trim();
            if (a != "*" && a != "" && string.CompareOrdinal(v, a) < 0) return false;
            if (b != "*" && b != "")
            {
                // an end given as a year or year-month includes all of it
                if (b.Length < 10) return string.CompareOrdinal(v.Substring(0, Math.Min(v.Length, b.Length)), b) <= 0;
                if (string.CompareOrdinal(v, b) > 0) return false;
            }
            return true;
        }

        private static List<double[]> ParseWKTPolygon(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt)) return null;
            int a = wkt.IndexOf("((", StringComparison.Ordinal), b = wkt.IndexOf("))", StringComparison.Ordinal);
            // Only the first ring of a POLYGON is read here, and any shape without "((" and "))"
            // throws, which Handle turns into status 500. GBIF also accepts other WKT shapes such
            // as MULTIPOLYGON.
            if (a < 0 || b < a) throw new FormatException("geometry must be a WKT POLYGON");
            List<double[]> pts = new List<double[]>();
            foreach (string pair in wkt.Substring(a + 2, b - a - 2).Split(','))
            {
                string[] xy = pair.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                pts.Add(new[] { double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture) });
            }
            return pts;
        }

        private static bool PointInPolygon(double x, double y, List<double[]> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i][0], yi = poly[i][1], xj = poly[j][0], yj = poly[j][1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        #endregion

        #region BOLD

        private TaxonRec BOLDParent(TaxonRec t)
        {
            for (TaxonRec p = Parent(t); p != null; p = Parent(p))
                if (p.bold > 0) return p;
            return null;
        }

        private List<ImageRec> ImagesWithin(TaxonRec t)
        {
            return data.taxa.Where(c => c.images != null && IsWithin(c, t.key)).SelectMany(c => c.images).ToList();
        }

        private JObj BOLDBasic(TaxonRec t)
        {
            JObj o = new JObj();
            o.Add("taxid", t.bold);
            o.Add("taxon", t.name);
            o.Add("tax_rank", t.rank.ToLowerInvariant());
            o.Add("tax_division", t.division);
            TaxonRec p = BOLDParent(t);
            o.Add("parentid", p != null ? p.bold : 0);
            o.Add("parentname", p != null ? p.name : "");
            o.Add("taxonrep", t.name);
            return o;
        }

        private string BOLDTaxonSearch(Query q)
        {
            string name = Norm(q.Get("taxName"));
            List<TaxonRec> matches = data.taxa.Where(t => t.bold > 0 && t.accepted == 0 && Norm(t.name) == name).ToList();
            matches.AddRange(data.taxa.Where(t => t.bold > 0 && t.accepted == 0 && name.Length > 0 && Norm(t.name).StartsWith(name + " ")));
            List<JObj> list = new List<JObj>();
            foreach (TaxonRec t in matches)
            {
                JObj o = BOLDBasic(t);
                ImageRec img = ImagesWithin(t).FirstOrDefault();
                if (img != null)
                {
                    JObj rep = new JObj();
                    rep.Add("image", img.image);
                    rep.Add("apectratio", img.aspectratio);
                    o.Add("representitive_image", rep);
                }
                o.Add("specimenrecords", data.occurrences.Count(r => taxaByKey.ContainsKey(r.taxon) && IsWithin(taxaByKey[r.taxon], t.key)));
                list.Add(o);
            }
            JObj res = new JObj();
            res.Add("top_matched_names", list);
            res.Add("total_matched_names", list.Count);
            return Json.Write(res);
        }

        private string BOLDTaxonData(Query q, out int status)
        {
            status = 200;
            int id = q.Int("taxId", -1);
            TaxonRec t = data.taxa.FirstOrDefault(c => c.bold > 0 && c.bold == id);
            if (t == null)
            {
                status = 404;
                return "{\"error\":\"taxId not found\"}";
            }
            JObj o = BOLDBasic(t);
            string types = (q.Get("dataTypes") ?? "basic").ToLowerInvariant();
            if (types.Contains("images"))
            {
                List<JObj> imgs = new List<JObj>();
                foreach (ImageRec i in ImagesWithin(t))
                {
                    JObj io = new JObj();
                    io.Add("copyright_institution", i.copyright_holder);
                    io.Add("specimenid", i.specimenid);
                    io.Add("copyright", "");
                    io.Add("imagequality", 4);
                    io.Add("photographer", i.photographer);
                    io.Add("image", i.image);
                    io.Add("fieldnum", i.sampleid);
                    io.Add("sampleid", i.sampleid);
                    io.Add("mam_uri", "");
                    io.Add("copyright_license", i.copyright_license);
                    io.Add("meta", "Lateral");
                    io.Add("copyright_holder", i.copyright_holder);
                    io.Add("catalognum", i.sampleid);
                    io.Add("copyright_contact", "");
                    io.Add("copyright_year", i.copyright_year);
                    io.Add("taxonrep", t.name);
                    io.Add("aspectratio", i.aspectratio);
                    io.Add("original", true);
                    io.Add("external", null);
                    imgs.Add(io);
                }
                o.Add("images", imgs);
            }
            return Json.Write(o);
        }

        private string BOLDSpecimens(Query q)
        {
            List<TaxonRec> t = ByName(q.Get("taxon"));
            JObj records = new JObj();
            if (t.Count > 0)
            {
                TaxonRec acc = Accepted(t[0]);
                foreach (OccurrenceRec r in data.occurrences.Where(r => taxaByKey.ContainsKey(r.taxon) && IsWithin(taxaByKey[r.taxon], acc.key)))
                {
                    TaxonRec rt = taxaByKey[r.taxon];
                    // The process ID is the institution (or BOLD if there is none) followed by the
                    // record key's last five digits, zero-padded: ABC and key 1200042 give
                    // ABC00042. Real BOLD process IDs are assigned by BOLD itself.
                    string processid = (r.institution ?? "BOLD") + (r.key % 100000).ToString("00000", CultureInfo.InvariantCulture);
                    JObj rec = new JObj();
                    rec.Add("record_id", r.key);
                    rec.Add("processid", processid);
                    JObj ids = new JObj();
                    ids.Add("sampleid", processid);
                    ids.Add("institution_storing", r.institution);
                    rec.Add("specimen_identifiers", ids);
                    JObj tax = new JObj();
                    foreach (TaxonRec c in Lineage(rt).Where(c => c.bold > 0))
                    {
                        JObj tx = new JObj();
                        tx.Add("taxID", c.bold);
                        tx.Add("name", c.name);
                        JObj wrap = new JObj();
                        wrap.Add("taxon", tx);
                        tax.Add(c.rank.ToLowerInvariant(), wrap);
                    }
                    rec.Add("taxonomy", tax);
                    JObj ev = new JObj();
                    ev.Add("collectiondate", r.eventDate);
                    ev.Add("country", CountryName(r.country));
                    JObj coords = new JObj();
                    coords.Add("lat", r.lat);
                    coords.Add("lon", r.lon);
                    ev.Add("coordinates", coords);
                    rec.Add("collection_event", ev);
                    records.Add(processid, rec);
                }
            }
            JObj inner = new JObj();
            inner.Add("records", records);
            JObj o = new JObj();
            o.Add("bold_records", inner);
            return Json.Write(o);
        }

        #endregion

        #region Geocoding

        private static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180;
            double dlat = (lat2 - lat1) * r, dlon = (lon2 - lon1) * r;
            double a = Math.Sin(dlat / 2) * Math.Sin(dlat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);
            return 6371.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        private PlaceRec Nearest(double lat, double lon, double maxKm)
        {
            return data.places.Select(p => new { p, d = DistanceKm(lat, lon, p.lat, p.lon) })
                .Where(x => x.d <= maxKm).OrderBy(x => x.d).Select(x => x.p).FirstOrDefault();
        }

        /// <summary>
        /// Google's geocoding API needs a key parameter and refuses requests without one; this stub
        /// ignores key, language and region. It answers from the stored places only.
        /// </summary>
        private string Geocode(Query q)
        {
            List<PlaceRec> found;
            string status;
            string latlng = q.Get("latlng"), address = q.Get("address");
            if (latlng != null)
            {
                string[] ll = latlng.Split(',');
                double lat, lon;
                if (ll.Length != 2 || !double.TryParse(ll[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                    || !double.TryParse(ll[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
                    return GeocodeReply(new List<PlaceRec>(), "INVALID_REQUEST");
                // places within 100 km, nearest first
                found = data.places.Select(p => new { p, d = DistanceKm(lat, lon, p.lat, p.lon) })
                    .Where(x => x.d <= 100).OrderBy(x => x.d).Select(x => x.p).ToList();
            }
            else if (!string.IsNullOrWhiteSpace(address))
            {
                string a = Norm(address);
                found = data.places.Where(p => Norm(p.name).Contains(a) || Norm(p.address).Contains(a) || a.Contains(Norm(p.name))).ToList();
            }
            else
                return GeocodeReply(new List<PlaceRec>(), "INVALID_REQUEST");
            status = found.Count > 0 ? "OK" : "ZERO_RESULTS";
            return GeocodeReply(found, status);
        }

        private static string GeocodeReply(List<PlaceRec> places, string status)
        {
            List<JObj> results = new List<JObj>();
            foreach (PlaceRec p in places)
            {
                JObj o = new JObj();
                List<JObj> comps = new List<JObj>();
                foreach (string part in p.address.Split(','))
                {
                    JObj c = new JObj();
                    c.Add("long_name", part.Trim());
                    c.Add("short_name", part.Trim());
                    // The first component takes the place's own types and every later one only
                    // "political". In Google's replies, each component carries its own specific
                    // types, such as locality or country.
                    c.Add("types", comps.Count == 0 ? p.types : new[] { "political" });
                    comps.Add(c);
                }
                o.Add("address_components", comps);
                o.Add("formatted_address", p.address);
                JObj loc = new JObj();
                loc.Add("lat", p.lat);
                loc.Add("lng", p.lon);
                JObj geo = new JObj();
                geo.Add("location", loc);
                // Always APPROXIMATE here; Google reports ROOFTOP, RANGE_INTERPOLATED,
                // GEOMETRIC_CENTER or APPROXIMATE according to how precise the result is.
                geo.Add("location_type", "APPROXIMATE");
                o.Add("geometry", geo);
                o.Add("types", p.types);
                results.Add(o);
            }
            JObj res = new JObj();
            res.Add("results", results);
            res.Add("status", status);
            return Json.Write(res);
        }

        #endregion

        #region LSID

        private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
        private static readonly XNamespace WsdlHttp = "http://schemas.xmlsoap.org/wsdl/http/";
        private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        private static readonly XNamespace TnNs = "http://rs.tdwg.org/ontology/voc/TaxonName#";
        private static readonly XNamespace DwcNs = "http://rs.tdwg.org/dwc/terms/";

        private LsidRec FindLSID(string lsid, string authority)
        {
            string[] s = (lsid ?? "").Trim().Split(':');
            if (s.Length < 5) return null;
            return data.lsids.FirstOrDefault(l =>
            {
                string[] d = l.lsid.Split(':');
                return d.Length >= 5 && d.Length == s.Length
                    && string.Equals(d[2], s[2], StringComparison.OrdinalIgnoreCase)
                    && string.Equals(d[3], s[3], StringComparison.OrdinalIgnoreCase)
                    && string.Join(":", d.Skip(4)) == string.Join(":", s.Skip(4))
                    && string.Equals(d[2], authority, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static string Wsdl1(string serviceName, string portName, string binding, string bindingNs, string location)
        {
            XElement doc = new XElement(Wsdl + "definitions",
                new XAttribute(XNamespace.Xmlns + "wsdl", Wsdl.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "httpsns", WsdlHttp.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "sns", bindingNs),
                new XElement(Wsdl + "import", new XAttribute("namespace", bindingNs), new XAttribute("location", binding + "s.wsdl")),
                new XElement(Wsdl + "service", new XAttribute("name", serviceName),
                    new XElement(Wsdl + "port", new XAttribute("name", portName), new XAttribute("binding", "sns:" + binding),
                        new XElement(WsdlHttp + "address", new XAttribute("location", location)))));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + doc.ToString();
        }

        /// <summary>rest = "&lt;authority&gt;/authority" or "&lt;authority&gt;/metadata".</summary>
        private string LSID(string rest, Query q, string host, out int status)
        {
            status = 200;
            string[] parts = rest.Split('/');
            string authority = parts[0];
            string service = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
            string baseLocation = host + "/lsid/" + authority;
            string lsid = q.Get("lsid");
            if (service == "authority" && lsid == null)
                return Wsdl1(authority + " LSID authority", "LSIDAuthorityHTTPPort", "LSIDAuthorityHTTPBinding",
                    "http://www.omg.org/LSID/2003/AuthorityServiceHTTPBindings", baseLocation);

            LsidRec rec = FindLSID(lsid, authority);
            TaxonRec t;
            if (rec == null || !taxaByKey.TryGetValue(rec.taxon, out t))
            {
                status = 404;
                return "<error>Unknown LSID " + System.Security.SecurityElement.Escape(lsid ?? "") + "</error>";
            }
            if (service == "authority")
                return Wsdl1(authority + " LSID metadata", "LSIDMetadataHTTPPort", "LSIDMetadataHTTPBinding",
                    "http://www.omg.org/LSID/2003/DataServiceHTTPBindings", baseLocation + "/metadata");
            if (service != "metadata")
            {
                status = 404;
                return "<error>Unknown LSID service</error>";
            }

            string ns = rec.lsid.Split(':')[3].ToLowerInvariant();
            string[] words = t.name.Split(' ');
            XElement rdf;
            if (ns == "names")
            {
                rdf = new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), new XAttribute(XNamespace.Xmlns + "tn", TnNs.NamespaceName),
                    new XElement(TnNs + "TaxonName", new XAttribute(Rdf + "about", rec.lsid),
                        new XElement(TnNs + "nameComplete", t.name),
                        new XElement(TnNs + "genusPart", words[0]),
                        words.Length > 1 ? new XElement(TnNs + "specificEpithet", words[1]) : null,
                        new XElement(TnNs + "authorship", t.author ?? ""),
                        new XElement(TnNs + "rankString", IPNIRank(t.rank))));
            }
            else if (ns == "itis_tsn")
            {
                rdf = new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), new XAttribute(XNamespace.Xmlns + "tn", TnNs.NamespaceName),
                    new XElement(Rdf + "Description", new XAttribute(Rdf + "about", rec.lsid),
                        new XElement(TnNs + "nameComplete", t.name),
                        new XElement(TnNs + "genusPart", words[0]),
                        words.Length > 1 ? new XElement(TnNs + "specificEpithet", words[1]) : null,
                        new XElement(TnNs + "authorship", t.author ?? ""),
                        new XElement(TnNs + "rankString", Title(t.rank))));
            }
            else
            {
                rdf = new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), new XAttribute(XNamespace.Xmlns + "dwc", DwcNs.NamespaceName),
                    new XElement(Rdf + "Description", new XAttribute(Rdf + "about", rec.lsid),
                        new XElement(DwcNs + "scientificName", t.name),
                        words.Length > 1 ? new XElement(DwcNs + "genus", words[0]) : null,
                        words.Length > 1 ? new XElement(DwcNs + "specificEpithet", words[1]) : null,
                        new XElement(DwcNs + "scientificNameAuthorship", t.author ?? ""),
                        new XElement(DwcNs + "taxonRank", t.rank.ToLowerInvariant()),
                        new XElement(DwcNs + "taxonomicStatus", t.status.ToLowerInvariant())));
            }
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + rdf.ToString();
        }

        private static string IPNIRank(string rank)
        {
            switch (rank)
            {
                case "SPECIES": return "spec.";
                case "SUBSPECIES": return "subsp.";
                case "GENUS": return "gen.";
                case "FAMILY": return "fam.";
                case "ORDER": return "ordo";
                default: return rank.ToLowerInvariant();
            }
        }

        private static string Title(string rank)
        {
            return rank.Substring(0, 1) + rank.Substring(1).ToLowerInvariant();
        }

        #endregion

        #region Update list

        private string UpdateList()
        {
            XElement root = new XElement("ModestRUpdates");
            foreach (ReleaseRec rel in data.releases)
            {
                XElement item = new XElement("item");
                foreach (VersionRec v in rel.versions ?? new VersionRec[0])
                {
                    XElement xv = new XElement("version",
                        new XElement("number", v.number.ToString(CultureInfo.InvariantCulture)),
                        new XElement("filetag", v.filetag),
                        new XElement("platform", v.platform ?? "any"),
                        v.onlyFreshWater ? new XElement("OnlyFreshWater", "1") : null,
                        new XElement("description", v.description));
                    foreach (UpdateRec u in v.updates ?? new UpdateRec[0])
                        xv.Add(new XElement("update",
                            new XElement("filetag", u.filetag),
                            new XElement("platform", u.platform ?? "any"),
                            u.onlyFreshWater ? new XElement("OnlyFreshWater", "1") : null,
                            new XElement("description", u.description)));
                    item.Add(xv);
                }
                root.Add(item);
            }
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString();
        }

        #endregion

        #region JSON output

        /// <summary>JSON object that keeps the order of its members.</summary>
        private class JObj : List<KeyValuePair<string, object>>
        {
            public void Add(string key, object value)
            {
                Add(new KeyValuePair<string, object>(key, value));
            }
        }

        private static class Json
        {
            public static string Write(object o)
            {
                StringBuilder sb = new StringBuilder();
                Append(sb, o);
                return sb.ToString();
            }

            public static string Str(string s)
            {
                StringBuilder sb = new StringBuilder("\"");
                foreach (char c in s ?? "")
                {
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else sb.Append(c);
                            break;
                    }
                }
                return sb.Append('"').ToString();
            }

            private static void Append(StringBuilder sb, object o)
            {
                if (o == null) sb.Append("null");
                else if (o is string) sb.Append(Str((string)o));
                else if (o is bool) sb.Append((bool)o ? "true" : "false");
                else if (o is double) sb.Append(((double)o).ToString("R", CultureInfo.InvariantCulture));
                else if (o is int || o is long) sb.Append(Convert.ToInt64(o).ToString(CultureInfo.InvariantCulture));
                else if (o is JObj)
                {
                    sb.Append('{');
                    bool first = true;
                    foreach (var kv in (JObj)o)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(Str(kv.Key)).Append(':');
                        Append(sb, kv.Value);
                    }
                    sb.Append('}');
                }
                else if (o is IEnumerable)
                {
                    sb.Append('[');
                    bool first = true;
                    foreach (object item in (IEnumerable)o)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Append(sb, item);
                    }
                    sb.Append(']');
                }
                else sb.Append(Str(Convert.ToString(o, CultureInfo.InvariantCulture)));
            }
        }

        #endregion

        #region Data file
#pragma warning disable 0649 // filled by the JSON reader

        [DataContract]
        private class ServicesData
        {
            [DataMember] public TaxonRec[] taxa;
            [DataMember] public OccurrenceRec[] occurrences;
            [DataMember] public PlaceRec[] places;
            [DataMember] public LsidRec[] lsids;
            [DataMember] public ReleaseRec[] releases;
        }

        [DataContract]
        private class TaxonRec
        {
            [DataMember] public long key;
            [DataMember] public string name;
            [DataMember] public string rank;
            [DataMember] public string status;
            [DataMember] public long parent;
            [DataMember] public long accepted;
            [DataMember] public string author;
            [DataMember] public int bold;
            [DataMember] public string division;
            [DataMember] public ImageRec[] images;
        }

        [DataContract]
        private class ImageRec
        {
            [DataMember] public string image;
            [DataMember] public double aspectratio;
            [DataMember] public int specimenid;
            [DataMember] public string sampleid;
            [DataMember] public string photographer;
            [DataMember] public string copyright_holder;
            [DataMember] public string copyright_license;
            [DataMember] public string copyright_year;
        }

        [DataContract]
        private class OccurrenceRec
        {
            [DataMember] public long key;
            [DataMember] public long taxon;
            [DataMember] public double lon;
            [DataMember] public double lat;
            [DataMember] public string eventDate;
            [DataMember] public string lastInterpreted;
            [DataMember] public string basisOfRecord;
            [DataMember] public string country;
            [DataMember] public double? depth;
            [DataMember] public double? elevation;
            [DataMember] public string datum;
            [DataMember] public string institution;
        }

        [DataContract]
        private class PlaceRec
        {
            [DataMember] public string name;
            [DataMember] public string address;
            [DataMember] public string[] types;
            [DataMember] public double lat;
            [DataMember] public double lon;
        }

        [DataContract]
        private class LsidRec
        {
            [DataMember] public string lsid;
            [DataMember] public long taxon;
        }

        [DataContract]
        private class ReleaseRec
        {
            [DataMember] public VersionRec[] versions;
        }

        [DataContract]
        private class VersionRec
        {
            [DataMember] public int number;
            [DataMember] public string filetag;
            [DataMember] public string platform;
            [DataMember] public bool onlyFreshWater;
            [DataMember] public string description;
            [DataMember] public UpdateRec[] updates;
        }

        [DataContract]
        private class UpdateRec
        {
            [DataMember] public string filetag;
            [DataMember] public string platform;
            [DataMember] public bool onlyFreshWater;
            [DataMember] public string description;
        }

#pragma warning restore 0649
        #endregion
    }
}
