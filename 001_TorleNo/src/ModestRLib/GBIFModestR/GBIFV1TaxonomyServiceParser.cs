/*
 * Deserializes one page of a GBIF taxonomy search reply with DataContractJsonSerializer.
 * GetGBIFTaxonomySearchResults turns the JSON string into a stream via
 * StringUtils.GenerateStreamFromString and reads a GBIFTaxonomySearchResponse, which holds paging
 * fields and an array of result items. Each item maps the taxon's keys, names, rank, status and
 * issues by their JSON keys.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using TorleNo;

namespace ModestRLib.GBIFModestR
{		
    public class GBIFV1TaxonomyServiceParser
    {        
        /// <summary>
        /// Malformed JSON or a mismatched value type makes ReadObject throw, and the exception
        /// reaches the caller. Results comes back empty for an empty JSON array and null when the
        /// key is absent.
        /// </summary>
        public static GBIFTaxonomySearchResponse GetGBIFTaxonomySearchResults(string GBIFData)
        {            
            DataContractJsonSerializer js = new DataContractJsonSerializer(typeof(GBIFTaxonomySearchResponse));            
            GBIFTaxonomySearchResponse response =
                    (GBIFTaxonomySearchResponse)js.ReadObject(StringUtils.GenerateStreamFromString(GBIFData));
            return response;
        }
    }

    /// <summary>
    /// Offset and Limit are the paging values echoed by the reply; EndOfRecords marks the last
    /// page.
    /// </summary>
    [DataContract()]
    public class GBIFTaxonomySearchResponse
    {
        [DataMember(Name = "offset")]
        public int Offset { get; set; }
        [DataMember(Name = "limit")]
        public int Limit { get; set; }        
        [DataMember(Name = "endOfRecords")]
        public bool EndOfRecords { get; set; }
        [DataMember(Name = "results")]
        public GBIFTaxonomySearchResultItemResponse[] Results{get;set;}
    }

    [DataContract()]
    public class GBIFTaxonomySearchResultItemResponse
    {

        /// <summary>
        /// key and the rank keys are typed int, while nubKey and taxonID are read as strings.
        /// </summary>
        [DataMember(Name = "key")]
        public int key { get; set; }

        [DataMember(Name = "nubKey")]
        public string nubKey { get; set; }

        [DataMember(Name = "taxonID")]
        public string taxonID { get; set; }

        [DataMember(Name = "kingdom")]
        public string kingdom { get; set; }

        [DataMember(Name = "phylum")]
        public string phylum { get; set; }

        /// <summary>
        /// "class" is a C# keyword, so this property is named classname while the DataMember Name
        /// keeps the JSON key.
        /// </summary>
        [DataMember(Name = "class")]
        public string classname { get; set; }

        [DataMember(Name = "order")]
        public string order { get; set; }

        [DataMember(Name = "family")]
        public string family { get; set; }

        [DataMember(Name = "genus")]
        public string genus { get; set; }

        [DataMember(Name = "species")]
        public string species { get; set; }

        /// <summary>
        /// Rank keys absent from the reply stay 0.
        /// </summary>
        [DataMember(Name = "kingdomKey")]
        public int kingdomKey { get; set; }

        [DataMember(Name = "phylumKey")]
        public int phylumKey { get; set; }

        [DataMember(Name = "classKey")]
        public int classKey { get; set; }

        [DataMember(Name = "orderKey")]
        public int orderKey { get; set; }

        [DataMember(Name = "familyKey")]
        public int familyKey { get; set; }

        [DataMember(Name = "genusKey")]
        public int genusKey { get; set; }

        [DataMember(Name = "speciesKey")]
        public int speciesKey { get; set; }

        [DataMember(Name = "scientificName")]
        public string scientificName { get; set; }

        [DataMember(Name = "datasetKey")]
        public string datasetKey { get; set; }

        [DataMember(Name = "parentKey")]
        public int parentKey { get; set; }

        [DataMember(Name = "parent")]
        public string parent { get; set; }

        [DataMember(Name = "canonicalName")]
        public string canonicalName { get; set; }

        [DataMember(Name = "vernacularName")]
        public string vernacularName { get; set; }

        [DataMember(Name = "authorship")]
        public string authorship { get; set; }

        [DataMember(Name = "nameType")]
        public string nameType { get; set; }

        [DataMember(Name = "rank")]
        public string rank { get; set; }

        [DataMember(Name = "origin")]
        public string origin { get; set; }

        [DataMember(Name = "taxonomicStatus")]
        public string taxonomicStatus { get; set; }

        /// <summary>
        /// Typed Object rather than a specific type, so this member is not bound to one JSON shape.
        /// </summary>
        [DataMember(Name = "nomenclaturalStatus")]
        public Object nomenclaturalStatus { get; set; }

        [DataMember(Name = "accordingTo")]
        public string accordingTo { get; set; }

        /// <summary>
        /// Arrives as an array of strings and is null when the key is absent.
        /// </summary>
        [DataMember(Name = "issues")]
        public string[] issues { get; set; }

        [DataMember(Name = "synonym")]
        public bool synonym { get; set; }

        /// <summary>
        /// Runs before the members of each item are read. Its body sets nothing, so any member
        /// whose key is absent keeps its type default: null, 0 or false.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void setDefaultValues(StreamingContext c)
        {

        } 
    }
}
