/*
 * Turns JSON text from the BOLD Systems API into typed objects. Data-contract types mirror the
 * response shapes: taxon info with its image list, and specimen data keyed by process id, whose
 * records carry identifiers, a rank-keyed taxonomy and a collection event. Each static parser
 * method wraps the raw JSON string in a stream and reads it with DataContractJsonSerializer into a
 * single response type. Image links are built when read from the shared, writable base URL, so
 * changing BOLDBaseURL changes every link produced afterwards.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using TorleNo;
using System.Runtime.Serialization;



namespace ModestRLib.BOLDModestR
{
    /// <summary>
    /// A struct, so each element of an images array is a value copy. JSON fields that are absent
    /// leave the default: null for strings, 0 for the numbers and false for original.
    /// </summary>
    [DataContract]
    public struct BOLDTaxonimage
    {
        [DataMember(Name = "copyright_institution")]
        public string copyright_institution { get; set; }
        [DataMember(Name = "specimenid")]
        public int specimenid { get; set; }
        [DataMember(Name = "copyright")]
        public string copyright { get; set; }
        [DataMember(Name = "imagequality")]
        public int imagequality { get; set; }
        [DataMember(Name = "photographer")]
        public string photographer { get; set; }
        [DataMember(Name = "image")]
        public string image { get; set; }
        [DataMember(Name = "fieldnum")]
        public string fieldnum { get; set; }
        [DataMember(Name = "sampleid")]
        public string sampleid { get; set; }
        [DataMember(Name = "mam_uri")]
        public string mam_uri { get; set; }
        [DataMember(Name = "copyright_license")]
        public string copyright_license { get; set; }
        [DataMember(Name = "meta")]
        public string meta { get; set; }
        [DataMember(Name = "copyright_holder")]
        public string copyright_holder { get; set; }
        [DataMember(Name = "catalognum")]
        public string catalognum { get; set; }
        [DataMember(Name = "copyright_contact")]
        public string copyright_contact { get; set; }
        [DataMember(Name = "copyright_year")]
        public string copyright_year { get; set; }
        [DataMember(Name = "taxonrep")]
        public string taxonrep { get; set; }
        [DataMember(Name = "aspectratio")]
        public double aspectratio { get; set; }
        [DataMember(Name = "original")]
        public bool original { get; set; }
        /// <summary>
        /// Typed as object so that any JSON shape in this field can be read without a fixed
        /// contract.
        /// </summary>
        [DataMember(Name = "external")]
        public object external { get; set; }

        /// <summary>
        /// This has no DataMember attribute, so the serializer ignores it. It is computed on each
        /// read rather than stored.
        /// </summary>
        public string ImageURL
        {
            get
            {
                // The URL is joined from the current URLBOLDPics, a slash and the image field. An
                // empty or null image leaves only the prefix.
                return BOLDV1ServiceParser.URLBOLDPics + "/" + this.image;
            }            
        }
    }
    /// <summary>
    /// This is the result of GetBOLDTaxonInfoResponse. Missing numeric ids read as 0, and images is
    /// null when the JSON has no images array.
    /// </summary>
    [DataContract]
    public class BOLDTaxonInfoResponse
    {
        [DataMember(Name = "taxid")]
        public int taxid { get; set; }
        [DataMember(Name = "taxon")]
        public string taxon { get; set; }
        [DataMember(Name = "tax_rank")]
        public string tax_rank { get; set; }
        [DataMember(Name = "tax_division")]
        public string tax_division { get; set; }
        [DataMember(Name = "parentid")]
        public int parentid { get; set; }
        [DataMember(Name = "parentname")]
        public string parentname { get; set; }
        [DataMember(Name = "taxonrep")]
        public string taxonrep { get; set; }
        [DataMember(Name = "images")]
        public BOLDTaxonimage[] images { get; set; }

    }
    [DataContract]
    public class BOLDSpeciesDataResponse
    {
        [DataMember(Name = "bold_records")]
        public BOLDSpecimenRecords bold_records { get; set; }
    }
    /// <summary>
    /// The records map is read from a plain JSON object whose keys become dictionary keys. This
    /// works only because GetBOLDSpeciesDataResponse turns on the simple dictionary format.
    /// </summary>
    [DataContract]
    public class BOLDSpecimenRecords
    {
        // registros por processid
        [DataMember(Name = "records")]
        public Dictionary<string, BOLDSpecimenRecord> records { get; set; }
    }
    /// <summary>
    /// The taxonomy dictionary also relies on the simple dictionary format. Callers should not
    /// assume that any given rank key is present.
    /// </summary>
    [DataContract]
    public class BOLDSpecimenRecord
    {
        [DataMember(Name = "record_id")]
        public string record_id { get; set; }
        [DataMember(Name = "processid")]
        public string processid { get; set; }
        [DataMember(Name = "specimen_identifiers")]
        public BOLDSpecimenIdentifiers specimen_identifiers { get; set; }
        // rango (phylum, class, order, family, genus, species...) -> taxón
        [DataMember(Name = "taxonomy")]
        public Dictionary<string, BOLDSpecimenTaxonomyEntry> taxonomy { get; set; }
        /// <summary>
        /// This is null when the record has no collection_event, so check it before reaching
        /// country or coordinates.
        /// </summary>
        [DataMember(Name = "collection_event")]
        public BOLDCollectionEvent collection_event { get; set; }
    }
    [DataContract]
    public class BOLDSpecimenIdentifiers
    {
        [DataMember(Name = "sampleid")]
        public string sampleid { get; set; }
        [DataMember(Name = "institution_storing")]
        public string institution_storing { get; set; }
    }
    [DataContract]
    public class BOLDSpecimenTaxonomyEntry
    {
        [DataMember(Name = "taxon")]
        public BOLDSpecimenTaxon taxon { get; set; }
    }
    [DataContract]
    public class BOLDSpecimenTaxon
    {
        [DataMember(Name = "taxID")]
        public string taxID { get; set; }
        [DataMember(Name = "name")]
        public string name { get; set; }
    }
    [DataContract]
    public class BOLDCollectionEvent
    {
        [DataMember(Name = "collectiondate")]
        public string collectiondate { get; set; }
        [DataMember(Name = "country")]
        public string country { get; set; }
        [DataMember(Name = "coordinates")]
        public BOLDCoordinates coordinates { get; set; }
    }
    /// <summary>
    /// A missing lat or lon reads as 0.0, which cannot be told apart from a real zero coordinate.
    /// </summary>
    [DataContract]
    public class BOLDCoordinates
    {
        [DataMember(Name = "lat")]
        public double lat { get; set; }
        [DataMember(Name = "lon")]
        public double lon { get; set; }
    }

       /// <summary>
       /// These parsers are stateless apart from the static base URL, which all callers share.
       /// </summary>
       public class BOLDV1ServiceParser
    {
        /// <summary>
        /// Base URL of the BOLD Systems API (setting; the local replacement server in stubs/LocalServices answers it too)
        /// </summary>
        public static string BOLDBaseURL = "http://v4.boldsystems.org/";
        /// <summary>
        /// This is evaluated on every access, so it always reflects the latest BOLDBaseURL.
        /// </summary>
        public static string URLBOLDPics { get { return BOLDBaseURL + "pics/"; } }
 
        /// <summary>
        /// Malformed JSON makes ReadObject throw rather than return null.
        /// </summary>
        public static BOLDSpeciesSearchResponse GetBOLDNameSearchResults(string BOLDData)
        {
            var serializer = new DataContractJsonSerializer(typeof(BOLDSpeciesSearchResponse));
            BOLDSpeciesSearchResponse BOLDResponse = (BOLDSpeciesSearchResponse)serializer.ReadObject(StringUtils.GenerateStreamFromString(BOLDData));
            return BOLDResponse;
        }

        /// <summary>
        /// Fields missing from the JSON keep their default values instead of causing an error.
        /// </summary>
        public static BOLDTaxonInfoResponse GetBOLDTaxonInfoResponse(string BOLDData)
        {
            var serializer = new DataContractJsonSerializer(typeof(BOLDTaxonInfoResponse));
            BOLDTaxonInfoResponse BOLDResponse = (BOLDTaxonInfoResponse)serializer.ReadObject(StringUtils.GenerateStreamFromString(BOLDData));
            return BOLDResponse;
        }

        public static BOLDSpeciesDataResponse GetBOLDSpeciesDataResponse(string BOLDData)
        {
            // UseSimpleDictionaryFormat lets JSON objects such as {"ABC123": {...}} fill the
            // Dictionary properties at every depth. Without it, the serializer expects arrays of
            // Key/Value pairs.
            var serializer = new DataContractJsonSerializer(typeof(BOLDSpeciesDataResponse), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            BOLDSpeciesDataResponse BOLDResponse = (BOLDSpeciesDataResponse)serializer.ReadObject(StringUtils.GenerateStreamFromString(BOLDData));
            return BOLDResponse;
        }


    }
}
