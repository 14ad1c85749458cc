/*
 * Wraps a map operation list with a display name, an ID, a fixed unique ID, visibility, and custom
 * colour and sample settings copied from MapProperties. The constructors first seed those settings
 * from MapProperties and then copy the base list's data. Every loader builds the base list first
 * and then adds the extra fields on top. Two save routes must stay in step: XML, which adds a
 * CustomizableMapMacroOpListProps element under the MapMakerMapOpList root, and byte packing,
 * which appends the extra fields after the base bytes in a fixed order. Packed data whose class
 * version is above VersionClassNum is refused with ModestRMapNewerFileFormat.
 */
using ModestRLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace TorleNo
{
    [Serializable]
    public class CustomizableMapMacroOpList : MapMacroOperationList
    {
        #region Constant(s)
        /// <summary>
        /// ToXML and Pack both write this value, and UnPack compares the stored class version
        /// against it.
        /// </summary>
        const int VersionClassNum = 1;
        #endregion Constant(s)

        #region Member Variables
        /// <summary>
        /// Written to the CustomizableMapMacroOpList attribute and into packed data. The copying
        /// constructor overwrites it with the source list's value.
        /// </summary>
        public int FormatVERSIONNUMBER = 1;
        public CustomMapMacroProperties CustomProperties = new CustomMapMacroProperties();
        public RasteredMapData RasteredMapDataRecord = null;

        private bool _Visible = true;
        /// <summary>
        /// Only the public constructors set this; the private constructor leaves it null.
        /// </summary>
        private MapProperties mapProperties;
        private string name = "ModestR Map";
        /// <summary>
        /// Starts as a new GUID, but unlike _UniqueID it can be replaced through ID, for example by
        /// the species name when a taxonomy is present.
        /// </summary>
        private string sID = Guid.NewGuid().ToString();
        private string _UniqueID = Guid.NewGuid().ToString(); // some unique identifier that will never change
        #endregion Member Variables

        private CustomizableMapMacroOpList()
            : base()
        {
            _Visible = true;
        }
        public CustomizableMapMacroOpList(MapProperties mapProperties)
        {
            this.mapProperties = mapProperties;
            // A new dictionary is built, so each polygon type gets its own PresenceColor wrapping
            // the colour mapProperties held at construction time. Adding to or editing this
            // dictionary leaves ColorArrayPolygonType untouched.
            CustomProperties.PresenceColors = new System.Collections.Generic.Dictionary<PolygonType, CustomMapMacroProperties.PresenceColor>();
            foreach (KeyValuePair<PolygonType, Color> c in mapProperties.ColorArrayPolygonType)
            {
                CustomProperties.PresenceColors.Add(c.Key, new CustomMapMacroProperties.PresenceColor(c.Value));
            }
            CustomProperties.ColorCorrectSample = mapProperties.ColorCorrectSample;
            CustomProperties.ColorErrorSample = mapProperties.ColorErrorSample;
            CustomProperties.ColorManuallyCorrectSample = mapProperties.ColorManuallyCorrectSample;
            CustomProperties.ColorManuallyIncorrectSample = mapProperties.ColorManuallyIncorrectSample;
            CustomProperties.SamplesTransparency = mapProperties.SamplesTransparency;
        }

        public CustomizableMapMacroOpList(MapMacroOperationList MapMacroOperationList, MapProperties mapProperties)
            : this(mapProperties)
        {
            // The chained this(mapProperties) call has already run, so the colours are seeded
            // before the base list's data is copied over them.
            FormatVERSIONNUMBER = MapMacroOperationList.FormatVERSIONNUMBER;
            if (MapMacroOperationList.MapTaxonomy != null)
            {
                // Name and ID both become the species name. Going through the setters also sets
                // _AnyModified.
                this.Name = MapMacroOperationList.MapTaxonomy.Especie;
                this.ID = MapMacroOperationList.MapTaxonomy.Especie;
            }
            DatabaseFile = MapMacroOperationList.DatabaseFile;
            taxoMap = MapMacroOperationList.MapTaxonomy;
            ListaOps = MapMacroOperationList.getList();
            _ContainsDependentMapData = MapMacroOperationList.ContainsDependentMapData;
            samplesHaveBeenRechecked = MapMacroOperationList.SamplesHaveBeenRechecked;
        }

        #region Public API Access
        public MapProperties MapProperties
        {
            get { return mapProperties; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; _AnyModified = true; }
        }
        public string ID
        {
            get { return sID; }
            set { sID = value; _AnyModified = true; }
        }
        public string UniqueID
        {
            get { return _UniqueID; } // unlike 'ID', there is no set, it never changes
        }
        public bool Visible
        {
            get { return _Visible; }
            set { _Visible = value; }
        }

        public void SetSampleSize(int newsize)
        {
            // Every operation returned by GetSampleOps(false) gets the same marker size.
            foreach (MapFillSampleOperation op in GetSampleOps(false))
                op.MarkerSize = newsize;
        }
        public int GetSampleSize()
        {
            // Returns the largest marker size among the sample operations, but never less than
            // 100. For example, sizes 40 and 150 give 150, while sizes 40 and 60 give 100.
            int val = 100;
            foreach (MapFillSampleOperation op in GetSampleOps(false))
                val = val > op.MarkerSize ? val : op.MarkerSize;
            return val;
        }
        #endregion Public API Access
        #region Object to XML Serialization

        public override void SaveMacroToFile(string fileName, Taxonomia taxo)
        {
            // The taxo overloads store taxo in taxoMap before delegating, so later calls without
            // taxo still carry it.
            taxoMap = taxo;
            SaveMacroToFile(fileName);
        }
        public override void SaveMacroToFile(string fileName)
        {
            this.ToXML().Save(fileName);
        }

        public override string ToString(Taxonomia taxo)
        {
            taxoMap = taxo;
            return ToString();
        }
        public override string ToString()
        {
            StringWriter sw = new StringWriter();
            this.ToXML().Save(sw);
            return sw.ToString();
        }

        public override XDocument ToXML(Taxonomia taxo)
        {
            taxoMap = taxo;
            return ToXML();
        }
        public override XDocument ToXML()
        {
            // The base XML supplies the MapMakerMapOpList root. The two attributes set here are
            // what FromXML checks before it reads the props element.
            XDocument doc = base.ToXML();

            doc.Element("MapMakerMapOpList").SetAttributeValue("CustomizableMapMacroOpList", FormatVERSIONNUMBER);
            doc.Element("MapMakerMapOpList").SetAttributeValue("ClassVersion", VersionClassNum);

            XElement cmmoo = new XElement("CustomizableMapMacroOpListProps");
            cmmoo.Add(new XElement("Name", Name));
            cmmoo.Add(new XElement("ID", ID));
            cmmoo.Add(new XElement("UniqueID", _UniqueID));
            cmmoo.Add(CustomProperties.ToXML());
            doc.Element("MapMakerMapOpList").Add(cmmoo);

            return doc;
        }
        #endregion Object to XML Serialization

        #region XML to Object Unserialization
        public static CustomizableMapMacroOpList FromXML(string XmlData, MapProperties mapProperties)
        {
            XElement doc = XElement.Parse(XmlData);
            return FromXML(doc, mapProperties);
        }
        public static CustomizableMapMacroOpList FromXML(XElement MapOpList, MapProperties mapProperties)
        {
            // The base list is parsed first. A null result means there is no list, and that null
            // is returned straight away.
            MapMacroOperationList mmol = MapMacroOperationList.FromXML(MapOpList, mapProperties);
            if (mmol == null)
                return null;
            CustomizableMapMacroOpList cmmol = new CustomizableMapMacroOpList(mmol, mapProperties);

            if (MapOpList.Attribute("CustomizableMapMacroOpList") != null)
            {
                // Only format value "1" is read. Any other value, or a missing attribute, leaves
                // Name, ID, UniqueID and the colours as the constructor set them.
                if (MapOpList.Attribute("CustomizableMapMacroOpList").Value == "1")
                {
                    XElement cmmolEl = MapOpList.Element("CustomizableMapMacroOpListProps");
                    if (cmmolEl != null)
                    {
                        cmmol.Name = cmmolEl.Element("Name").Value;
                        cmmol.ID = cmmolEl.Element("ID").Value;
                        // Assigned to the field directly because UniqueID has no setter. This
                        // keeps the identity stored in the file instead of the fresh GUID.
                        cmmol._UniqueID = cmmolEl.Element("UniqueID").Value;
                        cmmol.CustomProperties = CustomMapMacroProperties.FromXML(cmmolEl);
                    }
                }
            }

            return cmmol;
        }

        public static CustomizableMapMacroOpList LoadMacroFromFile(string fileName, MapProperties mapProperties)
        {
            TextReader tr = new StreamReader(fileName);
            string fileData = tr.ReadToEnd();
            tr.Close();
            return FromString(fileData, mapProperties);
        }

        public static CustomizableMapMacroOpList FromString(string data, MapProperties mapProperties)
        {
            // Only text that starts with an XML declaration or the MapMakerMapOpList root is
            // accepted. Anything else, including text with leading whitespace, throws.
            if (data.StartsWith("<?xml") || data.StartsWith("<MapMakerMapOpList"))
            {
                return FromXML(data, mapProperties);
            }
            else
            {
                throw (new System.Exception("Error: not supported format reading MapMacroOperationList:FromString"));
            }
        }
        #endregion XML to Object Unserialization

        #region ConsolidateMacroOps
        new public CustomizableMapMacroOpList Consolidate()
        {
            // base.Consolidate() supplies the merged operations, which are wrapped again with the
            // same mapProperties. Name, ID, CustomProperties and the raster record are then
            // carried over.
            CustomizableMapMacroOpList cmmol = new CustomizableMapMacroOpList(base.Consolidate(), mapProperties);
            cmmol.CustomProperties = CustomProperties;
            cmmol.name = name;
            cmmol.sID = sID;
            cmmol._UniqueID = _UniqueID;
            cmmol.RasteredMapDataRecord = RasteredMapDataRecord;
            return cmmol;
        }
        #endregion ConsolidateMacroOps

        #region Pack / Unpack

        public static new CustomizableMapMacroOpList UnPack(byte[] packdata, MapProperties mapProperties)
        {
            int pos = 0;
            // pos moves past the base bytes, so the extra fields are read starting where the base
            // data ends.
            MapMacroOperationList mmol = MapMacroOperationList.UnPack(packdata, mapProperties, ref pos);
            if (mmol == null) { return null; }
            CustomizableMapMacroOpList cmmol = new CustomizableMapMacroOpList(mmol, mapProperties);
            // Data that ends right after the base list has no extra fields. It is returned with
            // the colours seeded from mapProperties and the fresh GUIDs from construction.
            if (pos == packdata.Length) { return cmmol; }

            // Reads in exactly the order Pack writes: tag string, format version, class version,
            // then name, ID, unique ID and the custom properties byte vector.
            string textCustomizableMapMacroOpList = ModestRLib.PackHelper.ReadString(packdata, ref pos);
            int versionFormat = ModestRLib.PackHelper.ReadInt(packdata, ref pos);
            int versionClass = ModestRLib.PackHelper.ReadInt(packdata, ref pos);
            // With VersionClassNum at 1, a stored class version of 2 throws before any field is
            // assigned.
            if (versionClass > VersionClassNum)
            {
                throw new ModestRMapNewerFileFormat();
            }
            cmmol.Name = ModestRLib.PackHelper.ReadString(packdata, ref pos);
            cmmol.ID = ModestRLib.PackHelper.ReadString(packdata, ref pos);
            cmmol._UniqueID = ModestRLib.PackHelper.ReadString(packdata, ref pos);
            cmmol.CustomProperties = CustomMapMacroProperties.UnPack(ModestRLib.PackHelper.ReadByteVector(packdata, ref pos));

            return cmmol;
        }

        public override byte[] Pack()
        {
            List<byte> packlst = new List<byte>();
            // Base bytes come first so that UnPack can pass the same array to
            // MapMacroOperationList.UnPack and carry on from the position where it stops.
            packlst.AddRange(base.Pack().ToList());

            PackHelper.AddStringToPack(packlst, "CustomizableMapMacroOpList");
            PackHelper.AddIntToPack(packlst, FormatVERSIONNUMBER);
            PackHelper.AddIntToPack(packlst, VersionClassNum);

            PackHelper.AddStringToPack(packlst, Name);
            PackHelper.AddStringToPack(packlst, ID);
            PackHelper.AddStringToPack(packlst, _UniqueID);
            // The custom properties are written as one byte vector, which UnPack reads back with
            // ReadByteVector and CustomMapMacroProperties.UnPack.
            PackHelper.AddByteVectorToPack(packlst, CustomProperties.Pack());

            return packlst.ToArray();
        }

        #endregion Pack / Unpack
    }
}
