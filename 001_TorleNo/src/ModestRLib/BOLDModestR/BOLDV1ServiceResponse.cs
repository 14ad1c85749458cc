/*
 * Data contracts that DataContractJsonSerializer fills from the JSON of a name search: a count
 * plus an array of matched taxa, each with ids, rank, parent and a nested representative image.
 * Each DataMember Name binds a property to its JSON key, so a property can be renamed but the Name
 * strings must match the response text exactly.
 */
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace ModestRLib.BOLDModestR
{
    /// <summary>
    /// Only the top_matched_names array and the total_matched_names count are read; entry 0 is
    /// taken as the best match only when both show at least one name.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class BOLDSpeciesSearchResponse
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "top_matched_names")]
        public BOLDSpeciesMatchedName[] top_matched_names { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "total_matched_names")]
        public int total_matched_names { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute()]
    public class BOLDSpeciesMatchedName
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "taxid")]
        public int taxid { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "taxon")]
        public string taxon { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "tax_rank")]
        public string tax_rank { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "tax_division")]
        public string tax_division { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "parentid")]
        public int parentid { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "parentname")]
        public string parentname { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "taxonrep")]
        public string taxonrep { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "representitive_image")]
        public BOLDRepresentitive_image representitive_image { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "specimenrecords")]
        public int specimenrecords { get; set; }
    }

    /// <summary>
    /// Because this is a struct, a matched name whose JSON lacks this object still holds a default
    /// value with image null, not a null reference.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public struct BOLDRepresentitive_image
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "image")]
        public string image { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute(Name = "apectratio")]
        public double apectratio { get; set; }

        /// <summary>
        /// Not a data member, so it is computed on each read and never serialized. With image
        /// "a.jpg" it yields URLBOLDPics + "/a.jpg"; with image null it yields URLBOLDPics followed
        /// by a bare slash.
        /// </summary>
        public string ImageURL { 
            get { return BOLDV1ServiceParser.URLBOLDPics + "/" + image; } 
        }
    }

   

}
