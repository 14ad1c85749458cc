/*
 * Maps chart results and node trees to and from JSON with DataContractJsonSerializer. A
 * JSONNamedDatasetResults holds one named dataset: JSON strings keyed by the name of a
 * GraphDataSet value, plus string attributes. JSONDataSetCollection is a list of these, can set an
 * attribute on every item it holds, and turns the whole list into a JSON string. JSONDataSetNode
 * builds a tree in which each node has child nodes and an optional collection. A tree can be
 * written to a string, or read back from a string or a file.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;

namespace ModestRLib.MRGrapherJSON
{
    /// <summary>
    /// Only fields marked DataMember are serialized, in the order given and under the given JSON
    /// names.
    /// </summary>
    [DataContract]
    public class JSONNamedDatasetResults
    {
        [DataMember(Order = 0, Name = "dataSetName")]
        public string dataSetName;

        [DataMember(Order = 1, Name = "dataByType")]
        public Dictionary<string, string> dataByType;

        [DataMember(Order = 2, Name = "dataSetDescription")]
        public string dataSetDescription;

        [DataMember(Order = 3, Name = "dataAttributes")]
        public Dictionary<string, string> dataAttributes;

        /// <summary>
        /// The constructor creates both dictionaries. Deserialization does not run constructors, so
        /// after reading, a dictionary missing from the JSON stays null.
        /// </summary>
        public JSONNamedDatasetResults(string name)
        {
            dataSetName = name;
            dataByType = new Dictionary<string, string>();
            dataAttributes = new Dictionary<string, string>();
        }

        public void Add(GraphDataSet dtype, string JSONData)
        {
            // The key is the enum value's name. Dictionary.Add throws ArgumentException if the
            // same GraphDataSet is added twice, so each type may appear once per dataset.
            dataByType.Add(dtype.ToString(),JSONData);
        }

        public void AddAttribute(string key,string value)
        {
            // The indexer overwrites: setting the same key again replaces the old value without
            // error.
            dataAttributes[key] = value;
        }
        public void AddStyleAttribute(string value)
        {
            // Null, empty or whitespace values are ignored, so no empty ";" segments are added.
            if (string.IsNullOrWhiteSpace(value)) return; 
            if (!dataAttributes.ContainsKey("style"))
            {
                dataAttributes["style"] = value;
            }
            else
            {
                // New values are appended after a semicolon, for example "a" then "b" gives "a;b".
                // Repeats are not removed: adding "a" twice gives "a;a".
                dataAttributes["style"] = dataAttributes["style"] + ";" + value;
            }
        }
        /// <summary>
        /// Attribute key shared by AddDefaultGraphAttribute and any reader of the JSON.
        /// </summary>
        public const string DefaultGraphAttribute = "default_graph";
        public void AddDefaultGraphAttribute(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (!dataAttributes.ContainsKey(DefaultGraphAttribute))
            {
                dataAttributes[DefaultGraphAttribute] = value;
            }
            else
            {
                dataAttributes[DefaultGraphAttribute] = dataAttributes[DefaultGraphAttribute] + ";" + value;
            }

        }
    }

    //no member names
    [CollectionDataContract]
    public class JSONDataSetCollection : List<JSONNamedDatasetResults>
    {
        [DataMember(Order = 0)]
        public string description;
        
        public JSONDataSetCollection() : base() { }

        /// <summary>
        /// Applies only to the items in the list right now; items added later do not get the
        /// attribute.
        /// </summary>
        public void AddAttribute(string key, string value)
        {
            foreach (JSONNamedDatasetResults data in this)
            {
                data.AddAttribute(key, value);
            }

        }
        public void AddStyleAttribute(string value)
        {
            foreach (JSONNamedDatasetResults data in this)
            {
                data.AddStyleAttribute(value);
            }
        }
        public void AddDefaultGraphAttribute(string value)
        {
            foreach (JSONNamedDatasetResults data in this)
            {
                data.AddDefaultGraphAttribute(value);
            }
        }

        public string ToJSON()
        {
            System.Runtime.Serialization.Json.DataContractJsonSerializer s = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONDataSetCollection));

            MemoryStream ms = new MemoryStream();

            s.WriteObject(ms, this);
            // The stream must be rewound after WriteObject, or ReadToEnd would start at the end
            // and return an empty string.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            string result = sr.ReadToEnd();
            return result;
            
        }

    }

    [DataContract]
    public class JSONDataSetNode
    {
        [DataMember(Order = 0, Name = "nodeName")]
        public string nodeName;

        [DataMember(Order = 1, Name = "nodeDescrip")]
        public string nodeDescrip;

        [DataMember(Order = 2, Name = "nodeId")]
        public string nodeId;

        [DataMember(Order = 3, Name = "nodeNum")]
        public string nodeNum;

        [DataMember(Order = 4, Name = "childNodes")]
        public List<JSONDataSetNode> childNodes = new List<JSONDataSetNode>();

        [DataMember(Order = 5, Name = "datasetCollection")]
        public JSONDataSetCollection datasetCollection;

        public string ToJSON()
        {
            System.Runtime.Serialization.Json.DataContractJsonSerializer s = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONDataSetNode));

            MemoryStream ms = new MemoryStream();

            s.WriteObject(ms, this);
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            string result = sr.ReadToEnd();
            return result;
        }

        /// <summary>
        /// The writer is flushed but not disposed, because disposing it would also close the
        /// MemoryStream it returns. Position is reset to 0 so the reader starts at the first byte.
        /// </summary>
        static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        public static JSONDataSetNode ReadFromFile(string file)
        {
            string data = File.ReadAllText(file);
            return ReadFromString(data);
        }

        /// <summary>
        /// Throws whatever the serializer throws on malformed JSON. In that case the stream is not
        /// closed.
        /// </summary>
        public static JSONDataSetNode ReadFromString(string data)
        {
            
            Stream str = GenerateStreamFromString(data);
            
            System.Runtime.Serialization.Json.DataContractJsonSerializer s = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(JSONDataSetNode));

            var result = (JSONDataSetNode)s.ReadObject(str);

            str.Close();

            return result;

        }
    }
}
