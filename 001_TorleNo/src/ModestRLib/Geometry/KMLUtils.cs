using Ionic.Zip;
using TorleNo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ModestRLib.Geometry
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share no state. Numbers are formatted and
    /// parsed with a locally built NumberFormatInfo whose decimal separator is ".", so output and
    /// parsing do not follow the thread's current culture.
    /// </summary>
    public class KMLUtils
    {

        #region Private (Aux)

        /// <summary>
        /// Builds one KML Polygon element: the outer ring, then one innerBoundaryIs per hole, with
        /// every tuple written as "x,y,Altitude" using the same altitude. It returns an empty
        /// string for a null polygon or an empty outer ring, so callers can append the result
        /// without checking.
        /// </summary>
        private static string ExpolygonFToKMLPolygon(ExPolygonF SPg, float Altitude)
        {
            if (SPg == null || SPg.outer.Count == 0) return "";
            StringBuilder Kml = new StringBuilder();
            // The header is fixed for every polygon: extruded, not tessellated, and clamped to the
            // ground, so the written altitude does not position the shape.
            Kml.Append("<Polygon>" + Environment.NewLine + "<extrude>1</extrude>" + Environment.NewLine + "<tessellate>0</tessellate>" + Environment.NewLine + "<altitudeMode>clampToGround</altitudeMode>" + Environment.NewLine);

            //borde del poligono exterior
            Kml.Append("<outerBoundaryIs>" + Environment.NewLine + "<LinearRing>" + Environment.NewLine + "<coordinates>" + Environment.NewLine);
            // The en-US format is created with useUserOverride set to false, so the user's
            // regional overrides are not applied. X is written first because KML reads coordinate
            // tuples as longitude,latitude[,altitude].
            NumberFormatInfo format = new CultureInfo("en-US", false).NumberFormat;
            format.NumberDecimalSeparator = ".";
            foreach (PointF p in SPg.outer)
            {
                Kml.Append(p.X.ToString(format) + "," + p.Y.ToString(format) + "," + Altitude.ToString(format) + Environment.NewLine);
            }
            //repetir el primero al final
            if (SPg.outer[0].X != SPg.outer[SPg.outer.Count - 1].X || SPg.outer[0].Y != SPg.outer[SPg.outer.Count - 1].Y)
            {
                Kml.Append(SPg.outer[0].X.ToString(format) + "," + SPg.outer[0].Y.ToString(format) + "," + Altitude.ToString(format) + Environment.NewLine);
            }

            Kml.Append("</coordinates>" + Environment.NewLine + "</LinearRing>" + Environment.NewLine + "</outerBoundaryIs>" + Environment.NewLine);

            // Holes may be null or empty, in which case only the outer boundary is written. Each
            // hole gets its own innerBoundaryIs element with its own LinearRing.
            if (SPg.holes != null && SPg.holes.Count > 0)
            {
                //borde del poligono interior
                foreach (List<PointF> p_ in SPg.holes)
                {
                    Kml.Append("<innerBoundaryIs>" + Environment.NewLine + "<LinearRing>" + Environment.NewLine + "<coordinates>" + Environment.NewLine);
                    foreach (PointF p in p_)
                    {
                        Kml.Append(p.X.ToString(format) + "," + p.Y.ToString(format) + "," + Altitude.ToString(format) + Environment.NewLine);
                    }
                    //repetir el primero al final			
                    if (p_[0].X != p_[p_.Count - 1].X || p_[0].Y != p_[p_.Count - 1].Y)
                    {
                        Kml.Append(p_[0].X.ToString(format) + "," + p_[0].Y.ToString(format) + "," + Altitude.ToString(format) + Environment.NewLine);
                    }
                    Kml.Append("</coordinates>" + Environment.NewLine + "</LinearRing>" + Environment.NewLine + "</innerBoundaryIs>" + Environment.NewLine);
                }
            }
            Kml.Append("</Polygon>" + Environment.NewLine);
            return Kml.ToString();
        }

        /// <summary>
        /// Wraps a single polygon in a Placemark with an escaped name and an optional styleUrl. A
        /// null polygon gives an empty string, but a polygon with an empty outer ring still yields
        /// a Placemark with no geometry, because the inner builder returns an empty string.
        /// </summary>
        private static string ExpolygonFToKMLPlacemark(ExPolygonF SPg, float Altitude, string Fname, string StyleURL = "")
        {
            if (SPg == null) return "";

            StringBuilder Kml = new StringBuilder();
            // SecurityElement.Escape replaces the XML-special characters, so a name containing &
            // or < keeps the document well formed.
            Kml.Append("<Placemark>" + Environment.NewLine + " <name>" + System.Security.SecurityElement.Escape(Fname) + "</name>" + Environment.NewLine);
            if (StyleURL != "") Kml.Append("<styleUrl>" + StyleURL + "</styleUrl>" + Environment.NewLine);
            Kml.Append(ExpolygonFToKMLPolygon(SPg, Altitude));
            Kml.Append("</Placemark>" + Environment.NewLine);
            return Kml.ToString();
        }

        /// <summary>
        /// Concatenates one Polygon element per list item. When addAsPlacemark is true, the
        /// polygons are wrapped in a single Placemark/MultiGeometry named Fname. When it is false,
        /// bare Polygon elements are returned, so a caller such as MultiGeometryToKML can place
        /// them inside its own MultiGeometry; Fname and StyleURL are then ignored.
        /// </summary>
        private static string ExpolygonFListToKML(List<ExPolygonF> SPg, bool addAsPlacemark, float Altitude, string Fname, string StyleURL = "")
        {
            if (SPg == null || SPg.Count == 0) return "";

            StringBuilder Kml = new StringBuilder();
            if (addAsPlacemark)
            {
                Kml.Append("<Placemark>" + Environment.NewLine + " <name>" + System.Security.SecurityElement.Escape(Fname) + "</name>" + Environment.NewLine);
                if (StyleURL != "") Kml.Append("<styleUrl>" + StyleURL + "</styleUrl>" + Environment.NewLine);
                Kml.Append("<MultiGeometry>");
            }

            foreach (ExPolygonF spg in SPg)
                Kml.Append(ExpolygonFToKMLPolygon(spg, Altitude));

            if (addAsPlacemark)
            {
                Kml.Append("</MultiGeometry>");
                Kml.Append("</Placemark>" + Environment.NewLine);
            }
            return Kml.ToString();
        }

        /// <summary>
        /// Follows the same pattern for points: each sample becomes a Point element with a single
        /// coordinate tuple, optionally wrapped in a Placemark/MultiGeometry.
        /// </summary>
        private static string SampleListToKML(List<Point3D> Samples, bool addAsPlacemark, float DefaultAltitude, string Fname, string StyleURL = "")
        {
            if (Samples == null || Samples.Count == 0) return "";

            StringBuilder Kml = new StringBuilder();
            if (addAsPlacemark)
            {
                Kml.Append("<Placemark>" + Environment.NewLine + " <name>" + System.Security.SecurityElement.Escape(Fname) + "</name>" + Environment.NewLine);
                if (StyleURL != "") Kml.Append("<styleUrl>" + StyleURL + "</styleUrl>" + Environment.NewLine);
                Kml.Append("<MultiGeometry>");
            }

            // A freshly constructed NumberFormatInfo has culture-independent settings; the "."
            // separator is set explicitly.
            System.Globalization.NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            foreach (Point3D spg in Samples)
            {
                Kml.AppendLine("<Point>");
                string coord = "<coordinates>" + spg.X.ToString(nfi) + "," + spg.Y.ToString(nfi);
                // A NaN Z means no elevation, so a two-value tuple is written. Otherwise Z is
                // written negated, and the readers negate the third value back. For example, Z =
                // 15 is written as "x,y,-15" and read back as Z = 15.
                if (!double.IsNaN(spg.Z)) coord = coord + "," + (-spg.Z).ToString(nfi);
                coord += "</coordinates>";
                Kml.AppendLine(coord);
                Kml.AppendLine("</Point>");
            }

            if (addAsPlacemark)
            {
                Kml.Append("</MultiGeometry>");
                Kml.Append("</Placemark>" + Environment.NewLine);
            }
            return Kml.ToString();
        }

        /// <summary>
        /// Builds one Placemark that holds all polygons of a group, followed by all of its points,
        /// inside a single MultiGeometry. It returns an empty string only when both lists are null
        /// or empty. The name and styleUrl lines are left out when blank, and the inner builders
        /// are called with addAsPlacemark false so that no Placemark is nested in another.
        /// </summary>
        private static string MultiGeometryToKML(string GeometryName, List<ExPolygonF> SPg, List<Point3D> Samples, float DefaultAltitude, string StyleURL = "")
        {
            if ((SPg == null || SPg.Count == 0) && (Samples == null || Samples.Count == 0)) return "";

            StringBuilder Kml = new StringBuilder();
            Kml.Append("<Placemark>" + Environment.NewLine);
            if (!string.IsNullOrWhiteSpace(GeometryName))
            {
                Kml.Append("<name>" + System.Security.SecurityElement.Escape(GeometryName) + "</name>" + Environment.NewLine);
            }
            if (!string.IsNullOrWhiteSpace(StyleURL)) Kml.Append("<styleUrl>" + StyleURL + "</styleUrl>" + Environment.NewLine);
            Kml.Append("<MultiGeometry>");

            if (SPg != null)
            {
                // SPg.ToList() hands the helper a copy of the list. An empty polygon list
                // contributes nothing, so only points appear.
                Kml.Append(ExpolygonFListToKML(SPg.ToList(), false, DefaultAltitude, GeometryName, StyleURL));
            }

            if (Samples != null && Samples.Count > 0)
            {
                Kml.Append(SampleListToKML(Samples, false, DefaultAltitude, GeometryName, StyleURL));
            }

            Kml.Append("</MultiGeometry>");
            Kml.Append("</Placemark>" + Environment.NewLine);
            return Kml.ToString();
        }

        #endregion

        #region Public

        /// <summary>
        /// Wraps a single polygon/point set into a one-item MultiGeometryList named after the data
        /// set, then builds the full document through CreateKMLData. The PointF samples are handed
        /// to the MultiGeometryList constructor as they are.
        /// </summary>
        public static List<string> CreateKMLData2D(string DataSetName, List<ExPolygonF> SPg, List<PointF> Samples, float Altitude, string StyleURL = "")
        {
            List<MultiGeometryList> multiGeometryList = new List<MultiGeometryList>();
            MultiGeometryList MGL = new MultiGeometryList(SPg, Samples, DataSetName);
            multiGeometryList.Add(MGL);
            return CreateKMLData(DataSetName, multiGeometryList, Altitude, StyleURL);
        }

        /// <summary>
        /// Does the same as CreateKMLData2D, but with Point3D samples, whose Z values reach
        /// SampleListToKML through the group.
        /// </summary>
        public static List<string> CreateKMLData3D(string DataSetName, List<ExPolygonF> SPg, List<Point3D> Samples, float Altitude, string StyleURL = "")
        {
            List<MultiGeometryList> multiGeometryList = new List<MultiGeometryList>();
            MultiGeometryList MGL = new MultiGeometryList(SPg, Samples, DataSetName);
            multiGeometryList.Add(MGL);
            return CreateKMLData(DataSetName, multiGeometryList, Altitude, StyleURL);
        }

        /// <summary>
        /// Returns the document as four ordered pieces: the XML header with the opening kml and
        /// Document tags, the shared style definitions plus an opening Folder named after
        /// DataSetName, all placemarks concatenated, and the closing tags. Joined in order, they
        /// form one KML document, and ConvertKMLToShapeFileAsync writes them to a file in that
        /// order. Each MultiGeometryList becomes one Placemark, empty groups contribute nothing,
        /// and the same Altitude and StyleURL apply to every group.
        /// </summary>
        public static List<string> CreateKMLData(string DataSetName, List<MultiGeometryList> geometries, float Altitude, string StyleURL = "")
        {
            List<string> Kml = new List<string>();
            // Declares the KML 2.2 default namespace and the gx extension namespace. The readers
            // take whatever namespace the root element uses, so files written here read back under
            // the KML namespace.
            Kml.Add("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + "<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\" >" + Environment.NewLine + "<Document>" + Environment.NewLine);
            // Defines the style ids that a StyleURL such as "#msn_ylw-pushpin" can reference. The
            // Folder opened at the end of this piece stays open until the last piece closes it.
            Kml.Add("<Style id=\"sn_ylw-pushpin\">" + Environment.NewLine +
                    "<PolyStyle>" + Environment.NewLine +
                      "<color>cf7faaff</color>" + Environment.NewLine +
                    "</PolyStyle>" + Environment.NewLine +
                  "</Style>" + Environment.NewLine +
                  "<StyleMap id=\"msn_ylw-pushpin\">" + Environment.NewLine +
                    "<Pair>" + Environment.NewLine +
                      "<key>normal</key>" + Environment.NewLine +
                      "<styleUrl>#sn_ylw-pushpin</styleUrl>" + Environment.NewLine +
                    "</Pair> " + Environment.NewLine +
                    "<Pair>" + Environment.NewLine +
                      "<key>highlight</key>" + Environment.NewLine +
                      "<styleUrl>#sh_ylw-pushpin</styleUrl>" + Environment.NewLine +
                    "</Pair>" + Environment.NewLine +
                  "</StyleMap>"
                + Environment.NewLine + "<Folder>" + Environment.NewLine + "<name>" + System.Security.SecurityElement.Escape(DataSetName) + "</name>" + Environment.NewLine);

            // All groups go into one StringBuilder, so the third piece is a single string whatever
            // the number of groups.
            StringBuilder data = new StringBuilder();
            foreach (MultiGeometryList MGL in geometries)
            {
                data.Append(MultiGeometryToKML(MGL.Name, MGL.Polygons, MGL.Samples, Altitude, StyleURL));
            }
            Kml.Add(data.ToString());

            Kml.Add("</Folder>" + Environment.NewLine + "</Document>" + Environment.NewLine + "</kml>");

            return Kml;
        }

        #endregion

        #region Public

        /// <summary>
        /// Reads every point and every polygon of all placemarks in the file into two flat lists,
        /// without keeping which placemark each came from. Both out lists are assigned before any
        /// parsing, but a parse failure throws out of the method.
        /// </summary>
        public static void PointAndPolygonsFromKMLFile(string KMLFileName, out List<Point3D> ListaPuntos, out List<ExPolygonF> ListaExpolygonF, bool DeleteNullAreaPolys = true)
        {
            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            // XElement.Load reads the whole file into memory. It throws for a missing file or
            // malformed XML, and that exception reaches the caller.
            XElement doc = XElement.Load(KMLFileName);

            //Puntos
            ListaPuntos = new List<Point3D>();
            XNamespace ns = doc.Name.Namespace;
            ListaExpolygonF = new List<ExPolygonF>();
            // Descendants finds Point elements at any depth under a Placemark, including those
            // inside a MultiGeometry. Point.Value concatenates all text below the Point, which is
            // normally its coordinates element.
            foreach (XElement Point in doc.Descendants(ns + "Placemark").Descendants(ns + "Point"))
            {
                // Splits on commas only. Two parts give a NaN Z, three parts give a negated Z, and
                // any other count, such as a Point holding several tuples, is skipped silently.
                // double.Parse accepts whitespace around each part, so "-3.5,40.25,100" with
                // surrounding newlines becomes (-3.5, 40.25, -100).
                string[] pp = Point.Value.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (pp.Length == 2)
                {
                    ListaPuntos.Add(new Point3D(double.Parse(pp[0], format), double.Parse(pp[1], format), double.NaN));
                }
                else if (pp.Length == 3)
                {
                    ListaPuntos.Add(new Point3D(double.Parse(pp[0], format), double.Parse(pp[1], format), -double.Parse(pp[2], format)));
                }
            }

            //poligonos
            if (doc.Descendants(ns + "Placemark") != null && doc.Descendants(ns + "Placemark").Descendants(ns + "Polygon") != null)
            {
                // Uses the same ring parsing as PolygonsFromKMLPolygon, but across the whole
                // document rather than one placemark.
                foreach (XElement polygon in doc.Descendants(ns + "Placemark").Descendants(ns + "Polygon"))
                {
                    ExPolygonF curexpol = new ExPolygonF();

                    //outer boundary
                    XElement outerBoundary = polygon.Element(ns + "outerBoundaryIs").Element(ns + "LinearRing").Element(ns + "coordinates");
                    // Each Polygon must have an outerBoundaryIs/LinearRing/coordinates chain, or
                    // the chained Element calls throw and abort the whole read. Tuples are
                    // separated by any whitespace, each tuple needs at least two comma-separated
                    // values, and only X and Y are parsed, as float, so any altitude is dropped.
                    string[] coordinates = outerBoundary.Value.Split(new char[] { '\n', '\t', '\r', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    //convert list of doubles
                    for (int i = 0; i < coordinates.Length; i++)
                    {
                        string[] xyz = coordinates[i].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                        float x = float.Parse(xyz[0], format);
                        float y = float.Parse(xyz[1], format);
                        // Consecutive duplicate vertices are dropped: "1,1 1,1 2,1" gives
                        // (1,1),(2,1). The closing vertex equals the first vertex but not the one
                        // before it, so it is kept. The comparison is exact.
                        if (curexpol.outer.Count == 0 || (x != curexpol.outer.Last().X || y != curexpol.outer.Last().Y))
                            curexpol.outer.Add(new PointF(x, y));
                    }

                    //inner boundaries (holes)
                    if (polygon.Elements(ns + "innerBoundaryIs") != null && polygon.Elements(ns + "innerBoundaryIs").Elements(ns + "LinearRing") != null)
                        foreach (XElement innerBoundary in polygon.Elements(ns + "innerBoundaryIs").Elements(ns + "LinearRing"))
                        {

                            // Each LinearRing under any innerBoundaryIs becomes one hole, with the
                            // same tuple parsing and duplicate rule. A LinearRing without a
                            // coordinates child throws.
                            List<PointF> hole = new List<PointF>();
                            string[] coordinatesh = innerBoundary.Element(ns + "coordinates").Value.Split(new char[] { '\n', '\t', '\r', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                            //convert list of doubles
                            for (int i = 0; i < coordinatesh.Length; i++)
                            {
                                string[] xyz = coordinatesh[i].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                                float x = float.Parse(xyz[0], format);
                                float y = float.Parse(xyz[1], format);
                                if (hole.Count == 0 || (x != hole.Last().X || y != hole.Last().Y))
                                    hole.Add(new PointF(x, y));
                            }
                            curexpol.holes.Add(hole);
                        }

                    // With DeleteNullAreaPolys set, the polygon is converted with
                    // MapProperties.DefaultIFactorGradesToInt and measured by Clipping.GetArea. A
                    // result of exactly zero, for example when all points lie on one line,
                    // discards the polygon.
                    if (DeleteNullAreaPolys)
                    {
                        if (Clipping.GetArea(curexpol.ToExPolygon(MapProperties.DefaultIFactorGradesToInt)) == 0) curexpol = null;
                    }

                    if (curexpol != null)
                    {
                        // Clean runs only on kept polygons and only after the area test, so the
                        // test sees the rings exactly as parsed.
                        curexpol.Clean();
                        ListaExpolygonF.Add(curexpol);
                    }
                }
            }
        }

        /// <summary>
        /// The KML file must have at least one polygons with extended data.
        /// </summary>
        public static List<string> GetKMLFileSchema(string KMLFileName)
        {
            // Collects the name attribute of each SimpleField in every Schema element, in document
            // order, keeping duplicates across schemas. The list is created whenever the sequence
            // test passes, so a file without Schema elements yields an empty list. A SimpleField
            // without a name attribute throws.
            List<string> fieldsList = null;

            XElement doc = XElement.Load(KMLFileName);
            XNamespace ns = doc.Name.Namespace;

            //leer SimpleFields
            if (doc.Descendants(ns + "Schema") != null)
            {
                fieldsList = new List<string>();
                foreach (XElement SchemaS in doc.Descendants(ns + "Schema"))
                {
                    foreach (XElement SimpleField in SchemaS.Elements(ns + "SimpleField"))
                    {
                        fieldsList.Add(SimpleField.Attribute("name").Value.ToString());
                    }
                }
            }
            return fieldsList;
        }

        /// <summary>
        /// The KML file must have at least one polygons with extended data.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetKMLExtendedDataValues(string KMLFileName)
        {
            // Maps each SimpleData name to the set of distinct values found under all placemarks.
            // For example, two placemarks with SimpleData name="Zone" holding "A" and "A" give
            // {"Zone": {"A"}}. A SimpleData without a name attribute throws.
            Dictionary<string, HashSet<string>> schema = null;

            XElement doc = XElement.Load(KMLFileName);
            XNamespace ns = doc.Name.Namespace;

            //leer SimpleData
            if (doc.Descendants(ns + "Schema") != null)
            {
                schema = new Dictionary<string, HashSet<string>>();
                foreach (XElement PM in doc.Descendants(ns + "Placemark"))
                {
                    foreach (XElement SimpleData in PM.Descendants(ns + "SimpleData"))
                    {
                        string name = SimpleData.Attribute("name").Value.ToString();
                        string value = SimpleData.Value.ToString();
                        // The first occurrence of a name creates its set. The HashSet uses the
                        // default ordinal, case-sensitive comparison, so "a" and "A" are kept as
                        // separate values.
                        if (!schema.ContainsKey(name)) schema.Add(name, new HashSet<string>());
                        schema[name].Add(value);
                    }
                }
            }
            return schema;
        }

        /// <summary>
        /// Returns a single-key dictionary that maps "Name" to the set of placemark name texts, and
        /// the out fieldName tells the caller that key. Only a direct name child counts, any
        /// placemark qualifies whatever its geometry, and null is returned when no name was found.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetNamedPolygonListFromKMLFile(string KMLFileName, out string fieldName)
        {
            fieldName = "Name";

            Dictionary<string, HashSet<string>> schema = new Dictionary<string, HashSet<string>>();
            schema.Add(fieldName, new HashSet<string>());

            XElement doc = XElement.Load(KMLFileName);
            XNamespace ns = doc.Name.Namespace;

            //poligonos
            if (doc.Descendants(ns + "Placemark") != null && doc.Descendants(ns + "Placemark").Descendants(ns + "Polygon") != null)
            {
                foreach (XElement placemarkKML in doc.Descendants(ns + "Placemark"))
                {
                    if (placemarkKML.Element(ns + "name") != null)
                    {
                        string label = placemarkKML.Element(ns + "name").Value;
                        schema[fieldName].Add(label);
                    }
                }
            }
            if (schema[fieldName].Count > 0)
                return schema;
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one entry per placemark that yields at least one polygon. Labels are made unique
        /// with a numeric suffix, so placemarks with the same name are never merged.
        /// </summary>
        public static Dictionary<string, List<ExPolygonF>> NamedPolygonsFromKMLFile(string KMLFileName, string FieldName = "", bool DeleteNullAreaPolys = true)
        {
            Dictionary<string, List<ExPolygonF>> expHashSet = new Dictionary<string, List<ExPolygonF>>();

            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            XElement doc = XElement.Load(KMLFileName);
            XNamespace ns = doc.Name.Namespace;
            //poligonos
            if (doc.Descendants(ns + "Placemark") != null && doc.Descendants(ns + "Placemark").Descendants(ns + "Polygon") != null)
            {
                foreach (XElement placemarkKML in doc.Descendants(ns + "Placemark"))
                {
                    // The default label is the current number of entries as text, used when
                    // neither a name nor the requested field gives one. For example, with two
                    // entries already stored, an unnamed placemark gets "2".
                    string polygonLabel = expHashSet.Count.ToString();
                    if (string.IsNullOrEmpty(FieldName))
                    {
                        if (placemarkKML.Element(ns + "name") != null)
                        {
                            polygonLabel = placemarkKML.Element(ns + "name").Value;
                        }
                    }
                    else
                    {
                        // A missing ExtendedData or SchemaData (null chain) or no matching
                        // SimpleData (First throws) is caught, and the default label is kept. The
                        // name attribute is matched exactly and case-sensitively.
                        try
                        {
                            List<XElement> fields = placemarkKML.Element(ns + "ExtendedData").Element(ns + "SchemaData").Elements(ns + "SimpleData").Select(field => field).ToList();
                            polygonLabel = fields.Where(field => field.Attribute("name") != null && field.Attribute("name").Value == FieldName).First().Value;
                        }
                        catch { }
                    }
                    // Finds the smallest j for which label+j is unused. For example, if "Lake" and
                    // "Lake0" exist, j becomes 1 and the label becomes "Lake1". That label is
                    // unused, so the outer loop ends after one pass.
                    while (expHashSet.ContainsKey(polygonLabel))
                    {
                        int j = 0;
                        while (expHashSet.ContainsKey(polygonLabel + j.ToString()))
                        {
                            j++;
                        }
                        polygonLabel += j.ToString();

                    }

                    // The label is only used when the placemark yields polygons. Placemarks
                    // holding only points are skipped without adding an entry.
                    List<ExPolygonF> expolysFromPlacemark = PolygonsFromKMLPolygon(placemarkKML, ns, DeleteNullAreaPolys);

                    if (expolysFromPlacemark != null && expolysFromPlacemark.Count > 0)
                        expHashSet.Add(polygonLabel, expolysFromPlacemark);
                }
            }
            return expHashSet;
        }

        /// <summary>
        /// Works like NamedPolygonsFromKMLFile, but also keeps each placemark's SimpleData
        /// attributes. Placemarks with the same label are merged into one GeometryListWithAttribs
        /// instead of being renamed.
        /// </summary>
        public static Dictionary<string, GeometryListWithAttribs> NamedPolygonsWithExtendedDataFromKMLFile(string KMLFileName, string FieldName = "", bool DeleteNullAreaPolys = true)
        {
            Dictionary<string, GeometryListWithAttribs> expHashSet = new Dictionary<string, GeometryListWithAttribs>();

            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            XElement doc = XElement.Load(KMLFileName);
            XNamespace ns = doc.Name.Namespace;
            //poligonos
            if (doc.Descendants(ns + "Placemark") != null && doc.Descendants(ns + "Placemark").Descendants(ns + "Polygon") != null)
            {
                foreach (XElement placemarkKML in doc.Descendants(ns + "Placemark"))
                {
                    // There is no count-based default here: the label comes from the name only
                    // when FieldName is empty, otherwise from the field below, and placemarks with
                    // neither end up under "".
                    string polygonLabel = null;
                    Dictionary<string, string> attribs = new Dictionary<string, string>();
                    if (string.IsNullOrEmpty(FieldName))
                    {
                        if (placemarkKML.Element(ns + "name") != null)
                        {
                            polygonLabel = placemarkKML.Element(ns + "name").Value;
                        }
                    }

                    // Attributes are collected for every placemark, whether or not FieldName is
                    // set.
                    try
                    {
                        List<XElement> fields = placemarkKML.Element(ns + "ExtendedData").Element(ns + "SchemaData").Elements(ns + "SimpleData").Select(field => field).ToList();
                        foreach (XElement f in fields)
                        {
                            try
                            {
                                // Dictionary.Add throws on a repeated name or a missing name
                                // attribute. The inner catch skips only that field, so the first
                                // value of a repeated name wins.
                                attribs.Add(f.Attribute("name").Value, f.Value);
                            }
                            catch { }
                        }
                        // The field lookup runs only when the name gave nothing. If the lookup
                        // throws, the outer catch keeps the attributes already gathered.
                        if (string.IsNullOrWhiteSpace(polygonLabel)) polygonLabel = fields.Where(field => field.Attribute("name") != null && field.Attribute("name").Value == FieldName).First().Value;
                    }
                    catch
                    {
                    }


                    // Null or blank labels are normalised to "", so all unlabelled placemarks
                    // share one dictionary entry.
                    if (string.IsNullOrWhiteSpace(polygonLabel))
                    {
                        polygonLabel = "";
                    }

                    List<ExPolygonF> expolysFromPlacemark = PolygonsFromKMLPolygon(placemarkKML, ns, DeleteNullAreaPolys);

                    if (expolysFromPlacemark != null && expolysFromPlacemark.Count > 0)
                    {
                        // For a repeated label, this placemark's polygons and attributes are
                        // passed to the existing entry's Add, with no new key.
                        if (expHashSet.ContainsKey(polygonLabel))
                        {
                            expHashSet[polygonLabel].Add(expolysFromPlacemark, attribs);
                        }
                        else
                        {
                            expHashSet.Add(polygonLabel, new GeometryListWithAttribs(expolysFromPlacemark, attribs));
                        }
                    }
                }
            }
            return expHashSet;
        }


        /// <summary>
        /// Groups points and polygons by a label taken from the placemark name or from
        /// groupFieldName. Points and polygons go into separate dictionaries under the same labels,
        /// and placemarks sharing a label are merged with AddRange.
        /// </summary>
        public static void GrouppedPointsAndPolygonsFromKMLFile(string KMLFileName, out Dictionary<string, List<ExPolygonF>> namedPolygons, out Dictionary<string, List<Point3D>> namedPoints, string groupFieldName, bool DeleteNullAreaPolys = true)
        {
            namedPolygons = new Dictionary<string, List<ExPolygonF>>();
            namedPoints = new Dictionary<string, List<Point3D>>();


            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            XElement doc = XElement.Load(KMLFileName);
            XNamespace ns = doc.Name.Namespace;

            if (doc.Descendants(ns + "Placemark") != null)
            {
                foreach (XElement placemarkKML in doc.Descendants(ns + "Placemark"))
                {
                    // The default label is the number of polygon groups so far. Unlabelled
                    // placemarks that add no polygon leave that count unchanged, so consecutive
                    // ones share the same label.
                    string groupLabel = namedPolygons.Count.ToString();
                    if (string.IsNullOrEmpty(groupFieldName))
                    {
                        if (placemarkKML.Element(ns + "name") != null)
                        {
                            groupLabel = placemarkKML.Element(ns + "name").Value;
                        }
                    }
                    else
                    {
                        try
                        {
                            List<XElement> fields = placemarkKML.Element(ns + "ExtendedData").Element(ns + "SchemaData").Elements(ns + "SimpleData").Select(field => field).ToList();
                            groupLabel = fields.Where(field => field.Attribute("name") != null && field.Attribute("name").Value == groupFieldName).First().Value;
                        }
                        catch { }
                    }

                    //Puntos
                    List<Point3D> ListaPuntos = new List<Point3D>();
                    // Uses the same point parsing as PointAndPolygonsFromKMLFile, limited to this
                    // placemark: two values give a NaN Z, three give a negated Z.
                    foreach (XElement Point in placemarkKML.Descendants(ns + "Point"))
                    {
                        string[] pp = Point.Value.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (pp.Length == 2)
                        {
                            ListaPuntos.Add(new Point3D(double.Parse(pp[0], format), double.Parse(pp[1], format), double.NaN));
                        }
                        else if (pp.Length == 3)
                        {
                            ListaPuntos.Add(new Point3D(double.Parse(pp[0], format), double.Parse(pp[1], format), -double.Parse(pp[2], format)));
                        }
                    }
                    if (ListaPuntos != null && ListaPuntos.Count > 0)
                    {
                        // For an existing label, the points are appended. Otherwise this
                        // placemark's list becomes the entry itself.
                        if (namedPoints.ContainsKey(groupLabel))
                            namedPoints[groupLabel].AddRange(ListaPuntos);
                        else
                            namedPoints.Add(groupLabel, ListaPuntos);
                    }

                    //poligonos
                    List<ExPolygonF> lstptf = PolygonsFromKMLPolygon(placemarkKML, ns, DeleteNullAreaPolys);
                    // Polygons from PolygonsFromKMLPolygon are grouped in the same way, appended
                    // when the label already exists.
                    if (lstptf != null && lstptf.Count > 0)
                    {
                        if (namedPolygons.ContainsKey(groupLabel))
                        {
                            namedPolygons[groupLabel].AddRange(lstptf);
                        }
                        else
                        {
                            namedPolygons.Add(groupLabel, lstptf);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Use ogr2ogr to convert KML into shape file. 
        /// </summary>
        public static bool ConvertKMLToShapeFileAsync(Form ownerForm, List<string> KMLData, string ShpFile, string ogr2ogrPath, int timeOutmiliSeconds, ref TaskUtils.ExternCancelation externCancel, out string errorMessage, bool ShowErrorMessages = true, bool ShowWarningMessages = true)
        {
            // GetTempFileName creates an empty temp file whose path the task overwrites with the
            // KML text. The finally block deletes it on every exit, including cancellation and
            // exceptions.
            string KMLFile = Path.GetTempFileName();
            try
            {
                Task<bool> t;
                string errorMessagelocal = "";

                // A lambda cannot capture a ref parameter, so the cancellation object is copied
                // into a local that the task uses.
                TaskUtils.ExternCancelation lexternCancel = externCancel;

                // The task first writes the KML pieces to the temp file through
                // Utils.WriteToTextFile, then runs ConvertKMLToShapeFile with the given timeout.
                // It is only created here and starts on the next line.
                t = new Task<bool>(() =>
                    {
                        Utils.WriteToTextFile(KMLFile, KMLData, null);
                        return ConvertKMLToShapeFile(ownerForm, KMLFile, ShpFile, ogr2ogrPath, ref lexternCancel, out errorMessagelocal, ShowErrorMessages, ShowWarningMessages, timeOutmiliSeconds);
                    });
                t.Start();

                // The calling thread waits in 100 ms slices and refreshes the wait form each time.
                // If the task throws, Wait rethrows the exception wrapped in an
                // AggregateException, which leaves through the finally block.
                while (!t.Wait(100))
                {
                    ActiveWaitForm.SetPanelWorkingBar("Generating shapefile file. Please wait...", true, true);

                    // Cancellation applies when the caller set Cancel, or when the user pressed
                    // the wait form's cancel button and CancelOnWaitFormCancelButton allows it.
                    // Cancel is then set on the caller's object, and the loop still waits for the
                    // task to end.
                    if (externCancel.Cancel || (ActiveWaitForm.Cancel && externCancel.CancelOnWaitFormCancelButton))
                    {
                        externCancel.Cancel = true;
                        System.Threading.Thread.Sleep(100);
                    }

                }
                // The task fills errorMessagelocal through its out parameter, and it is read only
                // after the task has finished.
                errorMessage = errorMessagelocal;
                // When cancellation was requested, the result is false whatever the task returned.
                if (!externCancel.Cancel)
                    return t.Result;
                else return false;
            }
            finally
            {
                SystemUtils.TryDelete(KMLFile);
            }
        }

        /// <summary>
        /// Use ogr2ogr to convert KML into shape file. 
        /// </summary>
        public static bool ConvertKMLToShapeFile(Form ownerForm, string KMLFile, string ShpFile, string ogr2ogrPath, ref TaskUtils.ExternCancelation externCancel, out string errorMessage, bool ShowErrorMessages = true, bool ShowWarningMessages = true, int TimeoutMiliSecs = 120000)
        {
            // errorMessage stays empty on success and on the exception path. It is only set when
            // the process run fails or stderr holds something other than a warning.
            errorMessage = "";
            try
            {
                // ogr2ogr takes the destination before the source, -f selects the shapefile
                // driver, and -overwrite replaces existing output. The result reads -overwrite -f
                // "ESRI Shapefile" "out.shp" "in.kml", with both paths quoted so that spaces
                // survive.
                string arguments = "-f \"ESRI Shapefile\" \"" + ShpFile + "\" \"" + KMLFile + "\"";
                arguments = "-overwrite " + arguments;
                string pStdOut, pStdErr;
                int pExitCode;
                // A false return from the process runner gives "Canceled" or a generic message. No
                // message box is shown when the run was cancelled.
                if (!SystemUtils.RunDOSProcessAndWait(ogr2ogrPath, arguments, TimeoutMiliSecs, out pStdOut, out pStdErr, out pExitCode, ref externCancel, true))
                {
                    if (externCancel.Cancel) errorMessage = "Canceled"; else errorMessage = "File cannot be saved. ogr2ogr application hasn't responded correctly.";
                    if (ShowErrorMessages && !externCancel.Cancel) MessageBoxWF.Show(ownerForm, errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // Success is judged from the stderr text. Text starting with "warning", in any
                // letter case, only raises a warning box and still returns true; any other stderr
                // output is a failure.
                if (pStdErr != "")
                {
                    if (pStdErr.ToLower().StartsWith("warning"))
                    {
                        if (ShowWarningMessages) MessageBoxWF.Show(ownerForm, "Ogr2ogr application has sent a warning. Returned message: " + pStdErr, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        errorMessage = "Ogr2ogr application hasn't responded correctly. Returned message: " + pStdErr;
                        if (ShowErrorMessages) MessageBoxWF.Show(ownerForm, errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                // Any exception ends here with a generic message box and false, leaving
                // errorMessage empty.
                if (ShowErrorMessages) MessageBoxWF.Show(ownerForm, "File cannot be saved. ogr2ogr application hasn't responded correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that creates a fresh cancellation object whose Cancel is not tied
        /// to the wait form's button, then discards the error message.
        /// </summary>
        public static bool ConvertShapeFileToKML(Form ownerForm, string ShpFile, string KMLFile, string ogr2ogrPath, double ToleranceMinutes, Encoding targetEncoding, string WHERE = "", bool ShowErrorMessages = true, bool ShowWarningMessages = true, int TimeoutMiliSecs = 120000)
        {
            string errorMessage;
            TaskUtils.ExternCancelation externCancel = new TaskUtils.ExternCancelation();
            externCancel.CancelOnWaitFormCancelButton = false;
            return ConvertShapeFileToKML(ownerForm, ShpFile, KMLFile, ogr2ogrPath, ToleranceMinutes, targetEncoding, ref externCancel, out errorMessage, WHERE, ShowErrorMessages, ShowWarningMessages, TimeoutMiliSecs);
        }

        /// <summary>
        /// Runs the shapefile-to-KML conversion on a task with a null owner form and all message
        /// boxes turned off, polling every 100 ms to show the file name on the wait form.
        /// </summary>
        public static bool ConvertShapeFileToKMLAsync(string ShpFile, string KMLFile, string ogr2ogrPath, double ToleranceMinutes, Encoding targetEncoding, ref TaskUtils.ExternCancelation externCancel, out string errorMessage, string WHERE = "", int TimeoutMiliSecs = -1)
        {
            string fileName = Path.GetFileNameWithoutExtension(ShpFile);

            string errorMessagelocal = "";

            // This copy is needed because a lambda cannot capture the ref parameter.
            TaskUtils.ExternCancelation lexternCancel = externCancel;
            Task<bool> t = new Task<bool>(() => ConvertShapeFileToKML(null, ShpFile, KMLFile, ogr2ogrPath, ToleranceMinutes, targetEncoding, ref lexternCancel, out errorMessagelocal, WHERE, false, false, TimeoutMiliSecs));
            t.Start();
            //se inicia la espera mostrando el waitform. Si el waitform se cancela, no se para, se sigue esperando.
            while (!t.Wait(100))
            {
                ActiveWaitForm.SetPanelWorkingBar("Loading file " + fileName + ". Please wait...", true, true);
                if (externCancel.Cancel || (externCancel.CancelOnWaitFormCancelButton && ActiveWaitForm.Cancel))
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            errorMessage = errorMessagelocal;
            // The loop above ends only when the task finishes. The result is false whenever
            // externCancel.Cancel is set at that point, otherwise it is the task's result.
            if (!externCancel.Cancel)
                return t.Result;
            else return false;
        }

        public static bool ConvertShapeFileToKML(Form ownerForm, string ShpFile, string KMLFile, string ogr2ogrPath, double ToleranceMinutes, Encoding targetEncoding, ref TaskUtils.ExternCancelation externCancel, out string errorMessage, string WHERE = "", bool ShowErrorMessages = true, bool ShowWarningMessages = true, int TimeoutMiliSecs = 120000)
        {
            errorMessage = "";
            try
            {
                // A tolerance of 0 becomes 0.000001, and any other value is divided by 300. For
                // example, 0.3 becomes 0.001.
                if (ToleranceMinutes == 0)
                    ToleranceMinutes = 0.000001;
                else
                    ToleranceMinutes /= 300;//Se divide la tolerancia para que la simplificación de KML sea algo menor. Así en conversiones en las que se hayan simplificado los poligonos con 3 o 4 decimales también queden simplificados aqui.

                // The "." separator writes the tolerance in the form ogr2ogr parses, so 0.001
                // becomes "0.001".
                NumberFormatInfo format = new NumberFormatInfo();
                format.NumberDecimalSeparator = ".";
                format.NumberDecimalDigits = 15;

                // Here the destination KML comes first and the source shapefile second, both
                // quoted.
                string arguments = " -f \"KML\" \"" + KMLFile + "\" \"" + ShpFile + "\"";
                if (ToleranceMinutes != 0)
                {
                    arguments += " -simplify " + ToleranceMinutes.ToString(format);
                }
                if (!string.IsNullOrEmpty(WHERE))
                {
                    // The filter is passed as one quoted argument. Embedded double quotes become
                    // single quotes, so Name = "A" is sent as -WHERE "Name = 'A'".
                    arguments += " -WHERE \"" + WHERE.Replace("\"", "'") + "\"";
                }

                // Encoding defines no == operator, so this compares references. Only the
                // Encoding.UTF8 instance itself skips this option and the later repair step.
                if (targetEncoding != Encoding.UTF8)
                {
                    //https://gis.stackexchange.com/questions/61008/odd-character-encoding-when-converting-from-shp-to-kml-with-ogr2ogr
                    arguments += " --config OGR_FORCE_ASCII NO ";
                }

                string pStdOut, pStdErr;
                int pExitCode;
                // Failure handling is the same as in the KML-to-shapefile direction: "Canceled" or
                // a generic message, with no box when cancelled.
                if (!SystemUtils.RunDOSProcessAndWait(ogr2ogrPath, arguments, TimeoutMiliSecs, out pStdOut, out pStdErr, out pExitCode, ref externCancel, true))
                {
                    if (externCancel.Cancel) errorMessage = "Canceled"; else errorMessage = "File cannot be saved. ogr2ogr application hasn't responded correctly.";
                    if (ShowErrorMessages && !externCancel.Cancel) MessageBoxWF.Show(ownerForm, errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                if (pStdErr != "")
                {
                    if (pStdErr.ToLower().StartsWith("warning"))
                    {
                        if (ShowWarningMessages) MessageBoxWF.Show(ownerForm, "Ogr2ogr application has sent a warning. Returned message: " + pStdErr, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        errorMessage = "Ogr2ogr application hasn't responded correctly. Returned message: " + pStdErr;
                        if (ShowErrorMessages) MessageBoxWF.Show(ownerForm, errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }

                // For a non-UTF-8 target, the written file is passed to
                // XMLUtils.RepairXMLUTFEncoding after success. Any failure there is ignored, and
                // the method still returns true.
                if (File.Exists(KMLFile) && targetEncoding != Encoding.UTF8)
                {
                    try
                    {
                        TorleNo.XMLUtils.RepairXMLUTFEncoding(KMLFile, targetEncoding);
                    }
                    catch
                    {

                    }
                }

                return true;
            }
            catch
            {
                if (ShowErrorMessages) MessageBoxWF.Show(ownerForm, "File cannot be saved. ogr2ogr application hasn't responded correctly.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns one entry per placemark, holding its attributes, points and polygons. Placemarks
        /// without geometry still get an entry. The label is the placemark name, or the entry count
        /// when there is no name.
        /// </summary>
        public static Dictionary<string, GeometryListWithAttribs> GetKMLElementsFromFile(string KMLFileName, bool DeleteNullAreaPolys = true)
        {
            Dictionary<string, GeometryListWithAttribs> allElements = new Dictionary<string, GeometryListWithAttribs>();

            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            XElement doc = XElement.Load(KMLFileName);
            XNamespace ns = doc.Name.Namespace;

            if (doc.Descendants(ns + "Placemark") == null)
                return allElements;

            foreach (XElement placemarkKML in doc.Descendants(ns + "Placemark"))
            {
                GeometryListWithAttribs geometryList = new GeometryListWithAttribs();

                string groupLabel = allElements.Count.ToString();
                if (placemarkKML.Element(ns + "name") != null)
                {
                    groupLabel = placemarkKML.Element(ns + "name").Value;
                }

                try
                {
                    List<XElement> fields = placemarkKML.Element(ns + "ExtendedData").Element(ns + "SchemaData").Elements(ns + "SimpleData").Select(field => field).ToList();
                    foreach (XElement field in fields)
                    {
                        // Each SimpleData is added by its own Add call, with an empty polygon list
                        // and a one-pair dictionary, so attributes arrive one field at a time. A
                        // field without a name attribute throws, and the catch then skips the rest
                        // of that placemark's fields.
                        geometryList.Add(new List<ExPolygonF>(), new Dictionary<string, string> { { field.Attribute("name").Value, field.Value } });
                    }
                }
                catch { }

                //Puntos
                List<PointD> ListaPuntos = new List<PointD>();
                foreach (XElement Point in placemarkKML.Descendants(ns + "Point"))
                {
                    string[] pp = Point.Value.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // Both two- and three-value tuples are accepted, but PointD holds only two
                    // coordinates, so any Z is dropped. Points are assigned only when at least one
                    // was found.
                    if (pp.Length == 2 || pp.Length == 3)
                    {
                        ListaPuntos.Add(new PointD(double.Parse(pp[0], format), double.Parse(pp[1], format)));
                    }
                }
                if (ListaPuntos != null && ListaPuntos.Count > 0)
                    geometryList.Points = ListaPuntos;

                //poligonos
                geometryList.Polygons = PolygonsFromKMLPolygon(placemarkKML, ns, DeleteNullAreaPolys);

                // A repeated label gets "_" plus the current entry count. For example, a second
                // "Well" arriving when 4 entries exist is stored as "Well_4". Polygons were
                // assigned above even when the list is empty.
                if (allElements.ContainsKey(groupLabel)) groupLabel += "_" + allElements.Count.ToString();
                allElements.Add(groupLabel, geometryList);
            }
            return allElements;
        }

        #endregion

        #region Private

        /// <summary>
        /// Parses every Polygon at any depth under one placemark, including those inside a
        /// MultiGeometry, into a list of ExPolygonF. The per-placemark readers share it, and it
        /// returns an empty list when there are none.
        /// </summary>
        private static List<ExPolygonF> PolygonsFromKMLPolygon(XElement placemarkKML, XNamespace kmlNS, bool DeleteNullAreaPolys)
        {
            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            List<ExPolygonF> lstptf = new List<ExPolygonF>();
            foreach (XElement polygon in placemarkKML.Descendants(kmlNS + "Polygon"))
            {
                ExPolygonF curexpol = new ExPolygonF();

                //outer boundary
                XElement outerBoundary = polygon.Element(kmlNS + "outerBoundaryIs").Element(kmlNS + "LinearRing").Element(kmlNS + "coordinates");
                // Tuples are split on whitespace, then on commas. X and Y are parsed as float and
                // any altitude is dropped, and a missing outer boundary chain throws.
                string[] coordinates = outerBoundary.Value.Split(new char[] { '\n', '\t', '\r', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                //convert list of doubles
                for (int i = 0; i < coordinates.Length; i++)
                {
                    string[] xyz = coordinates[i].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                    float x = float.Parse(xyz[0], format);
                    float y = float.Parse(xyz[1], format);
                    // Consecutive exact duplicates are skipped, while the closing vertex that
                    // repeats the first is kept.
                    if (curexpol.outer.Count == 0 || (x != curexpol.outer.Last().X || y != curexpol.outer.Last().Y))
                        curexpol.outer.Add(new PointF(x, y));
                }

                //inner boundaries (holes)
                if (polygon.Elements(kmlNS + "innerBoundaryIs") != null && polygon.Elements(kmlNS + "innerBoundaryIs").Elements(kmlNS + "LinearRing") != null)
                    foreach (XElement innerBoundary in polygon.Elements(kmlNS + "innerBoundaryIs").Elements(kmlNS + "LinearRing"))
                    {

                        List<PointF> hole = new List<PointF>();
                        // Each inner LinearRing becomes one hole with the same parsing and
                        // duplicate rule.
                        string[] coordinatesh = innerBoundary.Element(kmlNS + "coordinates").Value.Split(new char[] { '\n', '\t', '\r', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                        //convert list of doubles
                        for (int i = 0; i < coordinatesh.Length; i++)
                        {
                            string[] xyz = coordinatesh[i].Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                            float x = float.Parse(xyz[0], format);
                            float y = float.Parse(xyz[1], format);
                            if (hole.Count == 0 || (x != hole.Last().X || y != hole.Last().Y))
                                hole.Add(new PointF(x, y));
                        }
                        curexpol.holes.Add(hole);
                    }

                if (DeleteNullAreaPolys)
                {
                    // Polygons whose converted area is exactly zero are discarded before Clean
                    // when DeleteNullAreaPolys is set.
                    if (Clipping.GetArea(curexpol.ToExPolygon(MapProperties.DefaultIFactorGradesToInt)) == 0) curexpol = null;
                }

                if (curexpol != null)
                {
                    curexpol.Clean();
                    // The outer ring is checked again after Clean before the polygon is added to
                    // the result.
                    if (curexpol.outer != null) lstptf.Add(curexpol);
                }
            }

            return lstptf;
        }

        #endregion
    }

}
