/*
 * Keeps an ordered list of customizable mapping operation lists and converts it to XML or to a
 * compressed binary pack, and back again. One sub-list, recognised by a fixed ID, is the default
 * target: AddOp and AddOpList go through the DefaultMapMacroOperationList getter, which finds that
 * list or creates it at index 0. Query and export methods loop over every sub-list and either stop
 * at the first hit or join the results in collection order. Saving goes through ToXML or
 * Serialize. LoadFromFile picks the XML or binary path from the file's first line, and UnSerialize
 * uses the stored format version to choose the sub-list decoder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Threading.Tasks;

using MathUtils;
using ModestRLib;
using ModestRLib.Geometry;

namespace TorleNo
{
    /// <summary>
    /// Colección de listas de operaciones de mapeado que se puede personalizar,
    /// es decir cambiar individualmente visibilidad, nombres
    /// posiblemente añadir y eliminar rasters (que en realidad no se usa ahora, AGO12)
    /// Se usa en vez de MapMacroOperationList cuando se desea personalizar el mapeado, o cuando hay que guardar la información en un archivo
    /// </summary>
    public class CustomizableMapMacroOpCollection : List<CustomizableMapMacroOpList>
    {
        /// <summary>
        /// Class version written into both XML and binary output. UnSerialize throws
        /// ModestRMapNewerFileFormat when the stored class version is larger than this value.
        /// </summary>
        private const int VersionClassNum = 1;
        /// <summary>
        /// Binary format version, written into the file header and into the packed payload.
        /// UnSerialize reads the payload copy: below 2 an extra raster block follows, below 3
        /// sub-lists are stored as compressed XML strings, and from 3 upward they are stored as
        /// compressed packed bytes. Being a public field, it can differ per instance, and
        /// GetVisibleCollection copies it.
        /// </summary>
        public int FormatVERSIONNUMBER = 3;// version actual de formato binario
        private const bool SAVERASTEREDMAPS = false;

        /// <summary>
        /// Marker ID of the default operation list. The default-list getter and setter, ToXML and
        /// FromXML all find that list by comparing against this string.
        /// </summary>
        public const String DefaultMapMacroOperationListID = "29064C2E-2745-4F72-B381-A508AA8F2C5A";
        public const String DefaultMapMacroOperationListName = "User-add operations";

        /// <summary>
        /// Map properties handed to sub-lists created here (the new default list, Consolidate) and
        /// to the copy made by GetVisibleCollection.
        /// </summary>
        private MapProperties mapProps;
        public Taxonomia MapTaxonomy;

        /// <summary>
        /// Cached reference to the default list, refreshed each time DefaultMapMacroOperationList
        /// is read. GetVisibleCollection copies this field as it stands rather than calling the
        /// getter.
        /// </summary>
        private CustomizableMapMacroOpList _DefaultMapMacroOperationList;

        public CustomizableMapMacroOpCollection(MapProperties mapProps) 
        {
            this.mapProps = mapProps;
        }

        /// <summary>
        /// Devuelve una lista de operaciones que puede ser guardada en un archivo ModestRMapping
        /// a partir de la información de esta lista (mediante su método ToString()
        /// </summary>
        public CustomizableMapMacroOpCollection GetVisibleCollection()
        {
            // Builds a new collection that shares map properties, taxonomy and the default-list
            // reference, but holds only the sub-lists whose Visible flag is set. The same sub-list
            // objects are added, so changes made through either collection reach both.
            CustomizableMapMacroOpCollection c = new CustomizableMapMacroOpCollection(mapProps);
            c.FormatVERSIONNUMBER = FormatVERSIONNUMBER;
            c.MapTaxonomy = MapTaxonomy;
            c.FormatVERSIONNUMBER = FormatVERSIONNUMBER;
            c._DefaultMapMacroOperationList = _DefaultMapMacroOperationList;
            // A hidden default list is left out here even though the copied field still points at
            // it. A later read of DefaultMapMacroOperationList on the copy finds no list with the
            // default ID, so it creates a new one at index 0.
            c.AddRange(this.Where<CustomizableMapMacroOpList>(m => m.Visible));

            return c;
        }

        /// <summary>
        /// True when at least one sub-list reports MapModified. Assigning false calls
        /// ResetMapModifiedFlag(false) on each sub-list, and assigning true changes nothing.
        /// </summary>
        public bool ExistSubMapModified
        {
            get
            {
              if (Exists(op => op.MapModified))
                  return true;
              else
                return false;
            }
            set 
            { 
                if (!value)
                  ForEach(op => op.ResetMapModifiedFlag(false));
            }
        }

        /// <summary>
        /// default operation list for adding operations
        /// </summary>
        public CustomizableMapMacroOpList DefaultMapMacroOperationList
        {
            // Takes the first sub-list that carries the default ID and gives it the default name
            // when its name is blank. When no such list exists, it creates one with that ID and
            // name, a backward-diagonal hatch and a red main colour, and inserts it at index 0.
            // Reading this property can therefore change the collection, which is why it runs
            // under a lock on the collection object.
            get
            {
                // the collection always has a default operation list which is used for absorving operations not handled by other lists.
                lock (this)
                {
                    // we look for one
                    if (Exists(op => op.ID == DefaultMapMacroOperationListID))
                    {
                        _DefaultMapMacroOperationList = this.First(op => op.ID == DefaultMapMacroOperationListID);
                        if (string.IsNullOrWhiteSpace(_DefaultMapMacroOperationList.Name))
                            _DefaultMapMacroOperationList.Name = DefaultMapMacroOperationListName;
                    }
                    else // create a new one
                    {
                        _DefaultMapMacroOperationList = new CustomizableMapMacroOpList(mapProps);
                        _DefaultMapMacroOperationList.ID = DefaultMapMacroOperationListID;
                        _DefaultMapMacroOperationList.Name = DefaultMapMacroOperationListName;
                        _DefaultMapMacroOperationList.CustomProperties.SetMainBrushStyle(HatchStyle.BackwardDiagonal);
                        _DefaultMapMacroOperationList.CustomProperties.SetMainColor(Color.Red);

                        this.Insert(0, _DefaultMapMacroOperationList);
                    }

                    return _DefaultMapMacroOperationList;
                }
            }
            // Removes every sub-list with the default ID, stamps that ID onto the given list and
            // inserts it at index 0. The collection ends with exactly one default list, at the
            // front. The given list keeps its own name; only the getter fills in a blank name.
            set
            {
                lock (this)
                {
                    // we remove all lists wit the same ID (We should have 1 at most)
                  if(Exists(op => op.ID == DefaultMapMacroOperationListID))
                  {
                    RemoveAll(op => op.ID == DefaultMapMacroOperationListID);
                  }

                    _DefaultMapMacroOperationList = value;
                    _DefaultMapMacroOperationList.ID = DefaultMapMacroOperationListID;

                    this.Insert(0, _DefaultMapMacroOperationList);
                }
            }
        }

        /// <summary>
        /// añade una macro operation list a la macro operation list de este objeto
        /// </summary>
        public CustomizableMapMacroOpList Add(MapMacroOperationList mapa, MapProperties mapProps)
        {
            // Wraps a plain operation list into a new customizable sub-list using the mapProps
            // argument rather than the collection's own, appends it at the end, and returns it so
            // the caller can set its name, colours or visibility.
            CustomizableMapMacroOpList oplist = new CustomizableMapMacroOpList(mapa, mapProps);
            this.Add(oplist);
            return oplist;
        }

        /// <summary>
        /// converts this object to one MapMacroOperationList
        /// </summary>
        /// <returns></returns>
        public MapMacroOperationList GetAsSingleMapOPList()
        {
            // Flattens all sub-lists into one plain operation list carrying the collection's
            // taxonomy. Sub-lists are taken in collection order, and Visible is not checked, so
            // hidden sub-lists are included.
            MapMacroOperationList res = new MapMacroOperationList();
            res.MapTaxonomy = MapTaxonomy;
            res.AddOpList(this.SelectMany(op => op.getList()).ToList());
            return res;
        }


        /// <summary>
        /// Añade una operación a la lista por defecto
        /// </summary>
        public bool AddOp(MapOperationReg opr) 
        {
          // Goes through the property getter, so the default list is created at index 0 when it is
          // missing. The return value is true in every case.
          DefaultMapMacroOperationList.AddOp(opr);
          return true;
        }

        /// <summary>
        /// Añade una MapMacroOperationList a la lista por defecto
        /// </summary>
        public bool AddOpList(MapMacroOperationList oprList)
        {
            // Adds the whole list to the default sub-list, creating that sub-list first if needed;
            // returns true in every case.
            DefaultMapMacroOperationList.AddOpList(oprList);
            return true;
        }

        /// <summary>
        /// Only forwards to List.Clear. Because it is declared new rather than override, a call
        /// made through a List&lt;CustomizableMapMacroOpList&gt; reference reaches the base method
        /// directly, with the same effect.
        /// </summary>
        public new void Clear() 
        {
            base.Clear();
        }

        /// <summary>
        /// remove empty map lists and consolidate
        /// </summary>
        public void ConsolidateThis()
        {
         // Calls ConsolidateThis on each sub-list, which changes them in place. The collection's
         // own membership is not changed by this loop.
         foreach (CustomizableMapMacroOpList opList in this)
         {
           opList.ConsolidateThis();
         }

        }

        /// <summary>
        /// Consolida las listas de mapas que tengan los mismos colores, lo cual deberia conducir a un archivo de menor tamaño
        /// </summary>
        public CustomizableMapMacroOpCollection Consolidate()
        {
            // Returns a new collection made of each sub-list's Consolidate() result, in the same
            // order. The new collection shares mapProps, but MapTaxonomy is not copied and
            // FormatVERSIONNUMBER keeps its initial value of 3.
            CustomizableMapMacroOpCollection result = new CustomizableMapMacroOpCollection(mapProps);

            foreach (CustomizableMapMacroOpList customizableOpList in this)
            {
              result.Add(customizableOpList.Consolidate());
            }

            return result;
        }

        public bool ContainsOperations()
        {
            // True when any sub-list holds at least one operation, hidden sub-lists included. An
            // empty collection gives false.
            if (this.Count(op => op.getList().Count() > 0) > 0)
                return true;
            else
                return false;
        }

        public bool ContainsSelectionData()
        {
            // Stops at the first sub-list that reports selection data, so later sub-lists are not
            // visited.
            foreach (CustomizableMapMacroOpList opList in this)
            {
                if (opList.ContainsSelectionData())
                    return true;
            }

            return false;
        }

        public bool ContainsSamples(bool includeOnlyValidSamples)
        {
            // Same first-hit search as ContainsSelectionData; includeOnlyValidSamples is passed
            // unchanged to each sub-list.
            foreach (CustomizableMapMacroOpList opList in this)
            {
                if (opList.ContainsSamples(includeOnlyValidSamples))
                    return true;
            }

            return false;
        }

        public bool ContainsSamplesIn(CoordsRectangle bounds, bool includeOnlyValidSamples, bool CheckCellSample, ref bool Canceled)
        {
            // Every sub-list receives the same Canceled flag by reference, so a cancellation set
            // during one sub-list's scan reaches the caller and the sub-lists that follow. This
            // loop does not check the flag itself between sub-lists.
            foreach (CustomizableMapMacroOpList opList in this)
            {
              if (opList.ContainsSamplesIn(bounds, includeOnlyValidSamples, CheckCellSample, ref Canceled))
                    return true;
            }

            return false;
        }

        public bool ContainsSamplesIn(List<PointF> SelectionPoints, bool includeOnlyValidSamples, bool CheckCellSample, ref bool Canceled)
        {
            // Same first-hit search as the bounds overload, but with the area given as a list of
            // points.
            foreach (CustomizableMapMacroOpList opList in this)
            {
              if (opList.ContainsSamplesIn(SelectionPoints, includeOnlyValidSamples, CheckCellSample, ref Canceled))
                    return true;
            }

            return false;
        }

        public List<MapFillSampleOperation> GetSampleOpsIn(List<PointF> SelectionPoints, bool includeOnlyValidSamples)
        {
            // Gathers matching sample operations from all sub-lists in collection order. The
            // result can be empty but is a new list, not null.
            List<MapFillSampleOperation> result = new List<MapFillSampleOperation>();

            foreach (CustomizableMapMacroOpList opList in this)
            {
              result.AddRange(opList.GetSampleOpsIn(SelectionPoints, includeOnlyValidSamples));
            }

            return result;
        }

        public List<MapFillSampleOperation> GetSampleOps(bool includeOnlyValidSamples)
        {
            // Joins each sub-list's sample operations in collection order, filtered by
            // includeOnlyValidSamples inside each sub-list.
            List<MapFillSampleOperation> result = new List<MapFillSampleOperation>();

            foreach (CustomizableMapMacroOpList opList in this)
            {
              result.AddRange(opList.GetSampleOps(includeOnlyValidSamples));
            }

            return result;
        }

        public List<ExPolygonF> GetAllExPolygons()
        {
            // Joins the polygons of all sub-lists into one new list.
            List<ExPolygonF> result = new List<ExPolygonF>();

            foreach (CustomizableMapMacroOpList opList in this)
            {
              result.AddRange(opList.GetAllExPolygons());
            }

            return result;
        }

        public bool ContainsObjects()
        {
            // Stops at the first sub-list that reports objects; an empty collection gives false.
            foreach (CustomizableMapMacroOpList opList in this)
            {
                if (opList.ContainsObjects())
                    return true;
            }

            return false;
        }

        public List<PointF> GetAllSamples(bool includeOnlyValidSamples)
        {
            // Joins the sample points of all sub-lists, so a point present in two sub-lists
            // appears twice.
            List<PointF> resultado = new List<PointF>();

            foreach (CustomizableMapMacroOpList opList in this)
            {
             resultado.AddRange(opList.GetAllSamples(includeOnlyValidSamples));
            }

            return resultado;
        }

        public NumericRangeD GetSamplesDepthRange()
        {
            // Computes each sub-list's depth range in parallel and merges them. A range with NaN
            // in either bound counts as having no samples. Example: [2,5], [NaN,NaN] and [1,3]
            // give [1,5]. If every sub-list returns NaN, or the collection is empty, the result is
            // [NaN,NaN].
            double minima = double.MaxValue;
            double maxima = double.MinValue;
            bool HaySamples = false;
            Parallel.ForEach(this, delegate(CustomizableMapMacroOpList mapList)
            {
              NumericRangeD res = mapList.GetSamplesDepthRange();
              // The lock makes the two bounds and the flag, which all parallel iterations share,
              // update as one step.
              lock (this)
              {
                if (!double.IsNaN(res.Min) && !double.IsNaN(res.Max))
                {
                  minima = Math.Min(minima, res.Min);
                  maxima = Math.Max(maxima, res.Max);
                  HaySamples = true;
                }
              }
            }
            );

            if (HaySamples)
                return new NumericRangeD(minima, maxima);
            else
                return new NumericRangeD(double.NaN, double.NaN);
        }

        /// <summary>
        /// removes operations of specified type from all maps. If all operations are removed from a map then the map is also removed 
        /// </summary>
        public void RemoveOperationsOfType(OperationType opType)
        {
            // Hands the removal to each sub-list. The collection itself adds or removes no
            // sub-lists in this loop.
            foreach (CustomizableMapMacroOpList opList in this)
            {
                opList.RemoveOperationsOfType(opType);
            }
        }

        /// <summary>
        /// remove operation from list
        /// </summary>
        public void RemoveOp(MapOperationReg opr)
        {
          // Asks every sub-list to remove the operation, so it leaves each list that holds it, not
          // just the first.
          foreach (CustomizableMapMacroOpList opList in this)
            {
              opList.RemoveOp(opr);
            }


        }

        /// <summary>
        /// escribe un archivo csv con la información de selecciones asociadas a este mapeado
        /// </summary>
        public void SaveSelectionsToCSV(String fileName, Taxonomia taxo, string decimalSeparator, string CSVFieldSeparator)
        {
            List<String> lineas = new List<string>();
            bool addHeaders = true;
            foreach (CustomizableMapMacroOpList customOpList in this)
            {
                // Each sub-list's taxonomy has its Especie set to the sub-list's Name, with an
                // empty Taxonomia created first when none exists, so exported rows carry the
                // sub-list name. This change remains on the sub-lists after saving.
                if (customOpList.MapTaxonomy == null)
                {
                    customOpList.MapTaxonomy = new Taxonomia();
                }

                customOpList.MapTaxonomy.Especie = customOpList.Name;
                lineas.AddRange(customOpList.SelectionsToCSV(decimalSeparator, CSVFieldSeparator, addHeaders));

                // Headers are requested only until some sub-list has returned lines. After that
                // the flag becomes false and stays false. Example: if the first sub-list returns
                // no lines, the second one still gets addHeaders true.
                addHeaders = addHeaders && (lineas.Count == 0);
            }

            Utils.WriteToTextFile(fileName, lineas);
        }

        /// <summary>
        /// escribe un archivo csv con la información de samples de todos los mapas
        /// </summary>
        /// <param name="SelectedRegion">
        /// if not null, an aditional column will be written on the CSV indicating if the sample falls within the region 1 or 0
        /// </param>
        public void SaveSamplesToCSV(String fileName, bool onlyValid, string decimalSeparator, string CSVFieldSeparator, bool AddHeaders, List<ExPolygonF> SelectedRegion = null)
        {
            List<String> lineas = new List<string>();
            bool addHeaders = AddHeaders;
            foreach (CustomizableMapMacroOpList customOpList in this)
            {
                // As in the selection export, each sub-list's Especie is overwritten with its
                // Name, and the change remains after saving.
                if (customOpList.MapTaxonomy == null)
                {
                    customOpList.MapTaxonomy = new Taxonomia();
                }

                customOpList.MapTaxonomy.Especie = customOpList.Name;
                // The fourth argument is true for every sub-list. SelectedRegion, when given, is
                // passed unchanged to each one.
                lineas.AddRange(customOpList.SamplesToCSV(onlyValid, decimalSeparator, CSVFieldSeparator, true, addHeaders, SelectedRegion));
                // The flag is recomputed from the line count alone: false once any lines exist,
                // and true while none do, even when AddHeaders was false. Example: with AddHeaders
                // false and a first sub-list that returns nothing, the second sub-list is asked
                // for headers.
                addHeaders = (lineas.Count == 0);
            }

            Utils.WriteToTextFile(fileName, lineas);
        }

        public override String ToString()
        {
            // Returns the whole XML document as text. This runs ToXML, which reads the
            // default-list property and so can add a default list.
            StringWriter sw = new StringWriter();
            ToXML().Save(sw); 
            return sw.ToString();
        }

        public XDocument ToXML()
        {
            // The version comes from the executing assembly. The Date attribute joins year, month
            // and day with hyphens without zero padding, so single-digit months and days take one
            // character.
            string MapMakerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            XElement MapOpList = new XElement("ModestRMRMappingOperationSetList",
              new XAttribute("Date", DateTime.Now.Year.ToString() + '-' + DateTime.Now.Month.ToString() + '-' + DateTime.Now.Day.ToString()),
              new XAttribute("ModestRMappingVersion", MapMakerVersion),
              new XAttribute("ClassVersion", VersionClassNum),
              new XAttribute("FormatVersion", FormatVERSIONNUMBER.ToString()));

            if (MapTaxonomy != null)
            {
                // Written only when a taxonomy is set. FromXML reads these same five element names
                // back.
                XElement Taxo = new XElement("Taxonomy",
                    new XElement("Class", MapTaxonomy.Clase),
                    new XElement("Order", MapTaxonomy.Orden),
                    new XElement("Family", MapTaxonomy.Familia),
                    new XElement("Genus", MapTaxonomy.Genero),
                    new XElement("Species", MapTaxonomy.Especie));
                MapOpList.Add(Taxo);
            }

            // ponemos el id personalizado para la lista de comandos de mapeo por defecto, para poder luego buscarla con mayor facilidad
            // especialmente desde la herramienta de formas libres
            DefaultMapMacroOperationList.ID = DefaultMapMacroOperationListID;

            // ahora añadimos la información de las capas individuales de mapeado
            XElement[] mapslistXML = new XElement[this.Count];

            // Each sub-list is converted in parallel into its own array slot, and the slots are
            // then appended in index order, so the output keeps the collection order. If a
            // sub-list's XML lacks a MapMakerMapOpList child, Element returns null and
            // XElement.Add ignores it.
            Parallel.For(0, Count, delegate(int i)
            {
                mapslistXML[i] = this[i].ToXML().Element("MapMakerMapOpList");
            }
            );

            foreach (XElement mapXML in mapslistXML)
            {
                MapOpList.Add(mapXML);
            }

            // The comment node comes before the root element. XDocument.Save writes an XML
            // declaration first, and that declaration is the '<?xml' prefix LoadFromFile uses to
            // pick the XML path.
            XDocument doc = new XDocument(new XComment("ModestRMRMappingOperationSetList File"));
            doc.Add(MapOpList);
            return doc;
        }

        public static CustomizableMapMacroOpCollection FromXML(XElement MapOpList, MapProperties mapProperties)
        {
            // Returns null instead of throwing when the root name differs. A Taxonomy element must
            // contain all five children, because .Value on a missing child throws
            // NullReferenceException.
            if (MapOpList.Name != "ModestRMRMappingOperationSetList")
                return null;


            CustomizableMapMacroOpCollection result = new CustomizableMapMacroOpCollection(mapProperties);

            if (MapOpList.Element("Taxonomy") != null)
            {
                result.MapTaxonomy = new Taxonomia();
                result.MapTaxonomy.Clase = MapOpList.Element("Taxonomy").Element("Class").Value;
                result.MapTaxonomy.Orden = MapOpList.Element("Taxonomy").Element("Order").Value;
                result.MapTaxonomy.Familia = MapOpList.Element("Taxonomy").Element("Family").Value;
                result.MapTaxonomy.Genero = MapOpList.Element("Taxonomy").Element("Genus").Value;
                result.MapTaxonomy.Especie = MapOpList.Element("Taxonomy").Element("Species").Value;
            }

            // now we add the info of maps lists inside
            XElement[] submapsXML = MapOpList.Elements("MapMakerMapOpList").ToArray();
            CustomizableMapMacroOpList[] submapList = new CustomizableMapMacroOpList[submapsXML.Length];
            // Sub-lists are parsed in parallel into fixed slots and then added in document order.
            Parallel.For(0, submapsXML.Length, delegate(int mapElement)
                {
                    submapList[mapElement] = CustomizableMapMacroOpList.FromXML(submapsXML[mapElement], mapProperties);
                }
            );

            result.AddRange(submapList);

            // we look for map lists with the same ID for the DefaultOperationList, and combine them in a hierarchy of lists
            if (result.Count(op => op.ID == DefaultMapMacroOperationListID) > 1)
            {
                // When the file holds several default-ID lists, their operations are merged into
                // the first one, all of them are removed, and the first one goes back in at index
                // 0. ToList copies the operations before Clear empties that first list, which is
                // itself one of the sources. Example: default lists at positions 1 and 3 with 2
                // and 5 operations become one list of 7 at position 0. A single default list is
                // left where the file put it.
                CustomizableMapMacroOpList firstDefaultMapMOList = result.First(op => op.ID == DefaultMapMacroOperationListID);
                List<MapOperationReg> defaultOps = result.Where(op => op.ID == DefaultMapMacroOperationListID).SelectMany(op => op.getList()).ToList();
                firstDefaultMapMOList.Clear();
                firstDefaultMapMOList.AddOpList(defaultOps);
                result.RemoveAll(op => op.ID == DefaultMapMacroOperationListID);
                result.Insert(0, firstDefaultMapMOList);
            }

            return result;
        }

        public static CustomizableMapMacroOpCollection FromXML(string XmlData, MapProperties mapProperties)
        {
            // Parses the text into an element. Malformed XML throws from XElement.Parse, and a
            // wrong root name returns null.
            XElement MapOpList = XElement.Parse(XmlData);
            return FromXML(MapOpList, mapProperties);
        }


        public enum SaveFormat { XML, Binary };

        public virtual void SaveToFile(string fileName, SaveFormat saveFormat, Taxonomia taxo = null)
        {
         // Adds the extension when needed. A non-null taxo replaces MapTaxonomy for this save and
         // for later ones.
         fileName = Utils.AddExtensionToFileIfNeeded(fileName, "MODESTRMAPPING");   

            if (taxo != null)
                MapTaxonomy = taxo;

            if (saveFormat == SaveFormat.XML)
                ToXML().Save(fileName);
            else
            {
                // The binary file starts with three length-prefixed strings and the format-version
                // int. The Serialize bytes follow, written by Write(byte[]) without a length
                // prefix. LoadBinaryFromFile reads the same header and treats all remaining bytes
                // as the payload.
                FileStream fs = new FileStream(fileName, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write("ModestRMRMappingOperationSetList");
                bw.Write("BinFormat");
                bw.Write("Version");
                bw.Write(FormatVERSIONNUMBER);
                bw.Write(Serialize());
                bw.Close();
                fs.Close();
            }
        }

        public static CustomizableMapMacroOpCollection LoadFromFile(string fileName, MapProperties mapProperties)
        {
            // Only the first text line is read to choose the loader. A file beginning with '<?xml'
            // goes to the XML path, and anything else goes to the binary reader, including XML
            // without a declaration. An empty file makes ReadLine return null, and StartsWith then
            // throws.
            TextReader txr = new StreamReader(fileName);
            string firstLine = txr.ReadLine();
            txr.Close();
            if (firstLine.StartsWith("<?xml"))
                return LoadFromXMLFile(fileName, mapProperties);
            else
                return LoadBinaryFromFile(fileName, mapProperties);
        }

        public static CustomizableMapMacroOpCollection LoadFromXMLFile(string fileName, MapProperties mapProperties)
        {
            TextReader txr = new StreamReader(fileName);
            string data = txr.ReadToEnd();
            txr.Close();
            // The whole file is read as text and passed to FromString, which accepts data starting
            // with either the declaration or the root element.
            return FromString(data, mapProperties);
        }

        public static CustomizableMapMacroOpCollection LoadBinaryFromFile(string fileName, MapProperties mapProperties)
        {
            FileStream fs = new FileStream(fileName, FileMode.Open);
            BinaryReader br = new BinaryReader(fs);
            // Reads past the header written by SaveToFile (three strings, then the format-version
            // int), leaving the stream positioned at the payload.
            string intro = br.ReadString();
            intro = br.ReadString();

            intro = br.ReadString();
            int vver = br.ReadInt32();


            MemoryStream data = new MemoryStream();
            byte[] buffer = new byte[4096];

            int bytesRead;
            // Copies the rest of the stream in 4096-byte chunks until Read returns 0, so the
            // payload length need not be stored.
            while ((bytesRead = br.Read(buffer, 0, buffer.Length)) != 0)
                data.Write(buffer, 0, bytesRead);

            br.Close();
            fs.Close();
            return UnSerialize(data.ToArray(), mapProperties);
        }

        // recupera la información guardada en el archivo especificado
        public static CustomizableMapMacroOpCollection FromString(string data, MapProperties mapProperties)
        {
            // Anything not starting with a declaration or the expected root element throws instead
            // of returning null.
            if (data.StartsWith("<?xml") || data.StartsWith("<ModestRMRMappingOperationSetList"))
            {
                return FromXML(data, mapProperties);
            }
            else
            {
                throw new Exception("Error: not supported format reading CustomizableMapMacroOpCollection:FromString");
            }
        }

        /// <summary>
        /// Packs a taxonomy presence flag plus five strings, then the sub-list count, then each
        /// sub-list's Pack() output wrapped as a byte vector and compressed on its own. Finally it
        /// prefixes the format and class versions. The inner block as a whole is not compressed,
        /// only each sub-list inside it. The task is started and then waited on at once, so the
        /// caller still blocks until packing ends.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] ZippedXMLData = null;
            Task SerializeTask;

            // the idea of moving this to a different task is that it can be done in a different thread
            // so that app is more responsive when saving big files (which otherwise can take some seconds)
            SerializeTask = new Task(() =>
              {
                //a creamos un archivo con toda la información completa de mapas, colores y raster data
                List<byte> result = new List<byte>();
                if (MapTaxonomy != null)
                {
                    PackHelper.AddBoolToPack(result, true);
                    PackHelper.AddStringToPack(result, MapTaxonomy.Clase);
                    PackHelper.AddStringToPack(result, MapTaxonomy.Orden);
                    PackHelper.AddStringToPack(result, MapTaxonomy.Familia);
                    PackHelper.AddStringToPack(result, MapTaxonomy.Genero);
                    PackHelper.AddStringToPack(result, MapTaxonomy.Especie);
                }
                else
                    PackHelper.AddBoolToPack(result, false);

                PackHelper.AddIntToPack(result, this.Count());
                byte[][] listaMapaEnPack = new byte[this.Count()][];
                // Sub-lists are packed and compressed in parallel into fixed slots, then appended
                // in index order so the stored order matches the collection order.
                Parallel.For(0, this.Count(), delegate(int numMap)
                  {
                    List<byte> resultMap = new List<byte>();
                    PackHelper.AddByteVectorToPack(resultMap, this[numMap].Pack());

                    byte[] res = ZipUtils.Compress(resultMap.ToArray());
                    listaMapaEnPack[numMap] = res;
                  }
                );

                foreach (byte[] listaMapa in listaMapaEnPack)
                {
                  PackHelper.AddByteVectorToPack(result, listaMapa);
                }

                ZippedXMLData = result.ToArray();
              }
            );

            SerializeTask.Start();

            byte[] ZippedRasterDataDict = null;

            //now we create the final byte[]. The raster data dict is included only if it is not null
            List<byte> resultado;
            SerializeTask.Wait();
            resultado = new List<byte>();
            // Outer layout is format version, class version, then the inner block as a byte
            // vector. UnSerialize reads these fields in the same order.
            PackHelper.AddIntToPack(resultado, FormatVERSIONNUMBER);
            PackHelper.AddIntToPack(resultado, VersionClassNum);
            PackHelper.AddByteVectorToPack(resultado, ZippedXMLData);
            if (ZippedRasterDataDict != null)
            {
                PackHelper.AddByteVectorToPack(resultado, ZippedRasterDataDict);
            }
            return resultado.ToArray();
        }

        public static CustomizableMapMacroOpCollection UnSerialize(byte[] data, MapProperties mapProps)
        {
            // Offsets are passed by reference, so each Read call advances i. The two version ints
            // must therefore be read before the inner block. Data from a newer class version is
            // rejected before any decoding.
            int i = 0;
            int formatVersion = PackHelper.ReadInt(data, ref i);
            int numClassVersion = PackHelper.ReadInt(data, ref i);

            if (numClassVersion > VersionClassNum)
            {
                throw new ModestRMapNewerFileFormat();
            }

            byte[] ZippedXMLData = PackHelper.ReadByteVector(data, ref i);
            byte[] ZippedRasterDataDict = null;
            if (formatVersion < 2)
            {
              // Data with a format version below 2 carries a second byte vector after the inner
              // block. It is read here so that a parallel branch can decode it.
              ZippedRasterDataDict = PackHelper.ReadByteVector(data, ref i);
            }

            CustomizableMapMacroOpCollection result = null;
            Dictionary<String, byte[]> RasterDataDict = null;
            // The two branches work on separate buffers. Parallel.Invoke returns only after both
            // finish, so result is fully built when it is returned.
            Parallel.Invoke(() => 
            {
                result = new CustomizableMapMacroOpCollection(mapProps);
                int i2 = 0;
                // first we read the Taxonomy info that was previously written
                if (PackHelper.ReadBool(ZippedXMLData, ref i2))
                {
                    result.MapTaxonomy = new Taxonomia();
                    result.MapTaxonomy.Clase = PackHelper.ReadString(ZippedXMLData, ref i2);
                    result.MapTaxonomy.Orden = PackHelper.ReadString(ZippedXMLData, ref i2);
                    result.MapTaxonomy.Familia = PackHelper.ReadString(ZippedXMLData, ref i2);
                    result.MapTaxonomy.Genero = PackHelper.ReadString(ZippedXMLData, ref i2);
                    result.MapTaxonomy.Especie = PackHelper.ReadString(ZippedXMLData, ref i2);
                }

                CustomizableMapMacroOpList[] listasubmapas = null;
                // Format versions 1 and 2 store each sub-list as a compressed XML string, and
                // version 3 and above as compressed packed bytes. Both decoders continue from the
                // offset left after the taxonomy.
                if (formatVersion < 3)
                {
                    listasubmapas = UnserializeSubMapsV2(ZippedXMLData, ref i2, mapProps);
                }
                else
                {
                  listasubmapas = UnserializeSubMapsV3(ZippedXMLData, ref i2, mapProps);
                }

                result.AddRange(listasubmapas);
            },
            ()=>
            {
                if (formatVersion < 2)
                {
                    int i3 = 0;
                    // The block holds a count followed by that many pairs of a string key and a
                    // byte vector. A repeated key makes Dictionary.Add throw.
                    int numMaps = PackHelper.ReadInt(ZippedRasterDataDict, ref i3);
                    RasterDataDict = new Dictionary<string, byte[]>();

                    for (int iMap = 0; iMap < numMaps; iMap++)
                    {
                        String key = PackHelper.ReadString(ZippedRasterDataDict, ref i3);
                        byte[] value = PackHelper.ReadByteVector(ZippedRasterDataDict, ref i3);
                        RasterDataDict.Add(key, value);
                    }
                }
            }
            );

            return result;
        }

        private static CustomizableMapMacroOpList[] UnserializeSubMapsV2(byte[] ZippedXMLData, ref int i2, MapProperties mapProps)
        {
            // Reads numMaps byte vectors one after another, because each read advances the shared
            // offset. It then decompresses and parses them in parallel, each with its own offset.
            // Each decompressed block holds one string containing a sub-list's XML.
            int numMaps = PackHelper.ReadInt(ZippedXMLData, ref i2);

            byte[][] listaMapaEnXML = new byte[numMaps][];
            for (int iMap = 0; iMap < numMaps; iMap++)
            {
              listaMapaEnXML[iMap] = PackHelper.ReadByteVector(ZippedXMLData, ref i2);
            }

            CustomizableMapMacroOpList[] listasubmapas = new CustomizableMapMacroOpList[numMaps];
            Parallel.For(0, numMaps, delegate(int numMap)
            {
                int i3 = 0;
                listaMapaEnXML[numMap] = ZipUtils.DeCompress(listaMapaEnXML[numMap]);
                string xmlData = PackHelper.ReadString(listaMapaEnXML[numMap], ref i3);
                listasubmapas[numMap] = CustomizableMapMacroOpList.FromString(xmlData, mapProps);
            }
            );

            return listasubmapas;
        }

        private static CustomizableMapMacroOpList[] UnserializeSubMapsV3(byte[] ZippedXMLData, ref int i2, MapProperties mapProps)
        {
          // Same two-phase read as the V2 decoder. Each decompressed block holds a byte vector
          // that is passed to UnPack, mirroring how Serialize wrapped Pack() output before
          // compressing it.
          int numMaps = PackHelper.ReadInt(ZippedXMLData, ref i2);

          byte[][] listaMapaEnPack = new byte[numMaps][];
          for (int iMap = 0; iMap < numMaps; iMap++)
          {
            listaMapaEnPack[iMap] = PackHelper.ReadByteVector(ZippedXMLData, ref i2);
          }

          CustomizableMapMacroOpList[] listasubmapas = new CustomizableMapMacroOpList[numMaps];
          Parallel.For(0, numMaps, delegate(int numMap)
          {
            int i3 = 0;
            listaMapaEnPack[numMap] = ZipUtils.DeCompress(listaMapaEnPack[numMap]);
            byte[] packedData = PackHelper.ReadByteVector(listaMapaEnPack[numMap], ref i3);
            listasubmapas[numMap] = CustomizableMapMacroOpList.UnPack(packedData, mapProps);
          }
          );

          return listasubmapas;
        }
    }
}
