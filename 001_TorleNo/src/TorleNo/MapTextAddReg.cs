/*
 * Holds a map operation that places text, adding a font (family name, italic and bold) to the
 * fields kept by the MapOperationReg base. The font is written after the base fields in both the
 * binary and the XML forms, and read back in the same order: name, then italic, then bold. Its
 * point size is not stored apart but taken from the base Size field. Setting the font marks the
 * register as changed. Reading from XML falls back to defaults when size, colour or font name are
 * missing or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using ModestRLib;
using System.Xml.Linq;
using System.Globalization;

namespace TorleNo
{
    [Serializable]
    public class MapTextAddReg : MapOperationReg
    {        
        // basic data
        private Font _FontSettings;

        // Basic constructor
        public MapTextAddReg() : base()
        {
            // Sets the type to Text, the only type that UnPack and FromXML accept from stored
            // data.
            OpType = OperationType.Text;
        }
        
        public Font FontSettings
        {
            get { return _FontSettings; }
            set
            {
                _FontSettings = value;
                // Whether the map itself counts as changed depends on the operation type, as
                // decided by OperationTypeUtils; any change still sets the general flag.
                _MapModified = OperationTypeUtils.OperationModifyDistribData(this.OperationType);
                _AnyModified = true;
            }
        }

        public override bool IsEqualTo(MapOperationReg otOpReg)
        {
            if (!(otOpReg is MapTextAddReg))
            {
                return false;
            }
            MapTextAddReg op = (MapTextAddReg)otOpReg;

            // Only type, size, colour, text and font are compared; selection points and status
            // flags play no part in equality.
            if (!(op.OpType == this.OpType)) return false;
            if (!(op.Size == this.Size)) return false;
            if (!(op.Color == this.Color)) return false;
            if (!(op.Text == this.Text)) return false;
            // Font values are compared with their own Equals, so two separate Font instances with
            // the same settings count as equal.
            if (!Equals(op.FontSettings, this.FontSettings)) return false;

            return true;
        }

        public void CopyFrom(MapTextAddReg op, bool deepCopy = false)
        {
            base.CopyFrom(op, deepCopy);

            // Cloning gives this register its own Font instance, separate from the one held by op.
            _FontSettings = (Font)op.FontSettings.Clone();

            _AnyModified = true;
        }

        public static MapTextAddReg UnPack(byte[] packedData)
        {
            int index = 0;

            int magic_number;
            OperationType type;
            // The header is read here only to check the type before any object is built.
            ReadHeader(packedData, ref index, out magic_number, out type);
            if (type != OperationType.Text)
            {
                throw new Exception("MapTextAddReg UnPack");
            }

            MapTextAddReg res = new MapTextAddReg();

            // Reinicia el índice a cero, pues ReadHeader lo avanzó.
            index = 0;
            // UnPackAndFill reads the base fields from the start and leaves index at the font data
            // that Pack appended after them.
            res.UnPackAndFill(packedData, ref index);
            // The font is first built at the stored size with regular style; the style read next
            // is applied below by building a new Font from this one.
            res._FontSettings = new Font(PackHelper.ReadString(packedData, ref index), res._Size);
            bool italic = PackHelper.ReadBool(packedData, ref index);
            bool bold = PackHelper.ReadBool(packedData, ref index);
            FontStyle fontStyle = FontStyle.Regular;

            // For example italic true and bold false gives Italic; both true gives Bold | Italic;
            // both false keeps Regular.
            if (italic | bold)
            {
                if (italic & bold)
                {
                    fontStyle = FontStyle.Bold | FontStyle.Italic;
                }
                else if (italic)
                {
                    fontStyle = FontStyle.Italic;
                }
                else
                {
                    fontStyle = FontStyle.Bold;
                }
            }
            res._FontSettings = new Font(res._FontSettings, fontStyle);

            return res;
        }

        public override byte[] Pack()
        {
            // The font fields go after the base data in the same order UnPack reads them, so the
            // two methods must change together.
            List<byte> res = base.Pack().ToList<byte>();

            PackHelper.AddStringToPack(res, _FontSettings.Name);
            PackHelper.AddBoolToPack(res, _FontSettings.Italic);
            PackHelper.AddBoolToPack(res, _FontSettings.Bold);
            
            return res.ToArray();
        }

        public override XElement ToXML()
        {
            NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;

            XElement regXml = base.ToXML();

            regXml.Add(new XElement("FontName", _FontSettings.Name));
            // Flags are written as 1 or 0, which FromXML reads back by comparing the parsed value
            // with 1.
            regXml.Add(new XElement("FontItalic", _FontSettings.Italic?1:0));
            regXml.Add(new XElement("FontBold", _FontSettings.Bold ? 1 : 0));

            return regXml;
        }
        public static MapTextAddReg FromXML(XElement XmlData)
        {
            // Only a MapMakerMapOperation node whose OpType is Text is accepted; anything else
            // throws.
            if (XmlData.Name != "MapMakerMapOperation")
                throw new Exception("Error in MapTextAddReg FromXML. Node is not a  MapMakerMapOperation");

            if (OperationTypeUtils.FromString(XmlData.Element("OpType").Value) != OperationType.Text)
            {
                throw new Exception("Error in MapTextAddReg FromXML. Node is not a  MapTextAddReg");
            }

            NumberFormatInfo nfi = CultureInfo.InvariantCulture.NumberFormat;

            MapTextAddReg res = new MapTextAddReg();

            res.OpType = OperationTypeUtils.FromString(XmlData.Element("OpType").Value);
            res._Text = XmlData.Element("Text").Value;
            try
            {
                // A missing Size element or an unparseable value both land in the catch, giving a
                // size of 10.
                res._Size = float.Parse(XmlData.Element("Size").Value, nfi);
            }
            catch
            {
                res._Size = 10;
            }
            try
            {
                // Colour is stored as an ARGB integer; when it is missing or invalid it falls back
                // to black.
                res._Color = int.Parse(XmlData.Element("Color").Value);
            }
            catch
            {
                res._Color = System.Drawing.Color.Black.ToArgb();
            }
            // ErrorFlag and Deleted must be present; unlike the optional elements, a missing one
            // throws.
            res._ErrorFlag = int.Parse(XmlData.Element("ErrorFlag").Value) == 1;
            res._Borrada = int.Parse(XmlData.Element("Deleted").Value) == 1;
            if (XmlData.Element("Consolidated") != null)
                res._Consolidated = int.Parse(XmlData.Element("Consolidated").Value) == 1;
            else
                res._Consolidated = false;

            if (XmlData.Element("UserSelection") != null)
            {
                res._UserSeleccionPoints = new List<PointF>();

                foreach (XElement punto in XmlData.Element("UserSelection").Elements("Point"))
                {
                    PointF po = new PointF();
                    po.X = float.Parse(punto.Attribute("X").Value, nfi);
                    po.Y = float.Parse(punto.Attribute("Y").Value, nfi);
                    res._UserSeleccionPoints.Add(po);
                }
            }

            // A generic sans-serif font at the stored size is the default when FontName is absent.
            res._FontSettings = new Font(FontFamily.GenericSansSerif, res._Size){ };
            if (XmlData.Element("FontName") != null)
            {
                try
                {
                    res._FontSettings = new Font(XmlData.Element("FontName").Value, res._Size);
                }
                catch
                {
                    // If a font cannot be built from the stored name, the generic sans-serif font
                    // is used instead.
                    res._FontSettings = new Font(FontFamily.GenericSansSerif, res._Size);
                }
            }
            bool italic = false;
            if (XmlData.Element("FontItalic") != null)
            {
                italic = int.Parse(XmlData.Element("FontItalic").Value) == 1;
            }
            bool bold = false;
            if (XmlData.Element("FontBold") != null)
            {
                bold = int.Parse(XmlData.Element("FontBold").Value) == 1;
            }
            FontStyle fontStyle = FontStyle.Regular;
            // Same mapping from the two flags to a style as in UnPack.
            if (italic | bold)
            {
                if (italic & bold)
                {
                    fontStyle = FontStyle.Bold | FontStyle.Italic;
                }
                else if (italic)
                {
                    fontStyle = FontStyle.Italic;
                }
                else
                {
                    fontStyle = FontStyle.Bold;
                }
            }
            res._FontSettings = new Font(res._FontSettings, fontStyle);

            // The flags are set only when the element exists and its text is exactly "1";
            // otherwise they keep the values set by the constructor.
            if (XmlData.Element("MapModified") != null) { res._MapModified = XmlData.Element("MapModified").Value == "1"; }
            if (XmlData.Element("AnyModified") != null) { res._AnyModified = XmlData.Element("AnyModified").Value == "1"; }

            return res;
        }

        // para poder depurar lo que contiene cada registro
        public override String ToString()
        {
            // Returns the XML form as text, so the output shows every field that ToXML writes.
            return ToXML().ToString();            
        }

    }
}
