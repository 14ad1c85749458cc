/*
 * Turns KML files into species distribution maps, either one file into one map or one file into a
 * map per taxon grouped by a chosen name. Geometry is read through KMLUtils and polygons are
 * optionally merged by a union. The polygons then become one operation per selected habitat type,
 * and sample points are added through the GBIF/CSV helper; the resulting MapMacroOperationList is
 * consolidated and then saved to ModestRDB or returned. SelectSpeciesNameMode yields the field
 * name and placemark flag that ImportMapsFromOneKML takes as input. Batch imports run each taxon
 * on a background task while the UI thread pumps messages and watches the wait form's cancel flag.
 */
using Accord.Statistics.Analysis;
using ModestRLib;
using ModestRLib.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorleNo
{
    /// <summary>
    /// Every member is static and no fields are shared, so the methods can be called in any order.
    /// </summary>
    public class KMLImportHelper
    {
        /// <summary>
        /// Filter applied per taxon by SpeciesComplyAddMode: only taxa that already have a map,
        /// only taxa without one, or every taxon.
        /// </summary>
        public enum AddMapsOptions { OnlyExistingMaps,OnlyNotExistingMaps,AllMaps,}
        /// <summary>
        /// Merge appends the new operations after those of the species' existing map before saving;
        /// any other value saves only the newly imported operations.
        /// </summary>
        public enum MergeMode { Merge, Overwrite }
            

        /// <summary>
        /// Muestra un formulario de selección de campo donde poder seleccionar el campo que contiene el nombre de la especie/distribución
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="fieldToName"></param>
        /// <param name="UseDefaultName"></param>
        /// <param name="UseAsDefault"></param>
        /// <param name="UsePlaceMarkName"></param>
        public static void SelectSpeciesNameMode(string filename, out string fieldToName, out bool UseDefaultName, out bool UseAsDefault, out bool UsePlaceMarkName)
        {
            string explainingBase = "Select the field that has to be used as species name or click on Default to use filename as species name:";
            // Same dialog as the general overload; only the prompt differs, offering the filename
            // as the default species name.
            SelectSpeciesNameMode(filename, explainingBase, out fieldToName, out UseDefaultName, out UseAsDefault, out UsePlaceMarkName);
        }

        /// <summary>
        /// Muestra un formulario de selección de campo donde poder seleccionar el campo que contiene el nombre de la especie/distribución
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="fieldToName"></param>
        /// <param name="UseDefaultName"></param>
        /// <param name="UseAsDefault"></param>
        /// <param name="UsePlaceMarkName"></param>
        public static void SelectDistribNameMode(string filename, out string fieldToName, out bool UseDefaultName, out bool UseAsDefault, out bool UsePlaceMarkName)
        {
            string explainingBase = "Select the field that has to be used as distribution name or click on Default to use filename as distribution name:";
            // Calls the general SelectSpeciesNameMode overload, so distribution naming follows
            // exactly the same rules as species naming, with a different prompt.
            SelectSpeciesNameMode(filename, explainingBase,  out fieldToName, out UseDefaultName, out UseAsDefault, out UsePlaceMarkName);
        }
        /// <summary>
        /// Muestra un formulario de selección de campo donde poder seleccionar el campo que contiene el nombre de la especie/distribución
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="fieldToName"></param>
        /// <param name="UseDefaultName"></param>
        /// <param name="UseAsDefault"></param>
        /// <param name="UsePlaceMarkName"></param>
        public static void SelectSpeciesNameMode(string filename, string explainingText, out string fieldToName, out bool UseDefaultName, out bool UseAsDefault, out bool UsePlaceMarkName)
        {
            // Every output starts false or empty, so each branch below only sets the flags it
            // changes.
            fieldToName = "";
            UseDefaultName = false;
            UseAsDefault = false;
            UsePlaceMarkName = false;

            // Field names of the extended data, each with its set of distinct values, are offered
            // first; a null or empty result sends the code to the placemark fallback.
            Dictionary<string, HashSet<string>> extenedData = KMLUtils.GetKMLExtendedDataValues(filename);
            if (extenedData == null || extenedData.Count == 0)
            {
                // This call also fills fieldToName, and UsePlaceMarkName is set before the user
                // chooses, so a dialog that does not yield a selection must clear it again below.
                extenedData = KMLUtils.GetNamedPolygonListFromKMLFile(filename, out fieldToName);
                UsePlaceMarkName = true;
            }
            if (extenedData!=null && extenedData.Count > 0)
            {
                // The dialog lists whichever dictionary was found; with neither, the else branch
                // falls back to the filename as name.
                using (ImportKMLListFields frmSelField = new ImportKMLListFields(extenedData))
                {
                    frmSelField.ShowDefault = true;
                    frmSelField.ShowUseAsDefault = true;
                    frmSelField.ExplainingText = explainingText;
                    // Only OK with a non-null selection picks a field; any other result leads to
                    // the default name with UsePlaceMarkName false, while fieldToName may still
                    // hold the value set by the placemark fallback.
                    if (DialogControlerWF.ShowDialogWF(frmSelField, null) == DialogResult.OK && frmSelField.SelectedName != null)
                    {
                        fieldToName = frmSelField.SelectedName;
                        UseDefaultName = false;
                    }
                    else
                    {
                        UsePlaceMarkName = false;
                        UseDefaultName = true;
                    }
                    // Read in both outcomes, so the form's UseAsDefaultSelected state is returned
                    // even when the default name is chosen.
                    UseAsDefault = frmSelField.UseAsDefaultSelected;
                }
            }
            else
            {
                UsePlaceMarkName = false;
                UseDefaultName = true;
            }
        }

        /// <summary>
        /// Imports a single KML file as the map of one species and saves it; returns false when
        /// nothing could be imported (message then says why) or when the database save fails.
        /// </summary>
        public static bool ImportMapFromKML(
            string tmpFile,
            string speciesname,            
            HashSet<PolygonType> ValidadHabitats,
            ModestRDB CurrentModestRDB,
            MapProperties mapProperties,
            KMLImportHelper.MergeMode mergeMode,
            bool UnionPolygons,
            out string message)
        {
            // All reading, union and habitat handling happens here; a null result has already set
            // message.
            MapMacroOperationList mapfiledata = ImportFromKMLFile(tmpFile, ValidadHabitats, mapProperties, UnionPolygons, out message);
            if (mapfiledata != null)
            {
                // Merge only applies if a stored map exists, otherwise the new operations are
                // saved alone as in Overwrite mode; the existing map's macro list comes first and
                // the new operations are appended after it.
                if (mergeMode == MergeMode.Merge && CurrentModestRDB.SpeciesMapExists(speciesname))
                {
                    MapaEspecies meTmp = CurrentModestRDB.GetSpeciesMap(speciesname);
                    MapMacroOperationList mapMacrosTemporal = meTmp.GetMapMacroFile(mapProperties, null);
                    mapMacrosTemporal.AddOpList(mapfiledata);
                    mapfiledata = mapMacrosTemporal;
                }
                // The taxonomy is set on the final list, after any merge, so it applies in both
                // modes.
                mapfiledata.MapTaxonomy = CurrentModestRDB.GetTaxonomyOfSpecies(speciesname, true);
                // The list is consolidated, converted to a MapaEspecies and saved; the save's
                // result is the method's result.
                return CurrentModestRDB.SaveMapToDB(mapfiledata.Consolidate().GetMapaEspecies());
            }
            else
                return false;
        }

        /// <summary>
        /// Reads every point and polygon in the file regardless of name and builds one unsaved
        /// operation list. Returns null with message set when nothing importable is found, when a
        /// polygon fill reported a coordinate error, or when any exception occurs.
        /// </summary>
        public static MapMacroOperationList ImportFromKMLFile(string FileName,
                                                              HashSet<PolygonType> ValidadHabitats, MapProperties mapProperties,
                                                              bool MakeUnionpolys, out string message)
        {
            // Points are written straight into mapfiledata, while polygon operations collect in
            // mapMacrosTemporal and are only appended after the loop, so a retry can discard the
            // polygon operations of a failed pass without losing points.
            MapMacroOperationList mapfiledata = new MapMacroOperationList();
            MapPaint mp = null;
            // The loop runs at most twice: a second pass happens only when a fill fails after a
            // union, and that pass runs without the union, which sets this flag back to false.
            bool MakeUnionPolysRetry = false;
            MapMacroOperationList mapMacrosTemporal = null;
            message = "";
            try
            {
                ModestRLib.ImportFromCSVGBIFHelper.ImportPointsResult PointResult = null;
                List<ExPolygonF> ListaPoligonos = null;
                bool errorenMapPolyop = false;
                // The file is re-read on each pass, so the retry starts from the original unmerged
                // polygons.
                do
                {
                    ListaPoligonos = null;
                    List<Point3D> ListaPuntos;
                    KMLUtils.PointAndPolygonsFromKMLFile(FileName, out ListaPuntos, out ListaPoligonos, true);
                    if (MakeUnionpolys)
                        //quitar solapamiento de puntos
                        try
                        {
                            // An exception from the union is swallowed and the unmerged polygon
                            // list is used instead.
                            List<ExPolygonF> ListaPolyUnion = Clipping.GetUnionV2(ListaPoligonos, true);
                            ListaPoligonos = ListaPolyUnion;
                        }
                        catch
                        {
                        }
                    else
                        MakeUnionPolysRetry = false;

                    
                    // Reset on each pass so an error from the union pass does not carry into the
                    // retry.
                    errorenMapPolyop = false;
                    if (ListaPoligonos != null && ListaPoligonos.Count > 0)
                    {
                        // Rebuilt on each pass, dropping operations from the failed pass.
                        mapMacrosTemporal = new MapMacroOperationList();
                        // One operation is created per habitat type, each over the same polygons;
                        // for example, two selected habitat types and three polygons give two
                        // operations, each holding all three polygons.
                        foreach (var item in ValidadHabitats)
                        {
                            // The habitat type decides which operation type is applied to the
                            // polygons.
                            OperationType optype = PolygonTypeUtils.GetOperationForPolygonSelection(item);


                            MapOperationReg mr1 = new MapOperationReg();
                            mr1.Consolidated = true;
                            mr1.ExPolygonList = ListaPoligonos;
                            mr1.OperationType = optype;

                            // Without OpenGL painting the polygons are not filled: the selection
                            // is set to the single value -1 and the operation is stored as it is.
                            if (!mapProperties.UseOpenGLToPaintPresence)
                            {
                                mr1.PolygonSelection = new List<long> { -1 };
                                mr1.Consolidated = true;
                            }
                            else
                            {
                                // Created lazily once per call and reused by later habitat types
                                // and by the retry pass.
                                if (mp == null)
                                    mp = new MapPaint(new UserControl(), mapProperties);
                                // The fill returns the operation to store, and errorFill reports a
                                // failure that is accumulated across habitat types.
                                mr1 = mp.TryPerformFillOperation(mr1, false, out bool errorFill);
                                errorenMapPolyop |= errorFill;
                                // After a failure during a union pass, the remaining habitat types
                                // are skipped and the loop restarts without the union. Without a
                                // union a failure does not break; the loop ends and the method
                                // later returns null with the coordinate error message.
                                if (errorenMapPolyop & MakeUnionpolys)
                                {
                                    MakeUnionpolys = false;
                                    MakeUnionPolysRetry = true;
                                    break;
                                }
                            }

                            mapMacrosTemporal.AddOp(mr1);
                        }
                    }
                    // Points are added at most once: once a pass has imported any, later passes
                    // skip them because mapfiledata already holds them, and PointResult carries
                    // the count across passes by ref.
                    if (ListaPuntos != null && ListaPuntos.Count > 0 && (PointResult == null || PointResult.Importados == 0))
                    {
                        // The numeric and boolean arguments are the same as those passed in
                        // ImportFromExPolys.
                        ModestRLib.ImportFromCSVGBIFHelper.Add3DSamplesToOperationList(
                            mapfiledata, ListaPuntos,
                            ValidadHabitats, false,
                            9, true, true, false, 100,
                            ref PointResult);
                        
                    }
                }
                while (MakeUnionPolysRetry);


                // Polygon operations are appended after any point samples, and only when
                // mapMacrosTemporal holds some.
                if (!(mapMacrosTemporal == null || mapMacrosTemporal.Count() <= 0) || (PointResult != null && PointResult.Importados > 0))
                {
                    if (mapMacrosTemporal != null && mapMacrosTemporal.Count() > 0)
                        mapfiledata.AddOpList(mapMacrosTemporal);

                }
                // A fill error is only reported when the file had polygons, and it discards the
                // whole result, including imported points.
                if (ListaPoligonos != null && ListaPoligonos.Count > 0)
                {
                    if (errorenMapPolyop)
                    {
                        message = "Some areas have not been imported due to errors when converting coordinates.";
                        return null;
                    }
                }

                // With neither imported points nor polygons the file counts as empty; for example,
                // a file holding only points that all fail to import ends here.
                if ((PointResult == null || PointResult.Importados == 0)
                    && (ListaPoligonos == null || ListaPoligonos.Count == 0))
                {
                    message = "No importable data has been found in file.";
                    return null;
                }

                return mapfiledata;
            }
            catch (Exception ex)
            {
                // Exceptions are mapped to three user messages by type: file access, MapPaint
                // failures and anything else.
                if (ex is IOException)
                    message = "Error reading the file. Verify if the file is not already open in another application.";
                else if (ex is MapPaintException)
                    message = "Error: file contains some data that cannot be imported. Too complex or looped polygons cannot be imported.";
                else
                    message = "Error: file contains some errors or invalid data. Data cannot be imported";

                return null;
            }
        }

        /// <summary>
        /// Imports every taxon found in one KML, grouped by the chosen field or by placemark name,
        /// and saves each accepted one as its own map. Returns false only when the file cannot be
        /// read or yields no groups; per-taxon problems go into the output lists instead, and
        /// Canceled tells whether the wait form's cancel flag was seen.
        /// </summary>
        public static bool ImportMapsFromOneKML(
            string file, 
            string fieldnameForSpecies, bool UsePlaceMarkName,
            List<string> ListaEspeciesAceptadas,
            HashSet<PolygonType> ValidadHabitats, 
            bool MakeUnionPolys,
            ModestRDB CurrentModestRDB,
            MapProperties mapProperties, 
            KMLImportHelper.AddMapsOptions addMapsOptions,
            KMLImportHelper.MergeMode mergeMode,
            bool AllowCancel,
            out string message,
            out List<string> ImportedSpecies, 
            out List<string> ErrorImportedSpecies,
            out List<string> BadTaxoSpecies,
            out bool Canceled)
        {
            //Copy and maintain code with ImportMapsFromOneKML(...)
            message = "";
            ImportedSpecies = new List<string>();
            ErrorImportedSpecies = new List<string>();
            BadTaxoSpecies = new List<string>();
            Canceled = false;
            // ImportSelectionFromKML fails only on exceptions; both dictionaries being null is
            // also treated as failure, without a message.
            if (!ImportSelectionFromKML(file, fieldnameForSpecies, UsePlaceMarkName, out Dictionary<string, List<ExPolygonF>> namedPolygons, out Dictionary<string, List<Point3D>> namedPoints, out message))
            {
                message = "Cannot import data. Error: "+message;
                return false;
            }
            else if (namedPolygons == null && namedPoints == null)
                return false;
            
            // Empty dictionaries replace missing ones so the key union and lookups below work.
            if (namedPolygons == null)
                namedPolygons = new Dictionary<string, List<ExPolygonF>>();
            if (namedPoints == null)
                namedPoints = new Dictionary<string, List<Point3D>>();

            // A taxon present in both dictionaries is handled once, with its polygons and points
            // together.
            HashSet<string> taxonames = new HashSet<string>();
            taxonames.UnionWith(namedPolygons.Keys);
            taxonames.UnionWith(namedPoints.Keys);

            int totalMapasAImportar = taxonames.Count;
            int mapasActual = 0;
            foreach (string taxonTmp in taxonames)
            {
                try
                {
                    // The name from Taxonomia.SetFirstUpper is used for database lookups, while
                    // dictionary lookups and the reported lists keep the raw name from the file.
                    string taxon = Taxonomia.SetFirstUpper(taxonTmp);
                    // The counter shows how many taxa were finished before this one, e.g. "(0 of
                    // 5)" for the first of five.
                    ActiveWaitForm.SetPanelProgressBar($"Reading data for {taxon} ({mapasActual} of {totalMapasAImportar}). Please wait...",
                        totalMapasAImportar, mapasActual, AllowCancel, AllowCancel);

                    // Cancellation is checked before each taxon; a cancel seen while an import is
                    // running does not stop that taxon, which is still saved, and the loop ends at
                    // this check.
                    if (ActiveWaitForm.Cancel)
                    {
                        Canceled = true;
                        break;
                    }
                    // Lets the wait form repaint and handle input between taxa.
                    System.Windows.Forms.Application.DoEvents();

                    mapasActual++;

                    // Filters apply in order: outside the accepted list, failing the add mode,
                    // then no taxonomy found. Each rejected name goes to BadTaxoSpecies, with a
                    // reason for the first two. A null ListaEspeciesAceptadas accepts every name.
                    if (ListaEspeciesAceptadas != null && !ListaEspeciesAceptadas.Contains(taxon))
                    {
                        BadTaxoSpecies.Add(taxonTmp + " (species not in selected branch)");
                        continue;
                    }
                    if (!SpeciesComplyAddMode(CurrentModestRDB, taxon, addMapsOptions, out string msg))
                    {
                        BadTaxoSpecies.Add(taxonTmp + " ("+ msg+")");
                        continue;
                    }
                    Taxonomia tax = CurrentModestRDB.GetTaxonomyOfSpecies(taxon, false);
                    if (tax == null)
                    {
                        BadTaxoSpecies.Add(taxonTmp);
                        continue;
                    }

                    List<ExPolygonF> polysTmp = null;
                    if (namedPolygons != null && namedPolygons.ContainsKey(taxonTmp))
                        polysTmp = namedPolygons[taxonTmp];

                    List<Point3D> pointsTmp = null;
                    if (namedPoints != null && namedPoints.ContainsKey(taxonTmp))
                        pointsTmp = namedPoints[taxonTmp];
                                        

                    string importErrorMsg = null;
                    MapMacroOperationList mapfiledata = null;
                    // The import runs on a separate task so the UI thread can keep polling;
                    // mapfiledata and importErrorMsg are written by the task and read only after
                    // Wait has returned true.
                    Task importTask = new System.Threading.Tasks.Task(() =>
                    {
                        mapfiledata = ImportFromExPolys(polysTmp, pointsTmp, ValidadHabitats, MakeUnionPolys,
                                                     mapProperties, out importErrorMsg);
                    });
                    importTask.Start();
                    // Polls every 200 ms, refreshing the progress text and pumping messages. After
                    // a cancel the text switches to a canceling notice, but the task is not
                    // stopped and the loop still waits for it to finish.
                    while (!importTask.Wait(200))
                    {
                        if (!Canceled)
                        {
                            ActiveWaitForm.SetPanelProgressBar($"Reading data for {taxon} ({mapasActual} of {totalMapasAImportar}). Please wait...",
                                            totalMapasAImportar, mapasActual, AllowCancel, AllowCancel);
                        }
                        else
                        {
                            ActiveWaitForm.RefreshWaitForm($"Canceling importation. Please wait...");
                        }
                        if (ActiveWaitForm.Cancel)
                        {
                            Canceled = true;
                        }
                        System.Windows.Forms.Application.DoEvents();
                    }


                    // message ends up holding the last processed taxon's import message, which may
                    // be empty.
                    message = importErrorMsg;

                    // Saving mirrors ImportMapFromKML: merge with an existing map if asked, attach
                    // the taxonomy, consolidate and save. A failed save with no import message
                    // leaves the taxon out of both ImportedSpecies and the error list.
                    if (mapfiledata !=null)
                    {
                        if (mergeMode == MergeMode.Merge && CurrentModestRDB.SpeciesMapExists(taxon))
                        {
                            MapaEspecies meTmp = CurrentModestRDB.GetSpeciesMap(taxon);
                            MapMacroOperationList mapMacrosTemporal = meTmp.GetMapMacroFile(mapProperties, null);
                            mapMacrosTemporal.AddOpList(mapfiledata);
                            mapfiledata = mapMacrosTemporal;
                        }
                        mapfiledata.MapTaxonomy = CurrentModestRDB.GetTaxonomyOfSpecies(taxon, true);
                        if (CurrentModestRDB.SaveMapToDB(mapfiledata.Consolidate().GetMapaEspecies()))
                            ImportedSpecies.Add(taxonTmp);                        
                    }
                    // A non-empty message is reported even when the map was saved, e.g. the
                    // warning about areas below the size limit, so a taxon can appear in both
                    // ImportedSpecies and ErrorImportedSpecies.
                    if (!string.IsNullOrEmpty(message))
                    {
                        ErrorImportedSpecies.Add(taxonTmp + " (" + message + ")");
                    }
                }
                catch
                {
                    // Any exception for one taxon is listed under its raw name, and the loop moves
                    // on.
                    ErrorImportedSpecies.Add(taxonTmp);
                }
            }

            // Returns true even when the run was cancelled or every taxon was rejected; callers
            // read the lists and Canceled.
            return true;
        }

        /// <summary>
        /// Uses the same grouping, progress and cancel handling as the saving overload, but has no
        /// species filter, add mode, taxonomy check or database. Returns one consolidated operation
        /// list per name from SetFirstUpper, or null when the file cannot be read or yields no
        /// groups.
        /// </summary>
        public static Dictionary<string, MapMacroOperationList> ImportMapsFromOneKML(string file,
            string fieldnameForSpecies, bool UsePlaceMarkName,
            HashSet<PolygonType> ValidadHabitats,
            bool MakeUnionPolys,
            MapProperties mapProperties,
            bool AllowCancel,
            out string message,
            out List<string> ImportedSpecies,
            out List<string> ErrorImportedSpecies,
            out bool Canceled)
        {
            message = "";
            ImportedSpecies = new List<string>();
            ErrorImportedSpecies = new List<string>();
            Canceled = false;
            if (!ImportSelectionFromKML(file, fieldnameForSpecies, UsePlaceMarkName, out Dictionary<string, List<ExPolygonF>> namedPolygons, out Dictionary<string, List<Point3D>> namedPoints, out message))
            {
                message = "Cannot import data. Error: " + message;
                return null;
            }
            else if (namedPolygons == null && namedPoints == null)
                return null;

            if (namedPolygons == null)
                namedPolygons = new Dictionary<string, List<ExPolygonF>>();
            if (namedPoints == null)
                namedPoints = new Dictionary<string, List<Point3D>>();
            // Keyed by the SetFirstUpper result, so raw names that give the same result share one
            // entry.
            Dictionary<string, MapMacroOperationList> taxonMaps = new Dictionary<string, MapMacroOperationList>();
            HashSet<string> taxonames = new HashSet<string>();
            taxonames.UnionWith(namedPolygons.Keys);
            taxonames.UnionWith(namedPoints.Keys);

            int totalMapasAImportar = taxonames.Count;
            int mapasActual = 0;
            foreach (string taxonTmp in taxonames)
            {
                try
                {
                    string taxon = Taxonomia.SetFirstUpper(taxonTmp);
                    ActiveWaitForm.SetPanelProgressBar($"Reading data for {taxon} ({mapasActual} of {totalMapasAImportar}). Please wait...",
                        totalMapasAImportar, mapasActual, AllowCancel, AllowCancel);

                    if (ActiveWaitForm.Cancel)
                    {
                        Canceled = true;
                        break;
                    }
                    System.Windows.Forms.Application.DoEvents();

                    mapasActual++;

                    
                    List<ExPolygonF> polysTmp = null;
                    if (namedPolygons != null && namedPolygons.ContainsKey(taxonTmp))
                        polysTmp = namedPolygons[taxonTmp];

                    List<Point3D> pointsTmp = null;
                    if (namedPoints != null && namedPoints.ContainsKey(taxonTmp))
                        pointsTmp = namedPoints[taxonTmp];


                    string importErrorMsg = null;
                    MapMacroOperationList mapfiledata = null;
                    Task importTask = new System.Threading.Tasks.Task(() =>
                    {
                        mapfiledata = ImportFromExPolys(polysTmp, pointsTmp, ValidadHabitats, MakeUnionPolys,
                                                     mapProperties, out importErrorMsg);
                    });
                    importTask.Start();
                    while (!importTask.Wait(200))
                    {
                        if (!Canceled)
                        {
                            ActiveWaitForm.SetPanelProgressBar($"Reading data for {taxon} ({mapasActual} of {totalMapasAImportar}). Please wait...",
                                            totalMapasAImportar, mapasActual, AllowCancel, AllowCancel);
                        }
                        else
                        {
                            ActiveWaitForm.RefreshWaitForm($"Canceling importation. Please wait...");
                        }
                        if (ActiveWaitForm.Cancel)
                        {
                            Canceled = true;
                        }
                        System.Windows.Forms.Application.DoEvents();
                    }


                    message = importErrorMsg;

                    if (mapfiledata != null)
                    {
                        // A later raw name mapping to an existing key is appended to the earlier
                        // list, and the whole list is consolidated again; both raw names are added
                        // to ImportedSpecies.
                        if (taxonMaps.TryGetValue(taxon, out MapMacroOperationList prevMap))
                        {
                            prevMap.AddOpList(mapfiledata);
                            taxonMaps[taxon] = prevMap.Consolidate();
                        }
                        else
                            taxonMaps.Add(taxon, mapfiledata.Consolidate());
                        // Every taxon with a non-null result is listed as imported, since nothing
                        // is saved here.
                        ImportedSpecies.Add(taxonTmp);
                    }
                    if (!string.IsNullOrEmpty(message))
                    {
                        ErrorImportedSpecies.Add(taxonTmp + " (" + message + ")");
                    }
                }
                catch
                {
                    ErrorImportedSpecies.Add(taxonTmp);
                }
            }

            // A cancelled run still returns the maps built so far.
            return taxonMaps;
        }

        /// <summary>
        /// Descompone el archivo KML en los poligonos y puntos agrupados por nombre
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="fieldnameForSpecies"></param>
        /// <param name="UsePlaceMarkName"></param>
        /// <param name="namedPolygons"></param>
        /// <param name="namedPoints"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private static bool ImportSelectionFromKML(string filename, string fieldnameForSpecies, bool UsePlaceMarkName, 
            out Dictionary<string, List<ExPolygonF>> namedPolygons, out Dictionary<string, List<Point3D>> namedPoints, out string message)
        {

            // Returns true whenever the grouping call does not throw, even if it finds nothing;
            // null dictionaries are left for callers to test.
            namedPolygons = null;
            namedPoints = null;
            message = "";
            try
            {
                if (UsePlaceMarkName) //if user selected the placemark names, set fieldnameForSpecies to null to read placemark names
                    fieldnameForSpecies = null;
                KMLUtils.GrouppedPointsAndPolygonsFromKMLFile(filename, out namedPolygons, out namedPoints, fieldnameForSpecies, true);

                return true;
            }
            catch (Exception ex)
            {
                // Same messages as ImportFromKMLFile, except that the last one names KML.
                if (ex is IOException)
                    message = "Error reading the file. Verify if the file is not already open in another application.";
                else if (ex is MapPaintException)
                    message = "Error: file contains some data that cannot be imported. Too complex or looped polygons cannot be imported.";
                else
                    message = "Error: KML file contains some errors or invalid data. Data cannot be imported";

                return false;
            }
        }

        /// <summary>
        /// Importa una lista de poligonos y puntos al modelo de datos de puntos MapMacroList
        /// </summary>
        /// <param name="polygonsInicial">lista de poligonos exterior</param>
        /// <param name="ListaPuntos">lista de puntos </param>
        /// <param name="ValidadHabitats">Poligonos a importar</param>
        /// <param name="MakeUnionpolys">Para restar áreas que se solapen</param>
        /// <param name="mapProperties"></param>
        /// <param name="Errormessage"></param>
        /// <returns></returns>
        private static MapMacroOperationList ImportFromExPolys(List<ExPolygonF> polygonsInicial, List<Point3D> ListaPuntos,
                                                              HashSet<PolygonType> ValidadHabitats,
                                                              bool MakeUnionpolys, MapProperties mapProperties, out string Errormessage)
        {
            // Same two-pass union and fill logic as ImportFromKMLFile, applied to lists that were
            // already read, plus a minimum area check. Polygon operations are skipped when
            // CheckAreaIsTooSmall holds for the list, and the message explains when all or some
            // areas fall below the limit.
            MapPaint mp = null;
            MapMacroOperationList mapfiledata = new MapMacroOperationList();
            bool MakeUnionPolysRetry = false;
            MapMacroOperationList mapMacrosTemporal = null;
            Errormessage = "";
            try
            {
                ModestRLib.ImportFromCSVGBIFHelper.ImportPointsResult PointResult = null;                
                bool errorenMapPolyop = false;
                do
                {
                    // Each pass starts from the caller's list, so the retry uses polygons without
                    // the union.
                    List<ExPolygonF> ListaPoligonos = polygonsInicial;
                    if (MakeUnionpolys)
                        //quitar solapamiento de puntos
                        try
                        {
                            List<ExPolygonF> ListaPolyUnion = Clipping.GetUnionV2(ListaPoligonos, true);
                            ListaPoligonos = ListaPolyUnion;
                        }
                        catch
                        {
                        }
                    else
                        MakeUnionPolysRetry = false;

                    errorenMapPolyop = false;
                    // When CheckAreaIsTooSmall holds for the whole list, no polygon operations are
                    // built, but points are still imported.
                    if (ListaPoligonos != null && ListaPoligonos.Count > 0 && !ModestRLib.Geometry.GeometryUtils.CheckAreaIsTooSmall(ListaPoligonos))
                    {
                        mapMacrosTemporal = new MapMacroOperationList();
                        foreach (var item in ValidadHabitats)
                        {
                            OperationType optype = PolygonTypeUtils.GetOperationForPolygonSelection(item);


                            MapOperationReg mr1 = new MapOperationReg();
                            mr1.Consolidated = true;
                            mr1.ExPolygonList = ListaPoligonos;
                            mr1.OperationType = optype;

                            if (!mapProperties.UseOpenGLToPaintPresence)
                            {                                
                                mr1.PolygonSelection = new List<long> { -1 };
                                mr1.Consolidated = true;
                            }
                            else
                            {
                                // As in ImportFromKMLFile, one MapPaint is created per call and
                                // shared by every habitat type and the retry.
                                if (mp == null)
                                    mp = new MapPaint(new UserControl(), mapProperties);
                                mr1 = mp.TryPerformFillOperation(mr1, false, out bool errorFill);
                                errorenMapPolyop |= errorFill;
                                // After a failure during a union pass, the loop restarts from
                                // polygonsInicial without the union.
                                if (errorenMapPolyop & MakeUnionpolys)
                                {
                                    MakeUnionpolys = false;
                                    MakeUnionPolysRetry = true;
                                    break;
                                }
                            }

                            mapMacrosTemporal.AddOp(mr1);
                        }
                    }
                    // Same once-only rule for points as in ImportFromKMLFile.
                    if (ListaPuntos != null && ListaPuntos.Count > 0 && (PointResult == null || PointResult.Importados == 0))
                    {
                        ModestRLib.ImportFromCSVGBIFHelper.Add3DSamplesToOperationList(
                            mapfiledata, ListaPuntos,
                            ValidadHabitats, false,
                            9, true, true, false, 100,
                            ref PointResult);

                    }
                }
                while (MakeUnionPolysRetry);


                if (!(mapMacrosTemporal == null || mapMacrosTemporal.Count() <= 0) || (PointResult!=null && PointResult.Importados > 0))
                {
                    if (mapMacrosTemporal != null && mapMacrosTemporal.Count() > 0)
                        mapfiledata.AddOpList(mapMacrosTemporal);

                }
                if (polygonsInicial!= null && polygonsInicial.Count > 0)
                {
                    // Sizes are checked on the caller's original polygons, not on the union. If
                    // the whole list is too small, nothing from it was imported; if only some are,
                    // the map is kept with a warning.
                    if (ModestRLib.Geometry.GeometryUtils.CheckAreaIsTooSmall(polygonsInicial))
                        Errormessage = "Areas in selected file areas are smaller than current ModestR limit ("+ GlobalVarClass.MinimalAreaSizeSeconds(4)+") Those areas cannot be imported in ModestR";
                    else if (polygonsInicial.Exists(op => ModestRLib.Geometry.GeometryUtils.CheckAreaIsTooSmall(op)))
                        Errormessage = "Map has been imported but some imported areas are smaller than current ModestR limit (" + GlobalVarClass.MinimalAreaSizeSeconds(4) + ") Those areas cannot be displayed and will be ignored by ModestR.";
                    // A fill error overrides either size message and discards the result.
                    if (errorenMapPolyop)
                    {
                        Errormessage = "Some areas have not been imported due to errors when converting coordinates.";
                        return null;
                    }
                }

                // A list that is too small counts as no polygons here, so tiny areas with no
                // imported points return null and keep the size message instead of the generic
                // one.
                if ((PointResult == null || PointResult.Importados == 0) && 
                    (polygonsInicial == null || polygonsInicial.Count == 0 || ModestRLib.Geometry.GeometryUtils.CheckAreaIsTooSmall(polygonsInicial)))
                {
                    if (string.IsNullOrEmpty(Errormessage))
                        Errormessage = "No importable data has been found in file.";
                    return null;
                }

                return mapfiledata;
            }
            catch (Exception ex)
            {
                // Runs inside the caller's task, so the message reaches the caller through
                // importErrorMsg.
                if (ex is IOException)
                    Errormessage = "Error reading the file. Verify if the file is not already open in another application.";
                else if (ex is MapPaintException)
                    Errormessage = "Error: file contains some data that cannot be imported. Too complex or looped polygons cannot be imported.";
                else
                    Errormessage = "Error: file contains some errors or invalid data. Data cannot be imported";

                return null;
            }
        }


        /// <summary>
        /// Decides whether a species passes the add mode, and fills msg with the reason when it
        /// does not; AllMaps passes without querying the database.
        /// </summary>
        public static bool SpeciesComplyAddMode(ModestRDB database, string speciesName, AddMapsOptions addMode, out string msg)
        {
            msg = "";
            switch (addMode)
            {
                case AddMapsOptions.AllMaps:
                    return true;
                case AddMapsOptions.OnlyExistingMaps:
                    if (database.SpeciesMapExists(speciesName))
                        return true;
                    else
                        msg = "Map not exists for this species";
                    break;
                case AddMapsOptions.OnlyNotExistingMaps:
                    if (!database.SpeciesMapExists(speciesName))
                        return true;
                    else
                        msg = "Map already exists for this species";
                    break;
            }
            // A value outside the three named options also ends here, returning false with an
            // empty msg.
            return false;
        }
    }
}
