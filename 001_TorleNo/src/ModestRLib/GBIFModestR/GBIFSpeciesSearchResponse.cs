/*
 * Data contract for a GBIF species name-match reply, read with DataContractJsonSerializer. It
 * holds the matched usage key and names, the rank, synonym flag, confidence and match type, plus a
 * key and a name for each rank from kingdom to species. MatchType turns the raw matchType text
 * into an enum value.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using TorleNo;

namespace ModestRLib.GBIFModestR
{		
        [DataContract()]
        public class GBIFSpeciesSearchResponse
        {
            /// <summary>
            /// Unknown covers every matchType text other than EXACT and FUZZY.
            /// </summary>
            public enum MatchTypes { Fuzzy, Exact, Unknown};
            [DataMember(Name = "usageKey")]
            public int usageKey { get; set; }

            [DataMember(Name = "scientificName")]
            public string scientificName { get; set; }

            [DataMember(Name = "canonicalName")]
            public string canonicalName { get; set; }

            [DataMember(Name = "rank")]
            public string rank { get; set; }

            [DataMember(Name = "synonym")]
            public bool synonym { get; set; }

            [DataMember(Name = "confidence")]
            public int confidence { get; set; }

            [DataMember(Name = "matchType")]
            public string matchType { get; set; }
            /// <summary>
            /// Compares after Trim and ToUpper, so " exact " maps to Exact and "Fuzzy" to Fuzzy. A
            /// reply without matchType leaves the string null, and this getter then throws.
            /// </summary>
            public MatchTypes MatchType
            {
                get
                {
                    switch (matchType.Trim().ToUpper())
                    {
                        case "EXACT": return MatchTypes.Exact;
                        case "FUZZY": return MatchTypes.Fuzzy;
                        default: return MatchTypes.Unknown;                            
                    }
                }
            }

            /// <summary>
            /// Rank keys absent from the JSON stay 0, since an int cannot be null.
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

            [DataMember(Name = "kingdom")]
            public string kingdom { get; set; }

            [DataMember(Name = "phylum")]
            public string phylum { get; set; }

            /// <summary>
            /// The JSON key "class" is a C# keyword, so the property takes another name while the
            /// DataMember Name keeps the binding. Order, family, genus and species follow the same
            /// pattern.
            /// </summary>
            [DataMember(Name = "class")]
            public string className { get; set; }

            [DataMember(Name = "order")]
            public string orderName { get; set; }

            [DataMember(Name = "family")]
            public string familyName { get; set; }

            [DataMember(Name = "genus")]
            public string genusName { get; set; }

            [DataMember(Name = "species")]
            public string speciesName { get; set; }
            
        }        
}
