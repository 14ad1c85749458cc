/*
 * Reads an XML description of environmental variable layers into a list of records, each pointing
 * at a raster file, plus a set of variable type names. The constructor takes the XML path from the
 * map properties and loads it at once. The root element's Version child picks the layout: without
 * it, variables sit directly under the root; with "2", they are grouped under type elements; with
 * any other value, the flat layout is tried and then the grouped one. IVarFromXElement turns each
 * variable element into a record and drops entries it cannot use. Repeated names get numbered
 * suffixes. A record's ToRaster loads its file and copies the descriptive metadata onto the
 * result.
 */
using ModestRLib;
using ModestRLib.Rasters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace TorleNo
{
    public class VariablesAmbientalesObsolete
    {

        /// <summary>
        /// Adds to the base record the settings needed to locate and read the layer's file.
        /// </summary>
        public class EnvVarDataDBRecordData2 : TorleNo.EnvVarDataDBRecordData
        {
            /// <summary>
            /// Defaults to CSV, but IVarFromXElement always sets the format from the XML's format
            /// element.
            /// </summary>
            public RasterUtils.EnvVarFileFormat FileFormat = RasterUtils.EnvVarFileFormat.CSV;
            public string FileName;
            public bool FirstRowHeaders = false;
            public bool FirstColumnHeaders = false;
            public char FieldDelimiter;
            public char DecimalSeparator;

            public IRaster2D  ToRaster()
            {
                IRaster2D  r;
                if (this.FileFormat == RasterUtils.EnvVarFileFormat.CSV)
                {
                    // Passes the record itself, which carries the cell size, no-data value and top
                    // corner read from the XML, along with the CSV parsing options.
                    r = Raster.LoadFromCSV(FileName,this, DecimalSeparator, FieldDelimiter, FirstRowHeaders, FirstColumnHeaders);
                }
                else
                {
                    // Any format other than CSV is read as an ESRI ASCII grid, and the CSV options
                    // are ignored.
                    r = Raster.LoadFromESRIASC(FileName);
                }
                // Metadata is copied after loading, so the XML values replace whatever the loader
                // set.
                r.Name = this.Name;
                r.Type = this.Type;
                r.Description = this.Description;
                r.ShortName = this.ShortName;
                r.Units = this.Units;
                return r;
            }
        }

        
        /// <summary>
        /// Keeps the last loaded XML document.
        /// </summary>
        XDocument XMLConfigFile;

        /// <summary>
        /// Accepted variables in load order. Names in it are unique because of the suffixing done
        /// while loading.
        /// </summary>
        List<EnvVarDataDBRecordData2> ListaVariables;
        /// <summary>
        /// Type names seen while loading, normalized with SetFirstUpper.
        /// </summary>
        HashSet<string> VarTypes;

        MapProperties mapProperties;
        public VariablesAmbientalesObsolete(MapProperties mapProperties)
        {
            this.mapProperties = mapProperties;
            string xmlDescriptFile = mapProperties.EnvironmentalVarsFileObsolete;
            LoadVariablesAmbientalesXML(xmlDescriptFile);          
        }

        /// <summary>
        /// Both collections are reset before the existence check, so a missing file leaves them
        /// empty without raising an error.
        /// </summary>
        private void LoadVariablesAmbientalesXML(string xmlDescriptFile)
        {
            ListaVariables = new List<EnvVarDataDBRecordData2>();
            VarTypes = new HashSet<string>();
            if (!File.Exists(xmlDescriptFile)) return;
            try
            {
                XMLConfigFile = XDocument.Load(xmlDescriptFile);

                if (XMLConfigFile.Element("modestRenvironmentaldata").Element("Version") == null)
                    LoadVariablesAmbientalesXMLV1Old(XMLConfigFile);
                else
                {
                    switch (XMLConfigFile.Element("modestRenvironmentaldata").Element("Version").Value)
                    {
                        case "2":
                            LoadVariablesAmbientalesXMLV2(XMLConfigFile);
                            break;
                        // A break inside a try leaves the switch on success. If the flat layout
                        // throws, the partial results are cleared before the grouped layout is
                        // tried. If both fail, the generic exception is thrown.
                        default:
                            try
                            {
                                LoadVariablesAmbientalesXMLV1Old(XMLConfigFile);
                                break;
                            }
                            catch { ListaVariables.Clear(); VarTypes.Clear(); }
                            try
                            {
                                LoadVariablesAmbientalesXMLV2(XMLConfigFile);
                                break;
                            }
                            catch { }
                            throw new Exception("Cannot recognize current Environmental vars XML format version");
                    }

                }
             
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
        }

        /// <summary>
        /// Flat layout: each variable keeps the type given by its own type child, if it has one.
        /// </summary>
        void LoadVariablesAmbientalesXMLV1Old(XDocument XMLConfigFile)
        {
            int i = 0;
            // The maximum counts every variable element, skipped ones included, while i advances
            // only for accepted ones, so the bar may stop short of the maximum.
            int max = XMLConfigFile.Element("modestRenvironmentaldata").Elements("variable").Count();
            foreach (XElement el in XMLConfigFile.Element("modestRenvironmentaldata").Elements("variable"))
            {
                var op = IVarFromXElement(el, mapProperties.EnvironmentalVarsFolder);
                if (op == null) continue;
                ActiveWaitForm.SetPanelProgressBar("Importing '" + op.Name + "'", (int)max, (int)i++, false) ;

                // Renaming example: loading "Temp" three times stores "Temp", "Temp(2)" and
                // "Temp(3)". For the third copy, the loop tests "Temp" and "Temp(2)" before it
                // reaches a free name.
                int n = 2;
                string baseName = op.Name;
                while (ListaVariables.Exists(v => v.Name == op.Name))
                {
                    op.Name = baseName + "(" + n.ToString() + ")";
                    n++;
                }
                ListaVariables.Add(op);
                VarTypes.Add(op.Type);

            }
        }
        void LoadVariablesAmbientalesXMLV2(XDocument XMLConfigFile)
        {
            int i = 0;
            // Descendants counts variable elements at any depth, for the progress bar only.
            int max = XMLConfigFile.Element("modestRenvironmentaldata").Descendants("variable").Count();
            foreach (XElement vargroup in XMLConfigFile.Element("modestRenvironmentaldata").Elements("type"))
            {
                // The group's TypeName becomes the type of every variable in the group, replacing
                // any per-variable type set by IVarFromXElement.
                string vartype = Taxonomia.SetFirstUpper(vargroup.Element("TypeName").Value);
                lock (VarTypes)
                {
                    VarTypes.Add(vartype);
                }

                foreach (XElement el in vargroup.Elements("variable"))
                {
                    var op = IVarFromXElement(el, mapProperties.EnvironmentalVarsFolder);
                    if (op == null) continue;
                    ActiveWaitForm.SetPanelProgressBar("Importing '" + op.Name + "'",  (int)max,  (int)i++, false);
                    op.Type = vartype;
                    lock (ListaVariables)
                    {
                        int n = 2;
                        string baseName = op.Name;
                        while (ListaVariables.Exists(v => v.Name == op.Name))
                        {
                            op.Name = baseName + "(" + n.ToString() + ")";
                            n++;
                        }
                        ListaVariables.Add(op);
                    }
                }
            }
            // Merges the variables' own types into VarTypes, as GetAllVartypes also does.
            CheckTypes();
        }

        void CheckTypes()
        {
            // Union never duplicates, so calling this repeatedly is harmless.
            VarTypes.UnionWith(from op in ListaVariables select Taxonomia.SetFirstUpper(op.Type));
        }

       
        public List<String> GetAllVartypes()
        {
            // Refreshes the set first, so the result also covers types found only on variables.
            // The order of the list is not defined.
            CheckTypes();
            return VarTypes.ToList();
        }

        /// <summary>
        /// Returns the internal list itself, so changes made by a caller affect this object.
        /// </summary>
        public List<EnvVarDataDBRecordData2 > getVariablesAllList()
        {
            return ListaVariables;
        }


        /// <summary>
        /// Builds a record from one variable element, resolving a relative file path against
        /// basePath. Returns null when the file or format element is missing, when the file does
        /// not exist, or when a required CSV field is missing or cannot be parsed.
        /// </summary>
        public static EnvVarDataDBRecordData2 IVarFromXElement(XElement variable,string basePath = "")
        {
            NumberFormatInfo dotdec = new NumberFormatInfo();
            dotdec.NumberDecimalSeparator = ".";
            EnvVarDataDBRecordData2 envVar = new EnvVarDataDBRecordData2();
            envVar.Name = variable.Element("name").Value;
            if (variable.Element("units") != null) envVar.Units = variable.Element("units").Value;
            // Without a shortname, the first three characters of the name are used, for example
            // "Temperature" gives "Tem", while a shorter name such as "pH" is kept whole.
            if (variable.Element("shortname") != null) envVar.ShortName = variable.Element("shortname").Value;
            else envVar.ShortName = envVar.Name.Substring(0, envVar.Name.Length < 3 ? envVar.Name.Length : 3);
            if (variable.Element("description") != null) envVar.Description = variable.Element("description").Value;
            if (variable.Element("file") != null) envVar.FileName = variable.Element("file").Value;
            else return null;
            // A rooted path is kept as is. A relative one stays relative when basePath is empty.
            if (!Path.IsPathRooted(envVar.FileName))
            {
                if (!String.IsNullOrEmpty(basePath)) envVar.FileName = Path.Combine(basePath, envVar.FileName);
            }

            if (!File.Exists(envVar.FileName)) return null; //Archivo no existe

            if (variable.Element("format") == null) return null;
            // Only "csv", in any letter case, selects CSV. Any other value selects ESRI ASCII.
            String format = variable.Element("format").Value.ToLower();
            envVar.FileFormat = format == "csv" ?
                  RasterUtils.EnvVarFileFormat.CSV :
                  RasterUtils.EnvVarFileFormat.ESRIASC;


            // An error while normalizing the type is ignored, and the record is kept without a
            // type.
            try
            {
                if (variable.Element("type") != null) envVar.Type = Taxonomia.SetFirstUpper(variable.Element("type").Value);
            }
            catch { }

            // For CSV, the cell size, no-data value, top corner, field delimiter and decimal
            // separator are all required, and numbers are parsed with "." as the decimal separator
            // whatever the culture. Any missing element or parse failure returns null.
            try
            {
                if (envVar.FileFormat == RasterUtils.EnvVarFileFormat.CSV)
                {
                    envVar.CellsizeMinutes = double.Parse(variable.Element("cellsizeminutes").Value, dotdec);
                    envVar.NODataValue = double.Parse(variable.Element("nodatavalue").Value, dotdec);
                    envVar.MinLong = double.Parse(variable.Element("topcornerlong").Value, dotdec);
                    envVar.MaxLat = double.Parse(variable.Element("topcornerlat").Value, dotdec);

                    // Only the value 1 gives true, and other integers give false. A value that is
                    // not an integer drops the whole record.
                    if (variable.Element("firstrowheaders") != null) envVar.FirstRowHeaders = Int32.Parse(variable.Element("firstrowheaders").Value) == 1 ? true : false;
                    if (variable.Element("firstcolumnheaders") != null) envVar.FirstColumnHeaders = Int32.Parse(variable.Element("firstcolumnheaders").Value) == 1 ? true : false;
                    // Only the first character of the delimiter and separator elements is used,
                    // and an empty value drops the record.
                    envVar.FieldDelimiter = variable.Element("fielddelimiter").Value[0];
                    envVar.DecimalSeparator = variable.Element("decimalseparator").Value[0];


                }
            }
            catch
            {
                return null;
            }

            return envVar;

        }


    }
}
