/*
 * Records one user edit on the map and turns it into compact bytes or XML and back. The record
 * holds the drawn outline, the IDs of the map objects it touched, the resulting polygons, and
 * text, size, colour and status values. The property setters raise two flags, MapModified and
 * AnyModified, and both flags travel through every save and load. The byte form starts with a
 * header of a version int and a type byte. UnPack and FromXML read that type first and hand
 * AddSample and Text records to their own classes; every other type is rebuilt here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Globalization;
using ModestRLib;
using ModestRLib.Geometry;
using ClipperLib;

namespace TorleNo
{
    /// <summary>
    /// A MapOperationReg stores the information about one single change done by the user in
    /// the Map.
    /// IT IS IMPORTANT THAT THIS CLASS BE SERIALIZABLE, SINCE IT IS ONE OF THE CLASSES THAT
    /// IS SAVED TO AND RETRIEVED FROM THE DATABASE
    /// </summary>
    [Serializable()]
    public class MapOperationReg
    {

        /// <summary>
        /// Always written as the first int of the header by AddHeader. On reading, ReadHeader
        /// returns it as the version but UnPackAndFill does not act on it.
        /// </summary>
        protected const int VERSION = 4;

        /// <summary>
        /// The points of the polygon (outline) that defines the zone that has
        /// been changed due to the operation requested. Polygon is closed (last
        /// point is not the same as the first)
        /// </summary>
        protected List<PointF> _UserSeleccionPoints;

        /// <summary>
        /// List containing the Ids ( "graphobject ids" ) of the polygons
        /// in the map that are being modified by this operation. This 
        /// is the list of things that changed on the map by this operation.
        /// The operation was applied to these IDs, and any changes caused
        /// ( splits are one such case ) will be in ExPolygonList
        /// </summary>
        protected List<long> _GraphObjectIDSelection;

        /// <summary>
        /// The polygons that were "the result of this operation", i.e. what
        /// changed in this step/operation/word and why.
        /// </summary>
        protected List<ExPolygonF> _ResultingExPolygonList;

        /// <summary>
        /// Plain accessors. Setting these from outside changes no other field, unlike the setters
        /// further down.
        /// </summary>
        public bool MapModified
        {
            get { return _MapModified; }
            set { _MapModified = value; }
        }
        public bool AnyModified
        {
            get { return _AnyModified; }
            set { _AnyModified = value; }
        }
        /// <summary>
        /// Two records match only if all of these agree: the same type, the same selection points
        /// in the same order, and results that match one by one through ExPolygonF.Equals. Text
        /// records must also share Text and Size, and Point records must share Color. No other
        /// field is compared.
        /// </summary>
        public virtual bool IsEqualTo( MapOperationReg otherOpReg)
        {

            if (otherOpReg.OpType != OpType) return false;
            // Points are compared by index with exact float equality. So [(1,2),(3,4)] and
            // [(3,4),(1,2)] are unequal, and so are 1.0f and 1.0000001f.
            if ((_UserSeleccionPoints != null) && (otherOpReg._UserSeleccionPoints != null))
            {
                if (_UserSeleccionPoints.Count != otherOpReg._UserSeleccionPoints.Count) return false;
                int i = 0; 
                foreach (PointF p in _UserSeleccionPoints)
                {
                    PointF po = otherOpReg._UserSeleccionPoints[i];
                    if (po.X != p.X) return false;
                    if (po.Y != p.Y) return false;
                    i++;
                }
            }
            else if ((_UserSeleccionPoints != null) || (otherOpReg._UserSeleccionPoints != null)) return false;


            if ((_ResultingExPolygonList != null) && (otherOpReg._ResultingExPolygonList != null))
            {
                if (_ResultingExPolygonList.Count != otherOpReg._ResultingExPolygonList.Count) return false;
                int i = 0;
                foreach (ExPolygonF p in _ResultingExPolygonList)
                {
                    ExPolygonF po = otherOpReg._ResultingExPolygonList[i];
                    if (!p.Equals(po)) return false;
                    i++;
                }
            }
            else if ((_ResultingExPolygonList != null) || (otherOpReg._ResultingExPolygonList != null)) return false;

            switch (OpType)
            {
                case OperationType.Text:
                    if (otherOpReg.Text != Text) return false;
                    if (_Size != otherOpReg._Size) return false;
                    break;
                case OperationType.Point:
                    if (otherOpReg._Color != _Color) return false;
                    break;
            }
            return true;

        }

        /// <summary>
        /// Copies every scalar field from op and marks this record as changed, whatever op's own
        /// flags were. With deepCopy false, the three lists are shared with op, so adding to a list
        /// through either record shows in both.
        /// </summary>
        public virtual void CopyFrom( MapOperationReg op, bool deepCopy = false)
        {
            // Both flags are forced true here instead of being copied from op.
            _MapModified = true;
            _AnyModified = true;
            OpType = op.OpType;
            _Text = op._Text;
            _Size = op._Size;
            _Color = op._Color;
            _Consolidated = op._Consolidated;
            _Borrada = op._Borrada;
            _ErrorFlag = op._ErrorFlag;
            if (!deepCopy)
            {
                _UserSeleccionPoints = op._UserSeleccionPoints;
                _GraphObjectIDSelection = op._GraphObjectIDSelection;
                _ResultingExPolygonList = op._ResultingExPolygonList;
            }
            else
            {
                if (op._GraphObjectIDSelection != null)
                    _GraphObjectIDSelection = new List<long>(op._GraphObjectIDSelection);
                else _GraphObjectIDSelection = null;
                if (op._UserSeleccionPoints != null)
                {
                    _UserSeleccionPoints = new List<PointF>();
                    foreach (PointF p in op._UserSeleccionPoints)
                    {
                        _UserSeleccionPoints.Add(new PointF( p.X, p.Y));
                    }
                }
                else _UserSeleccionPoints = null;
                if( op._ResultingExPolygonList != null)
                {
                    _ResultingExPolygonList = new List<ExPolygonF>();
                    foreach (ExPolygonF p in op._ResultingExPolygonList)
                    {
                        // The deep copy builds a new result list but puts the same ExPolygonF
                        // values from op into it.
                        _ResultingExPolygonList.Add( p);
                    }
                }
                else _ResultingExPolygonList = null;
            }
        }

        /// <summary>
        /// Backs Deleted and is saved under the name "Deleted" in XML.
        /// </summary>
        protected bool _Borrada = false;
        protected bool _MapModified = false;
        protected bool _AnyModified = false;

        public bool Deleted
        {
            get
            {
                return _Borrada;
            }
            // This setter and those of Text, Size, Color, ErrorFlag and ExPolygonList assign
            // MapModified rather than OR it. So setting any of them can also clear MapModified
            // when OperationTypeUtils.OperationModifyDistribData returns false for the current
            // type. Set OperationType before the other properties.
            set
            {
                _Borrada = value;
                _MapModified = OperationTypeUtils.OperationModifyDistribData(this.OperationType); ;
                _AnyModified = true;
            }
        }

        /// <summary>
        /// Constructors, factories and the unpack code write this field directly, which leaves both
        /// flags untouched. The OperationType property also recomputes them.
        /// </summary>
        protected OperationType OpType;

        public OperationType OperationType
        {
            get { return OpType; }
            set { 
                OpType = value;
                _MapModified = OperationTypeUtils.OperationModifyDistribData(OpType);
                _AnyModified = true;
            }
        }
        protected string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                _Text = value;
                _MapModified = OperationTypeUtils.OperationModifyDistribData(this.OperationType); ;
                _AnyModified = true;
            }
        }


        protected float _Size;
        public float Size
        {
            get { return _Size; }
            set
            {
                _Size = value;
                _MapModified = OperationTypeUtils.OperationModifyDistribData(this.OperationType); ;
                _AnyModified = true;
            }
        }

        protected int _Color;
        public int Color
        {
            get { return _Color; }
            set
            {
                _Color = value;
                _MapModified = OperationTypeUtils.OperationModifyDistribData(this.OperationType); ;
                _AnyModified = true;
            }
        }
        protected bool _ErrorFlag;
        public bool ErrorFlag
        {
            get { return _ErrorFlag; }
            set
            {
                _ErrorFlag = value;
                _MapModified = OperationTypeUtils.OperationModifyDistribData(this.OperationType); ;
                _AnyModified = true;
            }
        }

        /// <summary>
        /// Unlike the other setters, this one never changes MapModified. It only marks AnyModified.
        /// </summary>
        protected bool _Consolidated;
        public bool Consolidated
        {
            get { return _Consolidated; }
            set
            {
                _Consolidated = value;
                _AnyModified = true;
            }
        }
        public List<PointF> UserSeleccion
        {
            get { return _UserSeleccionPoints; }
            set { 
                // Stores a copy, so later changes to the caller's list do not reach this record. A
                // null value throws ArgumentNullException from the List constructor.
                _UserSeleccionPoints=new List<PointF>(value);
                _AnyModified = true;
            }
        }

        public List<long> PolygonSelection
        {
            get { return _GraphObjectIDSelection; }
            set { 
                // Stores the caller's list itself, not a copy.
                _GraphObjectIDSelection = value;
                _AnyModified = true;
            }
        }

        public long GraphObjectID
        {
            // Returns only the first ID. It throws if the selection list is null or empty.
            get { return _GraphObjectIDSelection[0]; }
            set { 
                _AnyModified = true;
                // Replaces the whole selection with a one-element list. Any IDs from
                // PolygonSelection are lost.
                _GraphObjectIDSelection = new List<long>();
                _GraphObjectIDSelection.Add(value);
            }
        }
        

        /// <summary>
        /// Stores the caller's list itself. It is read by Pack and ToXML.
        /// </summary>
        public List<ExPolygonF> ExPolygonList
        {
            get { return _ResultingExPolygonList; }
            set
            {
                _ResultingExPolygonList = value;
                _MapModified = OperationTypeUtils.OperationModifyDistribData(this.OperationType); ;
                _AnyModified = true;
            }
        }

        /// <summary>
        /// Creates an empty MapOperation
        /// </summary>
        public MapOperationReg()
        {
            // The result list, Color and both flags keep their defaults: null, 0 and false. UnPack
            // and FromXML start from this state before filling the fields.
            _UserSeleccionPoints = null;
            _GraphObjectIDSelection = null;
            OpType = OperationType.None;
            _Text = "";
            _Size = 0;
            _Consolidated = false;
            _Borrada = false;
        }

        public MapOperationReg(IEnumerable<PointF> seleccion, OperationType op)
        {
            if (seleccion != null)
            {
                // A null selection leaves the points null, and Pack and ToXML then write no
                // points.
                _UserSeleccionPoints = new List<PointF>();
                _UserSeleccionPoints.AddRange(seleccion);
            }
            _GraphObjectIDSelection = null;
            OpType = op;
            _Text = "";
            _Size = 0;
            _Consolidated = false;
            _Borrada = false;
        }

        public MapOperationReg(IEnumerable<PointF> seleccion, OperationType op,
                               long PolySelection, IEnumerable<ExPolygonF>ExPolList)
        {
            if (seleccion != null)
            {
                _UserSeleccionPoints = new List<PointF>();
                _UserSeleccionPoints.AddRange(seleccion);
            }
            // Wraps the single object ID in a one-element list. When the result polygons are
            // given, they are copied into a new list.
            _GraphObjectIDSelection = new List<long>();
            if (ExPolList != null) _ResultingExPolygonList = ExPolList.ToList<ExPolygonF>();
            _GraphObjectIDSelection.Add( PolySelection);
            OpType = op;
            _Consolidated = false;
            _Borrada = false;
        }


        public MapOperationReg( IEnumerable<PointF> seleccion, OperationType op, 
                                List<long>graphobjectIDs,
                                float size, int color, bool Errorflag)
        {
            if (seleccion != null)
            {
                _UserSeleccionPoints = new List<PointF>();
                _UserSeleccionPoints.AddRange(seleccion);
            }
            // Keeps the caller's ID list by reference, while the points are copied.
            _GraphObjectIDSelection =  graphobjectIDs;
            _ResultingExPolygonList = null;
            OpType = op;
            _Size = size;
            _Color = color;
            _ErrorFlag = Errorflag;
            _Consolidated = false;
            _Borrada = false;
        }
        public MapOperationReg(IEnumerable<PointF> seleccion, OperationType op,
                               long graphobjectID, float size,int color)
        {
            if (seleccion != null)
            {
                _UserSeleccionPoints = new List<PointF>();
                _UserSeleccionPoints.AddRange(seleccion);
            }
            _GraphObjectIDSelection = new List<long>();
            _GraphObjectIDSelection.Add( graphobjectID);
            _ResultingExPolygonList = null;
            OpType = op;
            _Size = size;
            _Color = color;
            _Consolidated = false;
            _Borrada = false;
        }
        public MapOperationReg(IEnumerable<PointF> seleccion, OperationType op,
                               long graphobjectID,
                               string t, float size)
        {
            if (seleccion != null)
            {
                _UserSeleccionPoints = new List<PointF>();
                _UserSeleccionPoints.AddRange(seleccion);
            }
            _ResultingExPolygonList = null;
            _GraphObjectIDSelection = new List<long>();
            _GraphObjectIDSelection.Add( graphobjectID);
            OpType = op;
            _Text=t;
            _Size = size;
            _Consolidated = false;
            _Borrada = false;
        }

        public MapOperationReg( IEnumerable<PointF> seleccion, OperationType op,
                                IEnumerable<long> PolySelection, IEnumerable<ExPolygonF> ExPolList)
        {
            if (seleccion != null)
            {
                _UserSeleccionPoints = new List<PointF>();
                _UserSeleccionPoints.AddRange(seleccion);
            }
            // Both ExPolList and PolySelection must be non-null. The LINQ ToList call and the List
            // constructor throw on null, and each is copied into a new list.
            _ResultingExPolygonList = ExPolList.ToList<ExPolygonF>();
            _GraphObjectIDSelection = new List<long>( PolySelection);
            OpType = op;
            _Consolidated = false;
            _Borrada = false;
        }

        public static MapOperationReg CreatePlacemarkOp(PointF seleccion, float size, int color)
        {
            // Wraps the one point in a list and uses the overload below.
            IEnumerable<PointF> sel = new PointF[] { seleccion}.ToList<PointF>();
            return CreatePlacemarkOp(sel, size, color);
        }

        public static MapOperationReg CreatePlacemarkOp(IEnumerable<PointF> seleccion, float size,int color)
        {
            // Fields are written directly after the default constructor, so MapModified and
            // AnyModified stay false.
            MapOperationReg mr = new MapOperationReg();
            if (seleccion != null)
            {
                mr._UserSeleccionPoints = new List<PointF>();
                mr._UserSeleccionPoints.AddRange(seleccion);
            }
            mr._GraphObjectIDSelection = null;
            mr._ResultingExPolygonList = null;
            mr.OpType = OperationType.Point;
            mr._Size = size;
            mr._Color = color;
            mr._ErrorFlag = false;
            mr._Consolidated = false;
            mr._Borrada = false;
            return mr;
        }

        public static MapTextAddReg CreateTextOp(IEnumerable<PointF> seleccion, string text, int color, Font fontStyle)
        {
            MapTextAddReg mr = new MapTextAddReg();
            if (seleccion != null)
            {
                mr._UserSeleccionPoints = new List<PointF>();
                mr._UserSeleccionPoints.AddRange(seleccion);
            }
            mr.Text = text;
            mr._GraphObjectIDSelection = null;
            mr._ResultingExPolygonList = null;
            mr.OpType = OperationType.Text;
            // The label size comes from the font, for example 12 for a 12-point font, and is saved
            // in Size like any other record.
            mr._Size = fontStyle.Size;
            mr._Color = color;
            mr._ErrorFlag = false;
            mr._Consolidated = false;
            mr._Borrada = false;
            // Holds its own clone of the font, so the caller may dispose fontStyle afterwards.
            mr.FontSettings = (Font)fontStyle.Clone();
            return mr;
        }

        /// <summary>
        /// Adds to a packdata list th name and version, so that we can recover the original class
        /// </summary>
        /// <param name="packdata"></param>
        protected void AddHeader(List<byte> packdata)
        {
            // Header layout: the version as an int, then the operation type as one byte. UnPack
            // reads this layout to choose the class that decodes the rest, so every subclass's
            // Pack must begin with it.
            PackHelper.AddIntToPack(packdata, VERSION);
            PackHelper.AddByteToPack(packdata, OperationTypeUtils.ToByte(OpType));
        }

        /// <summary>
        /// Creates a byte array as a "package" with all the information from the
        /// operation
        /// </summary>
        /// <returns></returns>
        public virtual byte[] Pack()
        {
            // The write order here must match the read order in UnPackAndFill exactly. The order
            // is: header, text, size, colour, three status bools, the points block, the polygon
            // block, then both flags.
            List<byte> packedData = new List<byte>();
            AddHeader(packedData);
            // for all types
            PackHelper.AddStringToPack(packedData, _Text);
            PackHelper.AddDoubleToPack(packedData, _Size);
            PackHelper.AddIntToPack(packedData, _Color);
            PackHelper.AddBoolToPack(packedData, _ErrorFlag);
            PackHelper.AddBoolToPack(packedData, _Borrada);
            PackHelper.AddBoolToPack(packedData, _Consolidated);
            // the user's .. 
            if ((_UserSeleccionPoints != null) && (_UserSeleccionPoints.Count > 0))
            {
                PackHelper.AddBoolToPack(packedData, true);
                PackHelper.AddPointFArrayToPack(packedData, _UserSeleccionPoints.ToArray<PointF>());
            }
            else
            {
                PackHelper.AddBoolToPack(packedData, false);
            };

            // A non-null but empty polygon list is still written as present.
            if( ExPolygonList != null)
            {
                PackHelper.AddBoolToPack( packedData, true);
                PackHelper.AddByteVectorToPack( packedData, ExPolygonF.PackList(ExPolygonList).ToArray());
            }
            else
            {
                PackHelper.AddBoolToPack( packedData, false);
            }

            PackHelper.AddBoolToPack(packedData, _MapModified);
            PackHelper.AddBoolToPack(packedData, _AnyModified);
            return packedData.ToArray();
        }

        /// <summary>
        /// reads only the first few bits of the packed data (header) and returns version and OperationTYpe
        /// </summary>
        /// <param name="packedData"></param>
        /// <param name="index"></param>
        /// <param name="version"></param>
        /// <param name="OpType"></param>
        protected static void ReadHeader(byte[] packedData, ref int index, out int version, out OperationType OpType)
        {
            // The index always restarts at 0, so the header must sit at the very start of the
            // array whatever index the caller passes in.
            index = 0;
            version = PackHelper.ReadInt(packedData, ref index);
            OpType = (OperationTypeUtils.FromByte(PackHelper.ReadByte(packedData, ref index)));
        }

        public static MapOperationReg UnPack(byte[] packedData)
        {
            // read header:
            int index = 0;
            int version;
            OperationType opType;
            // The header is read only to pick the type. Each branch decodes from the start again.
            ReadHeader(packedData, ref index, out version, out opType);

            if (opType == OperationType.AddSample)
            {

                MapFillSampleOperation fr =
                         MapFillSampleOperation.UnPack(packedData);
                return fr;
            }
            else if (opType == OperationType.Text)
            {

                MapTextAddReg fr =
                         MapTextAddReg.UnPack(packedData);
                return fr;
            }
            else
            {
                /// creates
                MapOperationReg op = new MapOperationReg();

                // UnPackAndFill reads the header a second time, and ReadHeader returns the index
                // to 0 anyway.
                index = 0;
                op.UnPackAndFill(packedData, ref index);
                return op;
            }
        }

        /// <summary>
        /// Reads from the Packed and initalizes all variables in the MapOPerationReg
        /// </summary>
        /// <param name="packedData"></param>
        public virtual void UnPackAndFill(byte[] packedData, ref int index)
        {
            int fileVersion;
            OperationType opType;
            ReadHeader(packedData, ref index, out fileVersion, out opType);
            OpType = opType;
            _Text = PackHelper.ReadString(packedData, ref index);
            // Size was written as a double and is narrowed back to float, which returns the
            // original float value.
            _Size = (float)PackHelper.ReadDouble(packedData, ref index);
            _Color = PackHelper.ReadInt(packedData, ref index);
            _ErrorFlag = PackHelper.ReadBool(packedData, ref index);
            _Borrada = PackHelper.ReadBool(packedData, ref index);
            _Consolidated = PackHelper.ReadBool(packedData, ref index);
            if (PackHelper.ReadBool( packedData, ref index))
            {
                _UserSeleccionPoints =  PackHelper.ReadPointFArray(packedData, ref index).ToList<PointF>();
            }
            else _UserSeleccionPoints = null;
            if (PackHelper.ReadBool(packedData, ref index))
            {
                // Going through the property sets both flags as a side effect. That is why the
                // stored flags are read last: so they win.
                ExPolygonList = ExPolygonF.UnPackList(PackHelper.ReadByteVector(packedData, ref index));
            }
            else ExPolygonList = null;

            _MapModified= PackHelper.ReadBool(packedData, ref index);
            _AnyModified= PackHelper.ReadBool(packedData, ref index);
        }


        /// <summary>
        /// Converts the class to an XElement that represents the element in XML
        /// </summary>
        /// <returns></returns>
        public virtual XElement ToXML()
        {
            // Invariant formatting keeps the decimal point a '.', so 2.5 is written as "2.5" under
            // any machine culture.
            NumberFormatInfo nif = CultureInfo.InvariantCulture.NumberFormat;

            XElement XmlData = new XElement("MapMakerMapOperation",
                                         new XElement("OpType", OperationTypeUtils.ToString(OpType)),
                                         new XElement("Text", _Text),
                                         new XElement("Size", _Size.ToString(nif)),
                                         new XElement("Color", _Color.ToString(nif)),
                                         new XElement("ErrorFlag", _ErrorFlag ? "1" : "0"),
                                         new XElement("Deleted", _Borrada ? "1" : "0"),
                                         new XElement("Consolidated", _Consolidated ? "1" : "0")
                                         );
            // user's seleccion original
            if ((_UserSeleccionPoints != null) && (_UserSeleccionPoints.Count > 0))
            {
                XElement userPoints = new XElement("UserSelection");
                foreach (PointF f in _UserSeleccionPoints)
                {
                    // Points are widened to double before printing. That can show extra digits,
                    // but float.Parse in FromXML rounds them back to the same float.
                    PointD p = new PointD((double)f.X, (double)f.Y);
                    XElement pp = new XElement("Point", new XAttribute("X", p.x.ToString(nif)),
                                                        new XAttribute("Y", p.y.ToString(nif)));
                    userPoints.Add(pp);
                }
                XmlData.Add(userPoints);
            }

            //poly results
            if (ExPolygonList != null)
            {
                XElement polyPoints = new XElement("PolyResults");
                foreach (ExPolygonF f in ExPolygonList)
                {
                    polyPoints.Add(f.ToXML());
                }
                XmlData.Add(polyPoints);
            }

            // The flags are written as the ints 1 and 0, which FromXML compares against the text
            // "1".
            XmlData.Add(new XElement("MapModified", _MapModified ? 1 : 0));
            XmlData.Add(new XElement("AnyModified", _AnyModified ? 1 : 0));

            return XmlData;
        }

        public static MapOperationReg FromXML(XElement XmlData)
        {

            // Any other root element name is rejected with a plain Exception.
            if (XmlData.Name != "MapMakerMapOperation") 
                throw new Exception("Error in MapOperationReg FromXML. Node is not a  MapMakerMapOperation");


            NumberFormatInfo nif = CultureInfo.InvariantCulture.NumberFormat;
            OperationType opType = OperationTypeUtils.FromString(XmlData.Element("OpType").Value);

            // Subclasses parse their own elements. Only the remaining types are read here.
            if ( opType == OperationType.AddSample)
            {
                return MapFillSampleOperation.FromXML(XmlData);
            }
            else if (opType == OperationType.Text)
            {
                return MapTextAddReg.FromXML(XmlData);
            }
            else
            {
                MapOperationReg op = new MapOperationReg();
                // The field is written directly, so the flags stay at their defaults until the
                // MapModified and AnyModified elements below.
                op.OpType = OperationTypeUtils.FromString(XmlData.Element("OpType").Value);
                op._Text = XmlData.Element("Text").Value;
                // Parsed with invariant formatting to match ToXML.
                op._Size = float.Parse(XmlData.Element("Size").Value, nif);
                op._Color = Int32.Parse(XmlData.Element("Color").Value);

                op._ErrorFlag = Int32.Parse(XmlData.Element("ErrorFlag").Value) == 1;
                // The Consolidated and Deleted elements are optional and default to false when
                // absent.
                if (XmlData.Element("Consolidated") != null) op._Consolidated = Int32.Parse(XmlData.Element("Consolidated").Value) == 1;
                else op._Consolidated = false;

                if (XmlData.Element("Deleted") != null) op._Borrada = Int32.Parse(XmlData.Element("Deleted").Value) == 1;
                else op._Borrada = false;

                //user's selection
                if (XmlData.Element("UserSelection") != null)
                {
                    op._UserSeleccionPoints = new List<PointF>();
                    foreach (XElement ee in XmlData.Element("UserSelection").Elements("Point"))
                    {
                        PointF p = new PointF();
                        p.X = float.Parse(ee.Attribute("X").Value, nif);
                        p.Y = float.Parse(ee.Attribute("Y").Value, nif);
                        op._UserSeleccionPoints.Add(p);
                    }
                }

                // poly results
                if (XmlData.Element("PolyResults") != null)
                {
                    op._ResultingExPolygonList = new List<ExPolygonF>();
                    foreach (XElement ee in XmlData.Element("PolyResults").Elements("ExPolygonF"))
                    {
                        op._ResultingExPolygonList.Add(ExPolygonF.FromXML(ee));
                    }
                }

                // When these elements are missing, the flags keep the false set by the
                // constructor.
                if (XmlData.Element("MapModified") != null)
                {
                    op._MapModified = XmlData.Element("MapModified").Value == "1" ? true : false;
                }
                if (XmlData.Element("AnyModified") != null)
                {
                    op._AnyModified = XmlData.Element("AnyModified").Value == "1" ? true : false;
                }
                return op;
            }
        }
        public override string ToString()
        {
            // Returns the XML text produced by ToXML, so printing a record shows all of its saved
            // fields.
            return ToXML().ToString();
        }
    }
}
