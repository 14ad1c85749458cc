/*
 * Imports point and polygon data from shapefiles into map operation lists and into the species
 * database, together with the WinForms wait-form and message-box handling around it. The methods
 * that build operation lists all pass a list of Point3D and a list of ExPolygonF to
 * ImportFromPointsAndPolys. That method turns the polygons into one area operation per habitat and
 * the points into sample operations. The multi-species methods group features by an attribute
 * field and run that conversion for each group on a background task while the UI thread polls a
 * wait form. They then either return the maps or merge them and save them to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TorleNo;
using ModestRLib.Geometry;
using static TorleNo.TaskUtils;
using System.Threading.Tasks;

namespace ModestRLib.Shapefile {
    public class ImportShapeFileUtils {

        /// <summary>
        /// Imports points and polygons from a shapefile which can contain many species. Returns the filename and also two lists with points and polygons.
        /// In case of error ListaPuntos and ListaExpolygonF may be null
        /// </summary>
        public static bool ImportShapeFile(ModestRGISMainForm modestRGISMainForm, out string Filename, out List<Point3D> ListaPuntos, out List<ExPolygonF> ListaExpolygonF) {
            // All outputs are cleared first, so every early return and every caught exception
            // leaves the caller with nulls rather than partial values.
            ListaPuntos = null;
            ListaExpolygonF = null;
            Filename = null;
            try {
                // The wait cursor, the blocked main form and the wait form are all undone in the
                // finally block. That block also runs on the early return after the dialog.
                modestRGISMainForm.getForm().Cursor = System.Windows.Forms.Cursors.WaitCursor;
                modestRGISMainForm.EnableDisableAndBlock(false);
                WaitformThreaded.ShowWaitForm("Reading file.", "Reading file. Please wait...", modestRGISMainForm.getForm());
                ImportShapeFileDialog openShapeFileDialog = new ImportShapeFileDialog();
                string ErrorMessage;
                bool NullInDialog;
                // A non-OK result covers both a cancelled dialog and a failure. An error box
                // appears only when NullInDialog is false and the message is not blank, so a plain
                // cancel returns false silently.
                if (openShapeFileDialog.Run(modestRGISMainForm.getWorldMap().MainProperties, modestRGISMainForm.getForm(), out ErrorMessage, out NullInDialog,"") != DialogResult.OK) {
                    if (!NullInDialog && !string.IsNullOrWhiteSpace(ErrorMessage)) {
                        MessageBoxWF.Show(modestRGISMainForm.getForm(), "Error: " + ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return false;
                }
                Filename = openShapeFileDialog.Filename;
                modestRGISMainForm.getForm().Focus();
                // The wait form is shown again after the dialog closes and the main form has
                // focus, and the read below runs while it is displayed.
                WaitformThreaded.ShowWaitForm("Reading file.", "Reading file. Please wait...", modestRGISMainForm.getForm());
                ExternCancelation externCancelation = new ExternCancelation();
                externCancelation.CancelOnWaitFormCancelButton = true;
                // The lists come from the file chosen in the dialog. An exception here goes to the
                // catch, and the out lists may then still be null.
                openShapeFileDialog.GetPointsPolys(out ListaPuntos, out ListaExpolygonF, true);
                return true;
            } catch (Exception ex) {
                // Only an IOException gets the file-in-use message. Every other exception,
                // whatever its cause, is reported as an unsupported shapefile type.
                if(ex is System.IO.IOException)MessageBoxWF.Show(modestRGISMainForm.getForm(), "Error reading the file. Verify if the file is not already open in another application.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else MessageBoxWF.Show(modestRGISMainForm.getForm(), "Error reading the file. Shapefile type not suported. Only points or polygons are currently supported. Map cannot be loaded", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            } finally {
                WaitformThreaded.CloseWaitForm(modestRGISMainForm.getForm());
                modestRGISMainForm.EnableDisableAndBlock(true);
                modestRGISMainForm.getForm().Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Imports points and polygons from a shapefile which can contain many species. It returns a MapMacroOperationList
        /// </summary>
        public static MapMacroOperationList ImportFromShapeFile(ShapeFile shapeFile, HashSet<PolygonType> ValidadHabitats, MapProperties mapProperties, out ImportFromCSVGBIFHelper.ImportPointsResult importPointsResult, out string errormessage) {
            List<Point3D> ListaPuntos;
            List<ExPolygonF> polygons;
            // This method only extracts the two lists and leaves all validation and error
            // reporting to ImportFromPointsAndPolys.
            shapeFile.GetPointsPolys(out ListaPuntos, out polygons, true);
            return ImportFromPointsAndPolys(polygons, ListaPuntos, ValidadHabitats, mapProperties, out importPointsResult, out errormessage);
        }

        public static MapMacroOperationList ImportFromShapeFeatures(List<DotSpatial.Data.IFeature> featureList, HashSet<PolygonType> ValidadHabitats, MapProperties mapProperties, out ImportFromCSVGBIFHelper.ImportPointsResult importPointsResult, out string errormessage) {
            List<Point3D> ListaPuntos;
            List<ExPolygonF> polygons;
            // Same extraction, but through the static overload working on a raw DotSpatial feature
            // list, so no ShapeFile instance is needed.
            ShapeFile.GetPointsPolys(featureList, out ListaPuntos, out polygons, true);
            return ImportFromPointsAndPolys(polygons, ListaPuntos, ValidadHabitats, mapProperties, out importPointsResult, out errormessage);
        }

        /// <summary>
        /// Imports points and polygons from a list of polygons and a list of points. It returns a MapMacroOperationList
        /// </summary>
        public static MapMacroOperationList ImportFromPointsAndPolys(List<ExPolygonF> polygons, List<Point3D> ListaPuntos, HashSet<PolygonType> ValidadHabitats, MapProperties mapProperties, out ImportFromCSVGBIFHelper.ImportPointsResult importPointsResult, out string errormessage) {
            // mapPaint is created the first time a fill is needed and then reused for every
            // remaining habitat in this call.
            MapPaint mapPaint = null;
            MapMacroOperationList mapfiledata = new MapMacroOperationList();
            importPointsResult = null;
            // errormessage starts empty and stays empty on the successful return. Callers test it
            // with IsNullOrEmpty to decide whether the data failed.
            errormessage = "";

            try {
                bool AreaError = false;
                //Add areas
                if (polygons != null && polygons.Count > 0) {

                    // One area operation is created per habitat, and all of them reference the
                    // same polygon list. For example, 3 habitats and 5 polygons give 3 operations,
                    // each covering all 5 polygons with that habitat's operation type. An empty
                    // habitat set adds no area operation even when polygons exist.
                    foreach (PolygonType polygontype in ValidadHabitats) {
                        OperationType operationType = PolygonTypeUtils.GetOperationForPolygonSelection(polygontype);
                        MapOperationReg mapOperationReg = new MapOperationReg();
                        mapOperationReg.Consolidated = true;
                        mapOperationReg.ExPolygonList = polygons;
                        mapOperationReg.OperationType = operationType;
                        // Without OpenGL painting, the operation is stored unfilled with the
                        // single selection entry -1. With it, TryPerformFillOperation returns the
                        // operation to add and reports whether filling failed.
                        if (!mapProperties.UseOpenGLToPaintPresence) {
                            mapOperationReg.PolygonSelection = new List<long>();
                            mapOperationReg.PolygonSelection.Add(-1);
                            mapOperationReg.Consolidated = true;
                        } else {
                            if (mapPaint == null) mapPaint = new MapPaint(new UserControl(), mapProperties);
                            mapOperationReg = mapPaint.TryPerformFillOperation(mapOperationReg, false, out bool fillError);
                            // Fill errors are OR-ed across habitats, so a failure for any one
                            // habitat marks the whole area import as failed below.
                            AreaError |= fillError;
                        }
                        mapfiledata.AddOp(mapOperationReg);
                    }
                }
                
                //Se adicionan los puntos
                if (ListaPuntos != null && ListaPuntos.Count > 0 && (importPointsResult == null || importPointsResult.Importados == 0)) {

                    // The helper fills importPointsResult through the ref parameter. CheckSamples
                    // then writes into its fields, so a null result here throws and ends in the
                    // generic message from the catch.
                    ImportFromCSVGBIFHelper.Add3DSamplesToOperationList(mapfiledata,
                        ListaPuntos,
                        ValidadHabitats,
                        false,
                        9,
                        true,
                        true,
                        false,
                        100,
                        ref importPointsResult);
                    mapfiledata.CheckSamples(mapProperties, out importPointsResult.HabitatValidas, out importPointsResult.ErrorCheckingHabitat);
                }

                if (polygons != null && polygons.Count > 0) {
                    // An area fill error discards everything, including points already added, and
                    // returns null with this message.
                    if (AreaError) {
                        errormessage = "Some areas have not been imported due to errors when converting coordinates.";
                        return null;
                    }
                }
                // Null is also returned when no points were imported and no polygons were given,
                // for example when every point in the list failed to import.
                if ((importPointsResult==null || importPointsResult.Importados == 0) && (polygons == null || polygons.Count == 0)) {
                    errormessage = "No importable data has been found in file.";
                    return null;
                }
                return mapfiledata;

            } catch (Exception ex) {

                // Exceptions are not rethrown. A MapPaintException gets its own message,
                // everything else gets the generic one, and both return null.
                if (ex is MapPaintException)
                    errormessage = "Error: file contains some data that cannot be imported. Too complex or looped polygons cannot be imported.";
                else
                    errormessage = "Error: file contains some errors or invalid data. Data cannot be imported";
                return null;
            } 
        }

        /// <summary>
        /// Imports maps from a shapefile which can contain many species 
        /// </summary>
        public static Dictionary<string, MapMacroOperationList> ImportMapsFromOneShapefile(ShapeFile shapefile, string fieldnameForSpecies, HashSet<PolygonType> ValidadHabitats, MapProperties mapProperties, bool AllowCancel, out string errormessage, out List<string> ImportedSpecies, out List<string> ErrorImportedSpecies, out bool Canceled) {
            // Outputs are initialised before any check, so they hold valid values on every return
            // path, including the null returns below.
            errormessage = "";
            ImportedSpecies = new List<string>();
            ErrorImportedSpecies = new List<string>();
            Canceled = false;
            Dictionary<string, MapMacroOperationList> mapaDict = new Dictionary<string, MapMacroOperationList>();

            Dictionary<string, List<ExPolygonF>> DictPolys;
            Dictionary<string, List<Point3D>> DictPuntos;
            // Features are grouped by the value of fieldnameForSpecies. A false result means the
            // field was not found, which is reported by name with a null return.
            if (!shapefile.GetGrouppedPointsAndPolygons(out DictPolys, out DictPuntos, fieldnameForSpecies)) {
                errormessage = "field '" + fieldnameForSpecies + "' not found";
                return null;
            }
            // If both groups are null, null is returned with an empty message. A single null
            // dictionary is replaced by an empty one.
            if (DictPolys == null && DictPuntos == null) return null;
            if (DictPolys == null) DictPolys = new Dictionary<string, List<ExPolygonF>>();
            if (DictPuntos == null) DictPuntos = new Dictionary<string, List<Point3D>>();

            // The loop runs over the union of both groups' keys, so a species with only points or
            // only polygons still gets exactly one pass.
            HashSet<string> _ListSpecies = new HashSet<string>();
            _ListSpecies.UnionWith(DictPolys.Keys);
            _ListSpecies.UnionWith(DictPuntos.Keys);

            int TotalSpecies = _ListSpecies.Count, ActualSpecies = 0;

            foreach (string _key in _ListSpecies) {
                try {
                    // The raw key is used for lookups and in the reported lists, while the
                    // capitalised form keys the returned dictionary. If two raw keys give the same
                    // capitalised name, the second Add throws and that key is listed as failed.
                    string _species = Taxonomia.SetFirstUpper(_key);
                    #region Refresh waitform
                    // The counter is shown before it is incremented, so the first species reads "0
                    // of N".
                    ActiveWaitForm.SetPanelProgressBar("Reading data for " + _species + " (" + ActualSpecies + " of " + TotalSpecies + "). Please wait...", TotalSpecies, ActualSpecies, AllowCancel, AllowCancel);
                    // Cancellation stops the loop only here, before a species starts. A cancel
                    // pressed during the background import just sets Canceled, and the current
                    // species still finishes. The loop breaks at this check on the next pass if
                    // the wait form still reports Cancel.
                    if (ActiveWaitForm.Cancel) {
                        Canceled = true;
                        break;
                    }
                    Application.DoEvents();
                    ActualSpecies++;
                    #endregion

                    List<ExPolygonF> polygons = null;
                    if (DictPolys != null && DictPolys.ContainsKey(_key)) polygons = DictPolys[_key];

                    List<Point3D> ListaPuntos = null;
                    if (DictPuntos != null && DictPuntos.ContainsKey(_key)) ListaPuntos = DictPuntos[_key];
                    
                    string localMessage = null;
                    MapMacroOperationList mapfiledata=null;

                    #region Import
                    // The conversion runs on a task while the UI thread polls it every 200 ms.
                    // Between polls it refreshes the progress text and pumps messages with
                    // DoEvents, so the wait form stays responsive. mapfiledata and localMessage
                    // are read only after Wait returns true, when the task has finished.
                    Task tArea = new Task(() =>
                    {
                        ImportFromCSVGBIFHelper.ImportPointsResult localimportPointsResult;
                        mapfiledata = ImportFromPointsAndPolys(polygons, ListaPuntos, ValidadHabitats, mapProperties, out localimportPointsResult, out localMessage);
                    });
                    tArea.Start();
                    // If the task throws, Wait rethrows its exception, and the catch below records
                    // the key as failed.
                    while (!tArea.Wait(200)) {
                        if (!Canceled) {
                            ActiveWaitForm.SetPanelProgressBar("Reading data for " + _species + " (" + ActualSpecies + " of " + TotalSpecies + "). Please wait...", TotalSpecies, ActualSpecies, AllowCancel, AllowCancel);
                        } else {
                            ActiveWaitForm.RefreshWaitForm("Canceling importation. Please wait...");
                        }
                        if (ActiveWaitForm.Cancel) {
                            Canceled = true;
                        }
                        Application.DoEvents();
                    }
                    #endregion
                    // errormessage is overwritten for each species, so after the loop it holds
                    // only the last processed species' message.
                    errormessage = localMessage;

                    if (mapfiledata != null) {
                        // A species with both a map and a message appears in both ImportedSpecies
                        // and ErrorImportedSpecies.
                        mapaDict.Add(_species, mapfiledata.Consolidate());
                        ImportedSpecies.Add(_key);
                    }
                    if (!string.IsNullOrEmpty(errormessage)) {
                        ErrorImportedSpecies.Add(_key + " (" + errormessage + ")");
                    }
                } catch {
                    // Any exception for a species records only the bare key, and the loop
                    // continues with the next species.
                    ErrorImportedSpecies.Add(_key);
                }
            }
            return mapaDict;
        }
        
        public static bool AddVisualTemplateFromShapeFile(ModestRGISMainForm modestRGISMainForm, string name, List<ExPolygonF> ListaExpolygonF) {
            // The cursor is set before the try block, so the finally block always restores it.
            modestRGISMainForm.getForm().Cursor = System.Windows.Forms.Cursors.WaitCursor;
            try {
                modestRGISMainForm.EnableDisableAndBlock(false);
                WaitformThreaded.ShowWaitForm("Loading data...", "Loading data. Please wait...", modestRGISMainForm.getForm());
                System.Windows.Forms.Application.DoEvents();
                // A blank name becomes "[userTemplate]", which is used for both names of the new
                // selection.
                name = string.IsNullOrWhiteSpace(name) ? "[userTemplate]" : name;
                VisualUserSelection visualUserSelection = new VisualUserSelection(name, name, ListaExpolygonF);
                visualUserSelection.FillSelectionColor = modestRGISMainForm.GetVisualSelectionFill();
                visualUserSelection.LineSelectionColor = modestRGISMainForm.GetVisualSelectionColor();
                // The selection is added to the main form's keyed selection list. Template display
                // is then switched on and the current visual selection is reset before the
                // confirmation box.
                modestRGISMainForm.getListaSeleccionesConClave().Add(visualUserSelection);
                modestRGISMainForm.SetShowVisualTemplates(true, true);
                modestRGISMainForm.ResetVisualSelection();
                MessageBoxWF.Show(modestRGISMainForm.getForm(), "Selection has been imported and added to the map as shape", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            } catch (Exception ex) {
                // Errors only produce a message box and a false return. The finally block still
                // closes the wait form and re-enables the main form.
                if (ex is MapPaintException)
                    MessageBoxWF.Show(modestRGISMainForm.getForm(), "Error: shapefile contains some data that cannot be imported. Too complex or looped polygons cannot be imported.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    MessageBoxWF.Show(modestRGISMainForm.getForm(), "Error: shapefile contains some errors or invalid data. Data cannot be imported", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            } finally {
                WaitformThreaded.CloseWaitForm(modestRGISMainForm.getForm());
                modestRGISMainForm.EnableDisableAndBlock(true);
                modestRGISMainForm.getForm().Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Show a window to let user to select a field as distribution name field
        /// </summary>
        public static void SelectDistribNameMode(Dictionary<string, HashSet<string>> ShapeSchema,
                                                                        out string fieldToName,
                                                                        out bool UseDefaultName,
                                                                        out bool UseAsDefault) {
            string explainingText = "Select the field that has to be used as distribution name or click on Default to use filename as distribution name:";

            // The dialog text is the only difference from SelectSpeciesNameMode.
            SelectSpeciesNameMode(ShapeSchema, explainingText, out fieldToName, out UseDefaultName, out UseAsDefault);
        }

        /// <summary>
        /// Select a field name to identify species in a shapefile
        /// </summary>
        public static void SelectSpeciesNameMode(Dictionary<string, HashSet<string>> ShapeSchema,
                                                                        string explainingText,
                                                                        out string fieldToName,
                                                                        out bool UseDefaultName,
                                                                        out bool UseAsDefault) {

            // Defaults are no field, no default name and no use-as-default. Only the branches
            // below change them.
            fieldToName = "";
            UseDefaultName = false;
            UseAsDefault = false;

            // With no schema there are no fields to offer, so default naming is chosen without
            // showing a dialog.
            if (ShapeSchema != null && ShapeSchema.Count > 0) {
                ImportKMLListFields importKMLListFields = new ImportKMLListFields(ShapeSchema);
                importKMLListFields.ShowDefault = true;
                importKMLListFields.ShowUseAsDefault = true;
                importKMLListFields.ExplainingText = explainingText;

                // A field is taken only when the dialog returns OK and a name is selected.
                // Cancelling, or OK with no selection, falls back to default naming.
                if (DialogControlerWF.ShowDialogWF(importKMLListFields) == System.Windows.Forms.DialogResult.OK && importKMLListFields.SelectedName != null) {
                    fieldToName = importKMLListFields.SelectedName;
                    UseDefaultName = false;
                }else {
                    UseDefaultName = true;
                }

                // The use-as-default choice is read whatever the dialog result, and only then is
                // the dialog disposed.
                UseAsDefault = importKMLListFields.UseAsDefaultSelected;
                importKMLListFields.Dispose();
            }else {
                UseDefaultName = true;
            }
        }

        /// <summary>
        /// Imports a distribution from a shapefile
        /// </summary>
        public static bool ImportMapFromShapeFile(ShapeFile shapefile, string speciesname, HashSet<PolygonType> ValidadHabitats, ModestRDB CurrentModestRDB, MapProperties mapProperties, KMLImportHelper.MergeMode mergeMode, out string errormessage) {

            // If the conversion fails, its message stays in errormessage and the method returns
            // false without touching the database.
            MapMacroOperationList mapfiledata = ImportFromShapeFile(shapefile, ValidadHabitats, mapProperties, out ImportFromCSVGBIFHelper.ImportPointsResult importPointsResult, out errormessage);

            if (mapfiledata!=null) {

                //If merge mode and species map exists, merge with the existing map
                if (mergeMode == KMLImportHelper.MergeMode.Merge && CurrentModestRDB.SpeciesMapExists(speciesname)) {
                    MapaEspecies mapaExistente = CurrentModestRDB.GetSpeciesMap(speciesname);
                    MapMacroOperationList inMemoryMap = mapaExistente.GetMapMacroFile(mapProperties);
                    inMemoryMap.AddOpList(mapfiledata);
                    mapfiledata = inMemoryMap;
                }
                
                // Taxonomy is attached before consolidation, and the method returns the database
                // save result.
                mapfiledata.MapTaxonomy = CurrentModestRDB.GetTaxonomyOfSpecies(speciesname, true);
                return CurrentModestRDB.SaveMapToDB(mapfiledata.Consolidate().GetMapaEspecies());

            } else {
                return false;
            }
        }

        /// <summary>
        /// Imports a collection of distributions from a Shapefile. Each distribution has the name established in field defined in fieldnameForSpecies parameter
        /// </summary>
        public static bool ImportMapsFromOneShapefile(ShapeFile shapefile, string fieldnameForSpecies, List<string> ListaEspeciesAceptadas, HashSet<PolygonType> ValidadHabitats, ModestRDB CurrentModestRDB, MapProperties mapProperties, KMLImportHelper.AddMapsOptions addMapsOptions, KMLImportHelper.MergeMode mergeMode, bool AllowCancel, out string message, out List<string> ImportedSpecies, out List<string> ErrorImportedSpecies, out List<string> BadTaxoSpecies, out bool Canceled) {

            message = "";
            ImportedSpecies = new List<string>();
            ErrorImportedSpecies = new List<string>();
            BadTaxoSpecies = new List<string>();
            Canceled = false;

            //read file
            Dictionary<string, List<ExPolygonF>> DictPolys;
            Dictionary<string, List<Point3D>> DictPuntos;
            // A missing field is reported with an explanatory message and false. Null for both
            // groups returns false with an empty message.
            if (!shapefile.GetGrouppedPointsAndPolygons(out DictPolys, out DictPuntos, fieldnameForSpecies)) {
                message = "Cannot import data. Error: no field '" + fieldnameForSpecies +"' found in file";
                return false;
            }
            if (DictPolys == null && DictPuntos == null) return false;
            if (DictPolys == null) DictPolys = new Dictionary<string, List<ExPolygonF>>();
            if (DictPuntos == null) DictPuntos = new Dictionary<string, List<Point3D>>();

            HashSet<string> _ListSpecies = new HashSet<string>();
            _ListSpecies.UnionWith(DictPolys.Keys);
            _ListSpecies.UnionWith(DictPuntos.Keys);

            int TotalSpecies = _ListSpecies.Count, ActualSpecies = 0;

            foreach (string _key in _ListSpecies) {
                try {
                    string _species = Taxonomia.SetFirstUpper(_key);
                    #region Refresh waitform
                    ActiveWaitForm.SetPanelProgressBar("Reading data for " + _species + " (" + ActualSpecies + " of " + TotalSpecies + "). Please wait...", TotalSpecies, ActualSpecies, AllowCancel, AllowCancel);
                    if (ActiveWaitForm.Cancel) {
                        Canceled = true;
                        break;
                    }
                    Application.DoEvents();
                    ActualSpecies++;
                    #endregion

                    // A null accepted list accepts every species. The check uses the capitalised
                    // name, so entries must match that form. Skipped species go to BadTaxoSpecies,
                    // not to the error list.
                    if (ListaEspeciesAceptadas != null && !ListaEspeciesAceptadas.Contains(_species)) {
                        BadTaxoSpecies.Add(_key + " (species not in selected branch)");
                        continue;
                    }

                    string messageSpeciesComply;
                    // SpeciesComplyAddMode checks the species against addMapsOptions and the
                    // database, and its message is kept beside the key.
                    if (!KMLImportHelper.SpeciesComplyAddMode(CurrentModestRDB, _species, addMapsOptions, out messageSpeciesComply)) {
                        BadTaxoSpecies.Add(_key + " (" + messageSpeciesComply + ")");
                        continue;
                    }

                    Taxonomia taxonomia = CurrentModestRDB.GetTaxonomyOfSpecies(_species, false);
                    // A species with no taxonomy in the database is skipped and listed under its
                    // bare key.
                    if (taxonomia == null) {
                        BadTaxoSpecies.Add(_key);
                        continue;
                    }

                    List<ExPolygonF> polygons = null;
                    if (DictPolys != null && DictPolys.ContainsKey(_key)) polygons = DictPolys[_key];

                    List<Point3D> ListaPuntos = null;
                    if (DictPuntos != null && DictPuntos.ContainsKey(_key)) ListaPuntos = DictPuntos[_key];

                    string localMessage = null;
                    MapMacroOperationList mapfiledata = null;

                    #region Import
                    Task tArea = new Task(() =>
                    {
                        ImportFromCSVGBIFHelper.ImportPointsResult localimportPointsResult;
                        mapfiledata = ImportFromPointsAndPolys(polygons, ListaPuntos, ValidadHabitats, mapProperties, out localimportPointsResult, out localMessage);
                    });
                    tArea.Start();
                    while (!tArea.Wait(200)) {
                        if (!Canceled) {
                            ActiveWaitForm.SetPanelProgressBar("Reading data for " + _species + " (" + ActualSpecies + " of " + TotalSpecies + "). Please wait...", TotalSpecies, ActualSpecies, AllowCancel, AllowCancel);
                        } else {
                            ActiveWaitForm.RefreshWaitForm("Canceling importation. Please wait...");
                        }
                        if (ActiveWaitForm.Cancel) {
                            Canceled = true;
                        }
                        Application.DoEvents();
                    }
                    #endregion
                    // message is overwritten for each species, so only the last processed species'
                    // message survives the loop.
                    message = localMessage;

                    if (mapfiledata != null) {
                        //If merge mode and species map exists, merge with the existing map
                        if (mergeMode == KMLImportHelper.MergeMode.Merge && CurrentModestRDB.SpeciesMapExists(_species)) {
                            MapaEspecies mapaExistente = CurrentModestRDB.GetSpeciesMap(_species);
                            MapMacroOperationList inMemoryMap = mapaExistente.GetMapMacroFile(mapProperties);
                            inMemoryMap.AddOpList(mapfiledata);
                            mapfiledata = inMemoryMap;
                        }

                        mapfiledata.MapTaxonomy = CurrentModestRDB.GetTaxonomyOfSpecies(_species, true);
                        // A species counts as imported only when the database save succeeds. A
                        // failed save adds it to no list unless the conversion left a message.
                        if(CurrentModestRDB.SaveMapToDB(mapfiledata.Consolidate().GetMapaEspecies())) ImportedSpecies.Add(_key);
                    }
                    if (!string.IsNullOrEmpty(message)) {
                        ErrorImportedSpecies.Add(_key + " (" + message + ")");
                    }
                } catch {
                    ErrorImportedSpecies.Add(_key);
                }
            }
            // True is returned even when every species failed or the user cancelled, so callers
            // must inspect the lists and Canceled.
            return true;
        }
    }
}
