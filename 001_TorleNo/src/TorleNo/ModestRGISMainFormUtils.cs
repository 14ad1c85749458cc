/*
 * Static helpers behind the main GIS form: the mouse-position label, rasterizing the user's drawn
 * selection shapes, exporting an area summary CSV, and importing an ESRI ASC raster as a visual
 * layer. Each helper takes the ModestRGISMainForm and reads or changes its state through its
 * accessors, such as the list of rasters shown at the cursor and the current visual raster
 * template. The export and import helpers disable the form with EnableDisableAndBlock(false) and
 * restore it in a finally block, so it is re-enabled on early returns and on errors. Their errors
 * are shown to the user in message boxes rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ModestRLib;
using ModestRLib.Geometry;
using ModestRLib.Rasters;
using ModestRLib.ColorUtils;
using ModestRLib.RasterAreas;
using System.Linq;

namespace TorleNo
{
    public class ModestRGISMainFormUtils
    {

        /// <summary>
        /// Rebuilds the cursor label's text from the map coordinates under the mouse and moves the
        /// label next to the cursor; it does nothing when the label is hidden or the option is off.
        /// The text is built in this order: coordinates, raster values, presence-grid fields, then
        /// selection names.
        /// </summary>
        public static void ShowCoords(ModestRGISMainForm mainForm, int X, int Y, bool rbDecimalCoordsChecked, MultiFieldRaster PresenceGridResultr)
        {
            if (!mainForm.getLabelCoords().Visible) return;
            if (!mainForm.ShowCoordsAtMousePosition) return;
            PointF MapMouseCoords = GeoGUIHelper.ConvertScreenCoords2MapCoords(mainForm.getxuUserControl1(), mainForm.getWorldMap().XuGL, new Point(X, Y),
                mainForm.getMapProperties().ShowCoordsForPixelMode);


            string Tx;
            // Decimal mode prints latitude then longitude with invariant formatting, so the
            // decimal separator is always a dot; otherwise a degree format is built from the same
            // two values.
            if (rbDecimalCoordsChecked)
                Tx = "   Lat: " + MapMouseCoords.Y.ToString(CultureInfo.InvariantCulture.NumberFormat) +
                    Environment.NewLine + "   Lon: " + MapMouseCoords.X.ToString(CultureInfo.InvariantCulture.NumberFormat);
            else
            {
                Tx = Utils.ToStringAsDegreeFormat(MapMouseCoords.Y, MapMouseCoords.X, true);

            }

            if (mainForm.VariablesMedioAmbientalesEnCursor != null)
            {
                // Failing rasters are collected and removed after the loop because the list cannot
                // be changed while foreach walks it. A raster that throws once is gone from the
                // label for all later mouse moves too.
                var variablesAEliminar = new List<IRaster2D>();
                foreach (IRaster2D ras in mainForm.VariablesMedioAmbientalesEnCursor)
                {
                    try
                    {
                        var valor = ras.getValueAtCoords(MapMouseCoords.X, MapMouseCoords.Y);
                        string valstr = "";
                        // A NaN value still prints the raster's short name, just with an empty
                        // value.
                        if (Double.IsNaN(valor))
                        {
                            valstr = "";
                        }
                        else
                        {
                            valstr = valor.ToString(CultureInfo.InvariantCulture.NumberFormat) + " " + ras.Units;
                        }

                        Tx = Tx + Environment.NewLine + "   " + ras.ShortName + ": " + valstr;
                    }
                    catch
                    {
                        variablesAEliminar.Add(ras);

                    }

                }

                mainForm.VariablesMedioAmbientalesEnCursor.RemoveAll(v => variablesAEliminar.Contains(v));
            }





            if (PresenceGridResultr != null)
            {
                System.Collections.Generic.List<string> StringList;



                // Each string returned for this point becomes its own line in the label.
                StringList = PresenceGridResultr.getAllFieldsAtCoordsAsStrings(MapMouseCoords.X, MapMouseCoords.Y);

                if (StringList != null)
                {

                    if (StringList != null)
                    {
                        StringList.ForEach(e =>
                        {
                            Tx = Tx + Environment.NewLine + e;
                        });
                    }
                }

            }


            if (mainForm.ShowSelectionNamesAtMousePosition)
                Tx = AddVisualSelectionsListToCursor(mainForm.getListaSeleccionesConClave(), Tx, MapMouseCoords);


            mainForm.getLabelCoords().Text = Tx;

            // The label is placed 14 pixels to the right of and below the cursor, in the form's
            // client coordinates.
            Point pp = mainForm.getForm().PointToClient(new Point(Cursor.Position.X, Cursor.Position.Y));
            int separation = 14;
            Point np = new Point(pp.X + separation, pp.Y + separation);


            // Near the right edge the label flips to the cursor's left. For example, a form at X=0
            // with width 1000 and a label width of 200 gives a limit of 1000-200-20-14=766, so a
            // cursor at X=800 puts the label at pp.X-214.
            if (Cursor.Position.X > mainForm.getForm().Location.X + mainForm.getForm().Width - mainForm.getLabelCoords().Width - 20 - separation)
            {
                np.X = pp.X - mainForm.getLabelCoords().Width - separation;
            }

            // Near the bottom the label is raised to 28 pixels above the cursor point; the test
            // uses a 30 pixel margin plus the separation.
            if (Cursor.Position.Y > mainForm.getForm().Location.Y + mainForm.getForm().Height - mainForm.getLabelCoords().Height - separation - 30)
            {
                np.Y = pp.Y - separation * 2;
            }


            mainForm.getLabelCoords().Location = np;

        }

        /// <summary>
        /// Appends one bulleted line for each selection containing the point, skipping names that
        /// start with '['. It returns the text unchanged when the list is null or nothing matches.
        /// </summary>
        private static string AddVisualSelectionsListToCursor(VisualUserSelectionList ListaSeleccionesConClave, string Tx, PointF MapMouseCoords)
        {
            if (ListaSeleccionesConClave != null)
            {
                List<string> SelectionStr = ListaSeleccionesConClave.GetSelectionsInPoint(MapMouseCoords);
                if (SelectionStr != null && SelectionStr.Count > 0)
                {
                    SelectionStr.RemoveAll(s => s.StartsWith("["));

                    SelectionStr.ForEach(e =>
                    {

                        string newLine = "● " + e;

                        // Lines over 60 characters get a break inserted between one third and two
                        // thirds of their length, at a space or a semicolon. For a 90 character
                        // line that is between positions 30 and 60.
                        if (newLine.Length > 60)
                        {
                            newLine = StringUtils.InsertNewLineInString(newLine, newLine.Length / 3, newLine.Length - newLine.Length / 3, new char[] { ' ', ';' }, true, 5);
                        }


                        Tx = Tx + Environment.NewLine + newLine;
                    })
                ;
                }
            }

            return Tx;
        }





        /// <summary>
        /// Returns null for a missing list or one with no vertices; otherwise it rasters all
        /// templates with the given map properties.
        /// </summary>
        public static RasteredMapSparseMatrix RasteredCurrentVisualTemplates(VisualUserSelectionList ListaSeleccionesConClave, MapProperties worldMapProperties)
        {


            if (ListaSeleccionesConClave == null || ListaSeleccionesConClave.TotalVertices == 0) return null;

            var rasterM = RasteredMapSparseMatrix.RasterVisualTemplates(ListaSeleccionesConClave, worldMapProperties, null);



            return rasterM;
        }



        /// <summary>
        /// Variant that also returns the occupied area per polygon type through out parameters. It
        /// has no null or empty guard of its own.
        /// </summary>
        public static void RasteredCurrentVisualTemplates(VisualUserSelectionList ListaSeleccionesConClave, MapProperties worldMapProperties,
            out RasteredMapSparseMatrix RasteredMatrix, out Dictionary<PolygonType, double> OccupiedAreas)
        {


            RasteredMapSparseMatrix.RasterVisualTemplates(ListaSeleccionesConClave, worldMapProperties, null, out RasteredMatrix, out OccupiedAreas);





        }







        /// <summary>
        /// Rasters all selection shapes, turns the results into a summary CSV using the user's
        /// field and decimal separators, asks where to save, and writes the file. The CSV is built
        /// before the save dialog, so cancelling discards finished work.
        /// </summary>
        public static void ExportSelectionAreasSummaryReport(ModestRGISMainForm mainForm, string CurrentSelectionFile)
        {
            try
            {

                // Any return inside this try still runs the finally, so the form is re-enabled and
                // the wait form is closed.
                if (SystemUtils.WarningIfRemoteDesktop(mainForm.getForm())) return;
                if (mainForm.getListaSeleccionesConClave() == null || mainForm.getListaSeleccionesConClave().TotalVertices == 0)
                {
                    MessageBoxWF.Show(mainForm.getForm(), "There are no shapes in this map. Add first search shapes.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }


                mainForm.EnableDisableAndBlock(false);
                List<RasteredMapData> RasteredMapResults = null;
                RasteredMapResults = ProcessShapes(mainForm);
                // ProcessShapes has already shown its own messages for errors or empty results, so
                // this returns silently.
                if (RasteredMapResults == null || RasteredMapResults.Count == 0)
                {
                    return;
                }

                List<string> texto = null;



                texto = ExportSummary.ExportMapsToSumaryCSV(RasteredMapResults, mainForm.getDefaultOptions().CSVFieldSeparator, mainForm.getDefaultOptions().DecimalSeparator, true, true);



                SaveFileDialog dialogoSave = new SaveFileDialog();


                if (!String.IsNullOrWhiteSpace(CurrentSelectionFile))
                {
                    // ChangeExtension with null strips the extension, so 'zones.sel' becomes
                    // 'zones areasreport.CSV' in the same folder.
                    dialogoSave.FileName = System.IO.Path.ChangeExtension(CurrentSelectionFile, null) + " areasreport.CSV";
                }
                else
                {
                    dialogoSave.FileName = "Areasreport.CSV";
                }
                dialogoSave.FileName = dialogoSave.FileName.Trim();

                dialogoSave.DefaultExt = "CSV";
                dialogoSave.Filter = "CSV|*.CSV";



                if (DialogControlerWF.ShowDialogWF(dialogoSave) == System.Windows.Forms.DialogResult.Cancel) return;


                Utils.WriteToTextFile(dialogoSave.FileName, texto);



                MessageBoxFileSavedOptionOpen.Show("Information", "File has been saved", dialogoSave.FileName, mainForm.getForm());

            }
            catch (Exception error)
            {
                MessageBoxWF.Show(mainForm.getForm(), "An error ocurred while processing data. Error:" + error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            finally
            {
                ActiveWaitForm.CloseWaitForm(mainForm.getForm());





                mainForm.EnableDisableAndBlock(true);

                mainForm.getForm().Cursor = Cursors.Default;
            }

        }


        /// <summary>
        /// Runs the rasterer over every selection shape, skipping empty areas, and reports errors,
        /// empty areas and the first warning in separate message boxes. It returns null on cancel,
        /// when no area was processed correctly, or on an exception; otherwise it returns the
        /// results even if some shapes failed.
        /// </summary>
        public static List<RasteredMapData> ProcessShapes(ModestRGISMainForm mainForm)
        {

            try
            {
                VisualUserSelectionList ListaSeleccionesConClave;
                ListaSeleccionesConClave = mainForm.getListaSeleccionesConClave();

                RasterAreasWorker RasterAreaProcessor = new RasterAreasWorker(mainForm.getForm(), mainForm.getMapProperties());
                RasterAreaProcessor.SkipAreaIfEmpty = true;


                RasterAreaProcessor.RunAreasRastering(ListaSeleccionesConClave, mainForm.getForm());


                if (RasterAreaProcessor.Cancelar) return null;


                if (RasterAreaProcessor.AreasWithErrorsList.Count > 0 || RasterAreaProcessor.EmptyAreasList.Count > 0 || RasterAreaProcessor.WarningsList.Count > 0)
                {

                    if (RasterAreaProcessor.AreasWithErrorsList.Count > 0)
                    {
                        MessageBoxWF.Show(mainForm.getForm(), "Some shapes have not been processed due to an error", "Error",
                                       MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    if (RasterAreaProcessor.EmptyAreasList.Count > 0)
                    {
                        MessageBoxWF.Show(mainForm.getForm(), "Some shapes have not been processed because it is empty", "Error",
                                       MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    if (RasterAreaProcessor.WarningsList.Count > 0)
                    {

                        // Only the first warning is shown, however many were collected.
                        string warning = RasterAreaProcessor.WarningsList.Values.First();

                        MessageBoxWF.Show(mainForm.getForm(), "The task has reported a warning: " + warning, "Warning",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                }





                if (RasterAreaProcessor.CorrectlyProcessedAreasList.Count == 0)
                {
                    return null;

                }

                return RasterAreaProcessor.RasteredMapResults;


            }
            catch (Exception error)
            {
                MessageBoxWF.Show(mainForm.getForm(), "An error ocurred while processing data. Error:" + error.Message, "Error",
                             MessageBoxButtons.OK, MessageBoxIcon.Error);

                return null;


            }

        }


        /// <summary>
        /// Asks for an ASC file and then for import options. If either dialog is not confirmed, it
        /// stops before any loading.
        /// </summary>
        public static void LoadRasterFromESRIASCFile(ModestRGISMainForm mainForm)
        {

            OpenFileDialog dialogoOpen = new OpenFileDialog();

            dialogoOpen.Title = "Select an ESRI ASC file";

            dialogoOpen.FileName = "";


            dialogoOpen.DefaultExt = "ASC";
            dialogoOpen.Filter = "ASC|*.ASC";



            if (DialogControlerWF.ShowDialogWF(dialogoOpen) == System.Windows.Forms.DialogResult.Cancel) return;



            ImportRasterFileOptions ImportRasterOpts = new ImportRasterFileOptions();


            if (DialogControlerWF.ShowDialogWF(ImportRasterOpts, mainForm as Form) != System.Windows.Forms.DialogResult.OK) return;




            LoadASCFile(mainForm, dialogoOpen.FileName, ImportRasterOpts.TransparencyAlpha,
                ImportRasterOpts.ColorScaleStyle, ImportRasterOpts.UseLogScale, ImportRasterOpts.AssociatedHabitat);






        }


        /// <summary>
        /// Loads an ESRI ASC grid as a raster, makes it the single file-loaded raster shown at the
        /// cursor, and builds the visual template drawn under the map. The default arguments give
        /// an opaque heat scale without log scaling.
        /// </summary>
        public static void LoadASCFile(ModestRGISMainForm mainForm, string FileName, int transparency = 255,
            ColorScale.Style colorScaleStyle = ColorScale.Style.HeatScale, bool UseLogScale = false, HashSet<PolygonType> AssociatedHabitat = null)
        {
            Form Form = (Form)mainForm;

            Form.Cursor = Cursors.WaitCursor;

            try
            {

                mainForm.EnableDisableAndBlock(false);
                mainForm.Internalchange = true;

                WaitformThreaded.ShowWaitForm("Importing data", "Importing data. Please wait...", Form, false, false);

                ESRIASCMatrix.ESRIASCHeader ascg;
                // The header is read first so a very fine grid can be checked before the full
                // load.
                ESRIASCMatrix.CheckESRIFile(FileName, out ascg);
                // Cells under 5 minutes trigger a size test that may prompt the user. Any answer
                // but OK stops the import, and the finally block still restores the form.
                if (ascg.CellSizeMinutes < 5)
                {
                    DialogResult DeleteFile = 0;
                    ascg.TestRasterLargeSize(Form, true, true, FileName, out DeleteFile);
                    if (DeleteFile != System.Windows.Forms.DialogResult.OK) return;

                }


                // Drops the raster tied to the template being replaced. Its Description and the
                // template's Tag are both set to the file name further down, so the two match.
                if (mainForm.CurrentVisualRasterTemplate != null && mainForm.VariablesMedioAmbientalesEnCursor != null)
                    mainForm.VariablesMedioAmbientalesEnCursor.RemoveAll(v => v.Description == mainForm.CurrentVisualRasterTemplate.Tag);

                IRaster2D raster2dToAdd = Raster.LoadFromESRIASC(FileName);
                raster2dToAdd.Name = FileName;
                raster2dToAdd.Description = FileName;
                raster2dToAdd.ShortName = System.IO.Path.GetFileNameWithoutExtension(FileName);
                // The short name is cut to at most three characters for the cursor label; for
                // example, 'temperature' becomes 'tem'.
                raster2dToAdd.ShortName = raster2dToAdd.ShortName.Length > 3 ? raster2dToAdd.ShortName.Substring(0, 3) : raster2dToAdd.ShortName;

                raster2dToAdd.Tag = RasterUtils.TagsRasters.LoadedFromFile;


                if (mainForm.VariablesMedioAmbientalesEnCursor == null) mainForm.VariablesMedioAmbientalesEnCursor = new List<IRaster2D>();
                // Any earlier raster tagged as loaded from file is removed first, so at most one
                // file-loaded raster sits in the list; rasters with other tags or no tag stay.
                mainForm.VariablesMedioAmbientalesEnCursor.RemoveAll(v => v.Tag != null && (RasterUtils.TagsRasters)v.Tag == RasterUtils.TagsRasters.LoadedFromFile);
                mainForm.VariablesMedioAmbientalesEnCursor.Add(raster2dToAdd);




                // The template is built for the currently visible map bounds and the drawing
                // control's size. A null template ends the import with the raster already added to
                // the cursor list.
                mainForm.CurrentVisualRasterTemplate = raster2dToAdd.GetRasterTemplate(transparency, mainForm.getWorldMap().GetCurrentMapBounds(), mainForm.getxuUserControl1().Size, colorScaleStyle, UseLogScale);
                if (mainForm.CurrentVisualRasterTemplate == null) return;



                if (mainForm.CurrentColorScale != null)
                {
                    // Internalchange is true only while the label count is copied from the color
                    // scale, and it is set to false again in the finally block.
                    mainForm.Internalchange = true;
                    mainForm.ColorScaleLabelsValue = mainForm.CurrentColorScale.NumLabelsToShow;
                    mainForm.Internalchange = false;
                }
                mainForm.CurrentVisualRasterTemplate.AssociatedHabitats = AssociatedHabitat;
                mainForm.CurrentVisualRasterTemplate.Tag = FileName;
                mainForm.CurrentVisualRasterTemplate.ShowUnderMap = true;
                mainForm.ShowColorScale(true, false);
                mainForm.SetShowVisualRasters(true, false);


                mainForm.DoResize();


            }
            catch (Exception error)
            {
                // IO errors get a hint that the file may be open elsewhere; other errors show
                // their own message.
                if (error is System.IO.IOException)
                    MessageBoxWF.Show(Form, "Error reading the file. Verify if the file is not already open in another application.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    MessageBoxWF.Show(Form, "Error: data cannot be loaded. Returned error: " + error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;

            }
            finally
            {


                mainForm.Internalchange = false;
                WaitformThreaded.CloseWaitForm(Form);
                mainForm.EnableDisableAndBlock(true);
                Form.Cursor = Cursors.Default;

            }
        }



    }
}
