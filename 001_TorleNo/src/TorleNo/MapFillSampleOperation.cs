/*
 * Represents one sample point placed on a map: its coordinates, the habitat types chosen for it,
 * the subset found valid there, depth, elevation, abundance, an occurrence identifier and
 * timestamps. Validity is decided in one of two ways. A manually set sample keeps the validity it
 * was given, while a dynamic one is tested by CheckSample against a rasterized habitat map, which
 * records the map version and the habitat found. Property setters and the check methods raise the
 * inherited _MapModified and _AnyModified flags. The same state round-trips through a versioned
 * binary layout (Pack/UnPack, PackList/UnPackList) and through an XML element (ToXML/FromXML),
 * whose field orders and element names must stay in step.
 */
using ModestRLib;
using ModestRLib.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TorleNo
{
    
    /// <summary>
    /// Serializable, so instances can also go through .NET serialization; the full constructor sets
    /// OpType to AddSample, and UnPack and FromXML reject any other operation type.
    /// </summary>
    [Serializable()]
    public class MapFillSampleOperation : MapOperationReg
    {
        /// <summary>
        /// Habitat types the sample is meant to represent; a dynamic check tests the habitat found
        /// at the point against this set.
        /// </summary>
        private HashSet<PolygonType> _SelectedHabitatTypes;
        /// <summary>
        /// Habitat types confirmed at the point: after a raster-cell check it holds the one
        /// matching type or nothing, and for a valid manual sample it becomes the very same set
        /// object as _SelectedHabitatTypes.
        /// </summary>
        private HashSet<PolygonType> _ValidHabitatTypes;
        /// <summary>
        /// NaN means no value; ToXML omits NaN depth and elevation, and FromXML puts NaN back when
        /// the element is absent.
        /// </summary>
        private double depth = double.NaN, elevation = double.NaN;
        private double _otherZvalue = double.NaN;
        /// <summary>
        /// Starts at 1 and is kept above zero by the Abundancy setter, although UnPack writes the
        /// field directly.
        /// </summary>
        private double abundancia = 1;
        private PointD _PointSampleD;
        /// <summary>
        /// True means validity comes from a raster check (dynamic); false means the sample was set
        /// manually and _Valida is taken as given.
        /// </summary>
        private bool _setDynamicMarker=false;
        private bool _Valida = false;
        private int _markerSize;
        /// <summary>
        /// Only matters for dynamic samples, because the Checked getter reports true for manual
        /// ones whatever this holds.
        /// </summary>
        private bool _Checked = false;
        private DateTimeEx _lastModifiedCoord;
        /// <summary>
        /// "-1" means no check has recorded a map version yet; FromXML falls back to the same
        /// value.
        /// </summary>
        private string _SamplesCheckingMapVersion = "-1";
        /// <summary>
        /// Identifier carried with the sample; the constructors and FromXML replace a null or empty
        /// value with a new GUID string.
        /// </summary>
        public string occurrenceID = "";
        private DateTimeEx _eventDate;

        /// <summary>
        /// Convenience overload for a float point; it chains to the full constructor with abundance
        /// 1 and no event date.
        /// </summary>
        public MapFillSampleOperation(PointF Center, IEnumerable<PolygonType> validaHabitats, bool setValidInvalidMarker, int _MarkerSize, bool valid, double depth = double.NaN,double elevation=double.NaN, double otherZ = double.NaN, string occurrenceID = null):
            this(new PointD(Center), validaHabitats, setValidInvalidMarker, _MarkerSize, valid, depth, elevation, otherZ, 1, occurrenceID, null)
        {

        }
        /// <summary>
        /// Both habitat sets are filled as separate copies of validaHabitats, so later edits to one
        /// do not reach the other, and duplicates collapse; validaHabitats must not be null. The
        /// abundance goes through the Abundancy setter, so zero or a negative value throws.
        /// </summary>
        public MapFillSampleOperation(PointD Center, IEnumerable<PolygonType> validaHabitats, bool setValidInvalidMarker, int _MarkerSize, bool valid, double depth = double.NaN, double elevation = double.NaN, double otherZ = double.NaN, double abundancia=1,string occurrenceID = null, DateTimeEx eventDate= null)
        {
            if (string.IsNullOrEmpty(occurrenceID))
                this.occurrenceID = Guid.NewGuid().ToString();
            else
                this.occurrenceID = occurrenceID;

            this.elevation = elevation;
            Abundancy = abundancia;
            this.depth = depth;
            this._otherZvalue = otherZ;
            // Assigning through PointSampleD applies the 180/90 edge adjustment and raises both
            // modified flags, which nothing below lowers, so a freshly built sample starts flagged
            // as modified.
            PointSampleD = Center;
            _SelectedHabitatTypes = new HashSet<PolygonType>();
            _ValidHabitatTypes = new HashSet<PolygonType>();
            foreach (PolygonType pt in validaHabitats)
            {
                _SelectedHabitatTypes.Add(pt);
                _ValidHabitatTypes.Add(pt);
            }
            // The inherited selection lists start null; FromXML can still fill the selection
            // points from an XML element.
            _UserSeleccionPoints = null;

            _GraphObjectIDSelection = null;

            OpType = OperationType.AddSample;
            _markerSize = _MarkerSize;
            _setDynamicMarker = setValidInvalidMarker;
            _Consolidated = false;
            _Checked = false;
            _SamplesCheckingMapVersion = "-1";
            _Valida = valid;
            _lastModifiedCoord = DateTime.Now;
            this._eventDate = eventDate;
        }
        public DateTimeEx EventDate{
            get { return _eventDate; }
            set { this._eventDate = value; }
        }
        #region modificacions
        public DateTimeEx LastCoordModified
        {
            get { return _lastModifiedCoord; }
            set { _lastModifiedCoord = value; }
        }
        #endregion
        /// <summary>
        /// Two samples are equal when they share the operation type, the dynamic flag, exact
        /// coordinates and the same selected habitat types in any order; validity is compared only
        /// for manual samples. Depth, elevation, abundance, identifier and dates are not compared.
        /// Example: two manual samples at (2.5, 41.3) with {A,B} and {B,A} are equal only if both
        /// are valid or both invalid.
        /// </summary>
        public override bool IsEqualTo(MapOperationReg otOpReg)
        {
            if (!(otOpReg is MapFillSampleOperation))
                return false;
            MapFillSampleOperation otMapFill = (MapFillSampleOperation)otOpReg;
            if (!(otMapFill.OpType == OpType))
                return false;
            if (otMapFill._setDynamicMarker != _setDynamicMarker)
                return false;
            // The non-short-circuit | evaluates both comparisons, and either coordinate differing
            // makes the samples unequal; the comparison is exact, so points 1e-12 apart count as
            // different.
            if (otMapFill._PointSampleD.X != _PointSampleD.X | otMapFill._PointSampleD.Y != _PointSampleD.Y)
                return false;
            // Equal counts plus every member of this set being found in the other means both sets
            // hold the same members.
            if (_SelectedHabitatTypes.Count != otMapFill._SelectedHabitatTypes.Count)
                return false;
            foreach (PolygonType phabitat in _SelectedHabitatTypes)
            {
                if (!otMapFill._SelectedHabitatTypes.Contains(phabitat))
                    return false;
            }
            // Reached only when the dynamic flags already match, so testing the other sample's
            // flag is the same as testing this one's.
            if (!otMapFill._setDynamicMarker)
            {
                if (otMapFill._Valida != _Valida)
                    return false;
            }
            return true;
        }

        #region propiedades
        /// <summary>
        /// Both modified flags are raised even when the new version equals the old one.
        /// </summary>
        public string SamplesCheckingMapVersion
        {
            get { return _SamplesCheckingMapVersion; }
            set {
                _SamplesCheckingMapVersion = value;
                _MapModified = true;
                _AnyModified = true;
            }
        }
        public bool Checked
        {
            // A manual sample never needs a raster check, so it always reads as checked.
            get { return _Checked || !_setDynamicMarker; }
            set {
                _Checked = value;
                _MapModified = true;
                _AnyModified = true;
            }
        }
        
        public HashSet<PolygonType> SelectedHabitatTypes
        {
            get { return _SelectedHabitatTypes; }
            set
            {
                // A change of membership clears Checked, because the previous check was made
                // against the old selection; the new set is stored either way. Membership decides,
                // so replacing {A,B} with a new {B,A} changes no flags.
                if (_SelectedHabitatTypes ==null && value != null || _SelectedHabitatTypes != null && value == null || !_SelectedHabitatTypes.SetEquals(value))
                {
                    // Goes through the Checked setter, which also raises both modified flags.
                    Checked = false;
                    _MapModified = true;
                    _AnyModified = true;
                }
                _SelectedHabitatTypes = value;
            }
        }
        public HashSet<PolygonType> ValidHabitatTypes
        {
            get
            {
                // Getter side effect: for a valid manual sample the valid set is made the same
                // object as the selected set, so later edits to either show in both.
                if (_Valida && !SetDynamicMarker)
                {
                    _ValidHabitatTypes = SelectedHabitatTypes;
                }
                return _ValidHabitatTypes;
            }
            set
            {
                // Modification is flagged only when membership differs; Checked is left untouched
                // here.
                if (_ValidHabitatTypes == null && value != null || _ValidHabitatTypes != null && value == null || !_ValidHabitatTypes.SetEquals(value))
                {
                    _MapModified = true;
                    _AnyModified = true;
                }
                _ValidHabitatTypes = value;
            }
        }
        public PointF PointSampleF
        {
            get
            {
                // Narrowing to float loses precision, and CheckSample(HPDegreeRasterCell, ...)
                // reads the raster at this float point.
                return _PointSampleD.ToPointF();
            }
            set
            {
                PointSampleD = new PointD(value);
            }
        }
        public PointD PointSampleD
        {
            get { return _PointSampleD; }
            set
            {
                // Detects an actual coordinate change to update _lastModifiedCoord; the modified
                // flags are raised on every assignment anyway, because Checked = false below goes
                // through the Checked setter.
                if (_PointSampleD ==null && value != null || _PointSampleD != null && value == null || _PointSampleD.X != value.X || _PointSampleD.Y != value.Y)
                {
                    _MapModified = true;
                    _AnyModified = true;
                    _lastModifiedCoord = DateTime.Now;
                }
                _PointSampleD = value;
                // Any assignment, even of identical coordinates, invalidates an earlier raster
                // check.
                Checked = false;
                // An exact 180 on X or 90 on Y is moved just below that bound, so (180, 90) is
                // stored as (179.99999, 89.99999); all other values are kept as given.
                if (_PointSampleD.X == 180)
                    _PointSampleD.X = 179.99999;
                if (_PointSampleD.Y == 90)
                    _PointSampleD.Y = 89.99999;
            }
        }
        public bool SetDynamicMarker
        {
            get { return _setDynamicMarker; }
            set
            {
                // Switching to dynamic clears _Checked so the sample needs a fresh raster check;
                // switching to manual sets it, matching what the Checked getter reports.
                if (value != _setDynamicMarker)
                {
                    _Checked = !value;
                    _MapModified = true;
                    _AnyModified = true;
                }
                _setDynamicMarker = value;
            }
        }
        /// <summary>
        /// Read-only inverse of SetDynamicMarker.
        /// </summary>
        public bool ManuallySet
        {
            get { return !_setDynamicMarker; }
        }
        public bool IsValid
        {
            get { return _Valida; }
            set
            {
                if (value != _Valida)
                {
                    _MapModified = true;
                    _AnyModified = true;
                }
                _Valida = value;
                // A valid manual sample takes its whole selection as its valid habitats and counts
                // as checked; an invalid manual sample keeps its previous valid set.
                if (_Valida && !SetDynamicMarker)
                {
                    _ValidHabitatTypes = SelectedHabitatTypes;
                    _Checked = true;
                }
            }
        }
        public int MarkerSize
        {
            get { return _markerSize; }
            // Raises only _AnyModified; _MapModified is left as it was.
            set { _markerSize = value; _AnyModified = true; }
        }
        /// <summary>
        /// Used by UnPack and FromXML; apart from the new GUID, fields keep their initializers, so
        /// the habitat sets stay null until UnPack, FromXML or CopyFrom fills them.
        /// </summary>
        public MapFillSampleOperation() :base()
        {
            occurrenceID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The Depth, Elevation, OtherZvalue and EventDate setters store the value without raising
        /// any modified flag.
        /// </summary>
        public double Depth {
            get => depth; 
            set => depth = value; 
        }
        public double Abundancy
        {
            get => abundancia;
            set {
                // Zero and negative values throw; NaN passes because every comparison with NaN is
                // false.
                if (value <= 0) 
                    throw new Exception("Abundancy must be >0");
                abundancia = value;
            } 
        }
        public double Elevation
        {
            get => elevation;
            set => elevation = value;
        }
        public double OtherZvalue
        {
            get => _otherZvalue;
            set => _otherZvalue = value;
        }
        #endregion
        #region metodos
        /// <summary>
        /// For a manual sample this returns the stored validity. For a dynamic sample it returns
        /// whether HighRasterizedChecksamples completed the check, and the validity itself is then
        /// read from IsValid.
        /// </summary>
        public bool CheckSample(string HPRasterizedDB,string version)
        {
            // Manual samples skip the raster: the selection becomes the valid set and the stored
            // validity is returned, with no map version recorded.
            if (!SetDynamicMarker)
            {
                _ValidHabitatTypes = SelectedHabitatTypes;
                _Checked = true;
                return _Valida;
            }
            HighRasterizedChecksamples checkSampleObj = new HighRasterizedChecksamples(HPRasterizedDB, version);
            bool valida;
            // On failure nothing changes, so Checked and the recorded map version stay as they
            // were.
            if (checkSampleObj.CheckSample(this,out valida))
            {
                _SamplesCheckingMapVersion = version;
                _Valida = valida;
                _Checked = true;
                _MapModified = true;
                _AnyModified = true;
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Takes both the raster matrix and its version from the map properties and defers to the
        /// string overload, so the return value means the same.
        /// </summary>
        public bool CheckSample(MapProperties mapProperties)
        {
            return CheckSample(mapProperties.HPRasterizedMapMatrix, mapProperties.GetHPRasterizedMapMatrixVersion());
        }        
        /// <summary>
        /// Unlike the string overload, this returns the validity itself. It records the version
        /// before anything else, even for manual samples or when the lookup fails.
        /// </summary>
        public bool CheckSample(HPDegreeRasterCell RasterCell,string version)
        {
            _SamplesCheckingMapVersion = version;
            if (!SetDynamicMarker)
            {
                _ValidHabitatTypes = SelectedHabitatTypes;
                _Checked = true;
                return _Valida;
            }
            try
            {
                // Rebuilt from scratch, so after a dynamic check it holds at most one type.
                _ValidHabitatTypes = new HashSet<PolygonType>();
                // The habitat read at the float coordinates is mapped to its selection type before
                // it is compared with SelectedHabitatTypes.
                PolygonType ptype = (PolygonType)RasterCell.GetPointTypeAt(PointSampleF.X, PointSampleF.Y);
                ptype = PolygonTypeUtils.GetSelectionTypeForHabitatType(ptype);
                // Example: if the raster type maps to A and the selection is {A, B}, the sample
                // becomes valid with valid set {A}; with selection {B} it becomes invalid with an
                // empty valid set.
                if (SelectedHabitatTypes.Contains(ptype))
                {
                    _ValidHabitatTypes.Add(ptype);
                    _Valida = true;
                }
                else
                {
                    _Valida = false;
                }
                _Checked = true;
                _MapModified = true;
                _AnyModified = true;
                return _Valida;
            }
            catch
            {
                // Any exception during the lookup leaves the sample unchecked and reports false;
                // _Valida keeps its earlier value, while the valid set has already been emptied.
                _Checked = false;
                return false;
            }
        }
        /// <summary>
        /// Copies every sample field from op after the base fields. With deepCopy false both
        /// instances share the same habitat set objects, so edits through one show in the other;
        /// with true each gets new sets and a new PointD built from op's coordinates.
        /// </summary>
        public void CopyFrom(MapFillSampleOperation op,bool deepCopy=false)
        {
            base.CopyFrom(op,deepCopy);
            _PointSampleD = op._PointSampleD;
            _markerSize = op._markerSize;
            _Valida = op._Valida;
            _Borrada = op._Borrada;
            _setDynamicMarker = op._setDynamicMarker;
            _Consolidated = op._Consolidated;
            occurrenceID = op.occurrenceID;
            this.depth = op.depth;
            this.elevation = op.elevation;
            abundancia = op.abundancia;
            _otherZvalue = op._otherZvalue;
            _SamplesCheckingMapVersion = op._SamplesCheckingMapVersion;
            if (!deepCopy)
            {
                _SelectedHabitatTypes = op._SelectedHabitatTypes;
                _ValidHabitatTypes = op._ValidHabitatTypes;
            }
            else
            {
                // A null set in op leaves this instance's own set in place rather than copying the
                // null.
                if (op._SelectedHabitatTypes != null)
                    _SelectedHabitatTypes = new HashSet<PolygonType>(op._SelectedHabitatTypes);
                if (op._ValidHabitatTypes != null)
                    _ValidHabitatTypes = new HashSet<PolygonType>(op._ValidHabitatTypes);
                _PointSampleD = new PointD(op._PointSampleD.X, op._PointSampleD.Y);
            }
            _Checked = op._Checked;
            // The copy is always flagged as modified, whatever op's flags were.
            _MapModified = true;
            _AnyModified = true;
            _lastModifiedCoord = op._lastModifiedCoord;
            _eventDate = op._eventDate;
        }
        #endregion
        #region empaquetado
        /// <summary>
        /// Reads fields in exactly the order Pack writes them, so a change to either must be
        /// mirrored in the other. The header version decides the optional fields: below 2 there is
        /// no abundance and it stays 1, and from 4 the event date and other Z value follow;
        /// versions 2 and 3 read identically.
        /// </summary>
        public static MapFillSampleOperation UnPack(byte[] packedData)
        {
            int index = 0;
            int ver;
            OperationType ot;
            // ReadHeader advances index past the version number and operation type byte.
            ReadHeader(packedData, ref index, out ver, out ot);
            if (ot != OperationType.AddSample)
            {
                throw new Exception("MapFillSampleOperation UnPack error");
            }
            MapFillSampleOperation matrix = new MapFillSampleOperation();
            matrix.OpType = ot;
            matrix._Text = PackHelper.ReadString(packedData,ref index);
            matrix._Size = (float)PackHelper.ReadDouble(packedData, ref index);
            matrix._Color = PackHelper.ReadInt(packedData, ref index);
            matrix._markerSize = PackHelper.ReadInt(packedData, ref index);
            matrix._ErrorFlag = PackHelper.ReadBool(packedData,ref index);
            matrix._Valida = PackHelper.ReadBool(packedData,ref index);
            matrix._Borrada = PackHelper.ReadBool(packedData,ref index);
            matrix._setDynamicMarker = PackHelper.ReadBool(packedData,ref index);
            matrix._Consolidated = PackHelper.ReadBool(packedData,ref index);
            matrix._Checked = PackHelper.ReadBool(packedData, ref index);
            matrix._SamplesCheckingMapVersion = PackHelper.ReadString(packedData, ref index);
            matrix.occurrenceID = PackHelper.ReadString(packedData, ref index);
            PointD tPoint = PackHelper.ReadPointD(packedData, ref index);
            matrix._PointSampleD = new PointD(tPoint.x, tPoint.y);
            matrix.depth = PackHelper.ReadDouble(packedData, ref index);
            matrix.elevation = PackHelper.ReadDouble(packedData, ref index);
            // Set directly on the field, bypassing the Abundancy check for values above zero.
            matrix.abundancia = 1;
            if (ver >= 2)
            {
                matrix.abundancia = PackHelper.ReadDouble(packedData, ref index);
            }
            // Habitat sets are stored as byte vectors, one byte per type, and converted back
            // through PolygonTypeUtils.
            matrix._SelectedHabitatTypes = new HashSet<PolygonType>(PackHelper.ReadByteVector(packedData, ref index).Select(b=> PolygonTypeUtils.ByteToPolygonType(b)));
            matrix._ValidHabitatTypes = new HashSet<PolygonType>(PackHelper.ReadByteVector(packedData, ref index).Select(b => PolygonTypeUtils.ByteToPolygonType(b)));

            matrix._MapModified = PackHelper.ReadBool(packedData, ref index);
            matrix._AnyModified = PackHelper.ReadBool(packedData, ref index);

            // Holds UTC ticks as written by Pack, and 0 means no timestamp.
            long tSeconds = PackHelper.ReadLong(packedData, ref index);
            if (tSeconds > 0)
            {
                // A tick count outside DateTime's range throws and is ignored, leaving the
                // timestamp unset.
                try
                {
                    DateTime t = new DateTime(tSeconds, DateTimeKind.Utc);
                    matrix._lastModifiedCoord = new DateTimeEx(t.ToLocalTime());
                }
                catch
                {
                }
            }
            // For older layouts the other Z value stays NaN from its initializer and the event
            // date stays null.
            if (ver >= 4)
            {
                long t = PackHelper.ReadLong(packedData, ref index);// Event date
                if (t > 0)
                {
                    try
                    {
                        DateTime tdt = new DateTime(t, DateTimeKind.Utc);
                        matrix._eventDate = new DateTimeEx(tdt.ToLocalTime());
                    }
                    catch
                    {
                    }
                }
                matrix._otherZvalue = PackHelper.ReadDouble(packedData, ref index);
            }
            return matrix;
        }
        /// <summary>
        /// Always writes layout version 4, so UnPack reads abundance, event date and other Z value
        /// back; both habitat sets must be non-null here.
        /// </summary>
        public override byte[] Pack()
        {
            List<byte> vResult = new List<byte>();
            // Version number first, then the operation type byte; together they form the header
            // that ReadHeader consumes.
            PackHelper.AddIntToPack(vResult, 4);
            PackHelper.AddByteToPack(vResult, OperationTypeUtils.ToByte(OpType));
            PackHelper.AddStringToPack(vResult, _Text);
            PackHelper.AddDoubleToPack(vResult, _Size);
            PackHelper.AddIntToPack(vResult, _Color);
            PackHelper.AddIntToPack(vResult, _markerSize);
            PackHelper.AddBoolToPack(vResult, _ErrorFlag);
            PackHelper.AddBoolToPack(vResult, _Valida);
            PackHelper.AddBoolToPack(vResult, _Borrada);
            PackHelper.AddBoolToPack(vResult, _setDynamicMarker);
            PackHelper.AddBoolToPack(vResult, _Consolidated);
            PackHelper.AddBoolToPack(vResult, _Checked);
            PackHelper.AddStringToPack(vResult, _SamplesCheckingMapVersion);
            PackHelper.AddStringToPack(vResult, occurrenceID);
            PackHelper.AddPointDToPack(vResult, _PointSampleD);
            PackHelper.AddDoubleToPack(vResult, Depth);
            PackHelper.AddDoubleToPack(vResult, Elevation);
            PackHelper.AddDoubleToPack(vResult, Abundancy);
            var selHabitats = _SelectedHabitatTypes.Select(h => (byte)PolygonTypeUtils.PolygonTypeToByte(h)).ToArray();
            PackHelper.AddByteVectorToPack(vResult, selHabitats);
            var validHabitats = _ValidHabitatTypes.Select(h => (byte)PolygonTypeUtils.PolygonTypeToByte(h)).ToArray();
            PackHelper.AddByteVectorToPack(vResult, validHabitats);
            PackHelper.AddBoolToPack(vResult, _MapModified);
            PackHelper.AddBoolToPack(vResult, _AnyModified);
            // Null dates are written as 0 ticks, which UnPack treats as absent.
            if (_lastModifiedCoord != null)
            {
                PackHelper.AddLongToPack(vResult, _lastModifiedCoord.Ticks(DateTimeKind.Utc));
            }
            else
            {
                PackHelper.AddLongToPack(vResult, 0);
            }
            if (_eventDate != null)
            {
                PackHelper.AddLongToPack(vResult, (long)this._eventDate.Ticks(DateTimeKind.Utc)); // event date is ticks
            }
            else
            {
                PackHelper.AddLongToPack(vResult, 0);
            }
            PackHelper.AddDoubleToPack(vResult, _otherZvalue);
            return vResult.ToArray();
        }
        /// <summary>
        /// Two leading flags distinguish null from empty so UnPackList can restore either: null
        /// gives false,false and an empty list gives true,false, both with no payload. Samples are
        /// packed in parallel, each into its own array slot, so the output keeps the list order.
        /// </summary>
        public static byte[] PackList(List<MapFillSampleOperation> SamplesList)
        {
            List<byte> vResult = new List<byte>();
            PackHelper.AddBoolToPack(vResult, SamplesList != null);
            PackHelper.AddBoolToPack(vResult, SamplesList != null && SamplesList.Count > 0);
            if (SamplesList != null && SamplesList.Count > 0)
            {
                byte[][] arrayOps = new byte[SamplesList.Count][];
                Parallel.For(0, SamplesList.Count, i =>
                {
                    var samp = SamplesList[i];
                    arrayOps[i]= samp.Pack();
                });
                PackHelper.AddObjectListToPack(vResult, arrayOps);
            }
            return vResult.ToArray();
        }
        /// <summary>
        /// Mirrors PackList: a packed null list returns null, a false second flag returns an empty
        /// list, and otherwise each packed entry goes through UnPack in order.
        /// </summary>
        public static List<MapFillSampleOperation> UnPackList(byte[] rawData)
        {
            int index = 0;
            bool hasList = PackHelper.ReadBool(rawData, ref index);
            if (!hasList)
                return null;
            bool hasAny = PackHelper.ReadBool(rawData,ref index);
            if (!hasAny)
                return new List<MapFillSampleOperation>();
            List<MapFillSampleOperation> sampleList = PackHelper.ReadObjectList(rawData, ref index).Select(p=> UnPack((byte[])p)).ToList();
            return sampleList;
        }
        #endregion
        #region XML
        /// <summary>
        /// Numbers use the invariant culture so the decimal separator does not depend on the
        /// machine's locale, and flags are "1" or "0". NaN depth, elevation, abundance and other Z
        /// value are left out, habitats are written as their byte codes, and dates as UTC ticks
        /// only when set.
        /// </summary>
        public override XElement ToXML()
        {
            NumberFormatInfo nfi = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;
            XElement resultNode = new XElement("MapMakerMapOperation",
                new XElement("OpType",OperationTypeUtils.ToString(OpType)),
                new XElement("Text",_Text),
                new XElement("Size",_Size.ToString(nfi)),
                new XElement("Color",_Color.ToString(nfi)),
                new XElement("MarkerSize",_markerSize.ToString(nfi)),
                new XElement("ErrorFlag",_ErrorFlag? "1":"0"),
                new XElement("Valid",_Valida? "1":"0"),
                new XElement("Deleted",_Borrada ? "1":"0"),
                new XElement("Dynamic",_setDynamicMarker?"1":"0"),
                new XElement("Consolidated",_Consolidated?"1":"0"),
                new XElement("Checked",_Checked?"1":"0"),
                new XElement("CheckingMapVersion",_SamplesCheckingMapVersion),
                new XElement("occurrenceID",occurrenceID)
                );            
            var samplePoint = _PointSampleD;
            resultNode.Add(new XElement("SamplePoint",new XAttribute("X",samplePoint.x.ToString(nfi)),new XAttribute("Y",samplePoint.y.ToString(nfi))));
            if (!double.IsNaN(depth))
                resultNode.Add(new XElement("Depth", this.Depth.ToString(nfi)));
            if (!double.IsNaN(Elevation))
                resultNode.Add(new XElement("Elevation", this.Elevation.ToString(nfi)));
            if (!double.IsNaN(Abundancy))
                resultNode.Add(new XElement("Abundancy", this.Abundancy.ToString(nfi)));
            if (!double.IsNaN(_otherZvalue))
                resultNode.Add(new XElement("OtherZvalue", OtherZvalue.ToString(nfi)));
            XElement SelHabitats = new XElement("SelectedHabitats");
            foreach (var phabitat in _SelectedHabitatTypes)
            {
                SelHabitats.Add(new XElement("Habitat",((byte)PolygonTypeUtils.PolygonTypeToByte(phabitat)).ToString(nfi)));
            }
            resultNode.Add(SelHabitats);
            XElement ValHabitats = new XElement("ValidHabitats");
            foreach (var vhabitat in _ValidHabitatTypes)
            {
                ValHabitats.Add(new XElement("Habitat", ((byte)PolygonTypeUtils.PolygonTypeToByte(vhabitat)).ToString(nfi)));
            }
            resultNode.Add(ValHabitats);
            // Written as integers; FromXML compares the element text with "1".
            resultNode.Add(new XElement("MapModified", _MapModified?1:0));
            resultNode.Add(new XElement("AnyModified", _AnyModified?1:0));
            if (_lastModifiedCoord != null)
            {
                resultNode.Add(new XElement("lastModified", _lastModifiedCoord.Ticks(DateTimeKind.Utc).ToString()));
            }
            if (_eventDate != null)
            {
                resultNode.Add(new XElement("eventDate", this._eventDate.Ticks(DateTimeKind.Utc).ToString())); // event date is ticks
            }
            return resultNode;
        }
        /// <summary>
        /// Hides the base FromXML. OpType, Text, Size, Color, ErrorFlag, MarkerSize, Valid,
        /// Deleted, Dynamic, SamplePoint and SelectedHabitats must be present; the other elements
        /// fall back to defaults when missing.
        /// </summary>
        public static new MapFillSampleOperation FromXML(XElement XmlData)
        {
            if (XmlData.Name != "MapMakerMapOperation")
                throw new Exception("Error in MapFillSampleOperation FromXML. Node is not a  MapMakerMapOperation");
            if (OperationTypeUtils.FromString(XmlData.Element("OpType").Value) != OperationType.AddSample)
            {
                throw new Exception("Error in MapFillSampleOperation FromXML. Node is not a  MapFillSampleOperation");
            }
            NumberFormatInfo nfi = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;
            MapFillSampleOperation result = new MapFillSampleOperation();
            result.OpType = OperationTypeUtils.FromString(XmlData.Element("OpType").Value);
            result._Text = XmlData.Element("Text").Value;
            result._Size = float.Parse(XmlData.Element("Size").Value, nfi);
            result._Color = int.Parse(XmlData.Element("Color").Value); 
            result._ErrorFlag = (int.Parse(XmlData.Element("ErrorFlag").Value) == 1);
            result._markerSize = (int)int.Parse(XmlData.Element("MarkerSize").Value);
            result._Valida = (int.Parse(XmlData.Element("Valid").Value) == 1);
            result._Borrada = (int.Parse(XmlData.Element("Deleted").Value) == 1);
            result._setDynamicMarker = (int.Parse(XmlData.Element("Dynamic").Value) == 1);
            // A missing or empty identifier is replaced by a new GUID.
            if(XmlData.Element("occurrenceID") != null )
                result.occurrenceID=XmlData.Element("occurrenceID").Value;
            if (string.IsNullOrEmpty(result.occurrenceID))
                result.occurrenceID = Guid.NewGuid().ToString();
            if (XmlData.Element("Consolidated") != null)
                result._Consolidated = (int.Parse(XmlData.Element("Consolidated").Value) == 1);
            else
                result._Consolidated = false;
            if (XmlData.Element("CheckingMapVersion") != null)
            {
                result._SamplesCheckingMapVersion = XmlData.Element("CheckingMapVersion").Value;
            }
            else
            {
                result._SamplesCheckingMapVersion = "-1";
            }
            PointD tpoint = new PointD(0, 0);
            tpoint.X = double.Parse(XmlData.Element("SamplePoint").Attribute("X").Value, nfi);
            tpoint.Y = double.Parse(XmlData.Element("SamplePoint").Attribute("Y").Value, nfi);
            // Set through the property, which applies the 180/90 adjustment and also clears
            // Checked, raises the modified flags and stamps the time; those values are overwritten
            // from the XML further down, so those reads must stay after this assignment.
            result.PointSampleD = tpoint;
            if (XmlData.Element("Depth") != null)
                result.Depth = double.Parse(XmlData.Element("Depth").Value, nfi);
            else
                result.Depth = double.NaN;
            if (XmlData.Element("Elevation") != null)
                result.Elevation = double.Parse(XmlData.Element("Elevation").Value, nfi);
            else
                result.Elevation = double.NaN;
            if (XmlData.Element("OtherZvalue") != null)
                result.OtherZvalue = double.Parse(XmlData.Element("OtherZvalue").Value, nfi);
            else
                result.OtherZvalue = double.NaN;

            // Goes through the Abundancy setter, so a stored value of zero or less throws.
            if (XmlData.Element("Abundancy") != null)
                result.Abundancy = double.Parse(XmlData.Element("Abundancy").Value, nfi);
            else
                result.Abundancy = 1;

            result._SelectedHabitatTypes = new HashSet<PolygonType>();
            result._ValidHabitatTypes = new HashSet<PolygonType>();
            foreach (XElement habitatNode in XmlData.Element("SelectedHabitats").Elements("Habitat"))
            {
                string htext = habitatNode.Value;
                result._SelectedHabitatTypes.Add(PolygonTypeUtils.ByteToPolygonType(int.Parse(htext)));
            }
            
            if (XmlData.Element("ValidHabitats") !=null)
            {
                foreach (XElement habitatNode in XmlData.Element("ValidHabitats").Elements("Habitat"))
                {
                    string htext = habitatNode.Value;
                    result._ValidHabitatTypes.Add(PolygonTypeUtils.ByteToPolygonType(int.Parse(htext)));
                }
            }
            // Inherited selection points and result polygons are read only when their elements
            // exist.
            if (XmlData.Element("UserSelection") != null)
            {
                result._UserSeleccionPoints= new List<PointF>();
                foreach (XElement pnode in XmlData.Element("UserSelection").Elements("Point"))
                {
                    PointF userSel = new PointF();
                    userSel.X = float.Parse(pnode.Attribute("X").Value, nfi);
                    userSel.Y= float.Parse(pnode.Attribute("Y").Value, nfi);
                    result._UserSeleccionPoints.Add(userSel);
                }
            }
            if (XmlData.Element("PolyResults") != null)
            {
                result._ResultingExPolygonList = new List<ExPolygonF>();
                foreach (XElement polynode in XmlData.Element("PolyResults").Elements("ExPolygonF"))
                {
                    result._ResultingExPolygonList.Add(ExPolygonF.FromXML(polynode));
                }
            }
            
            if (XmlData.Element("Checked") != null)
                result._Checked = (int.Parse(XmlData.Element("Checked").Value) == 1);
            else
                result._Checked = false;
            // When these elements are missing, the flags keep the true value that the PointSampleD
            // assignment gave them.
            if (XmlData.Element("MapModified") != null )
            {
                result._MapModified = XmlData.Element("MapModified").Value == "1";
            }
            if (XmlData.Element("AnyModified") != null)
            {
                result._AnyModified = XmlData.Element("AnyModified").Value == "1";
            }
            // Cleared so the time stamped by the PointSampleD assignment is not kept; a missing or
            // unparsable element leaves it null.
            result._lastModifiedCoord=null;
            if (XmlData.Element("lastModified") != null)
            {
                try
                {
                    DateTime t = new DateTime(long.Parse(XmlData.Element("lastModified").Value), DateTimeKind.Utc);
                    result._lastModifiedCoord = new DateTimeEx(t.ToLocalTime());
                }
                catch
                {
                }
            }
            result._eventDate = null;
            if (XmlData.Element("eventDate") != null)
            {
                try
                {
                    DateTime t = new DateTime(long.Parse(XmlData.Element("eventDate").Value), DateTimeKind.Utc);
                    result._eventDate = new DateTimeEx(t.ToLocalTime());
                }
                catch
                {
                }
            }
            return result;
        }
        /// <summary>
        /// Builds a full XElement on every call and returns its text.
        /// </summary>
        public override string ToString()
        {
            return ToXML().ToString();
        }
        #endregion
    }    
}
